/*
 * Common ReactiveObject base that gives view models property change notification.
 */
using ReactiveUI;

namespace Velriro.PatchManager.Rollback.ViewModels;

public class ViewModelBase : ReactiveObject
{
}
