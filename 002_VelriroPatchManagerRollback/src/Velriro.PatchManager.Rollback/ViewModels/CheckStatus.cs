/*
 * Defines six check states, from Pending to Skipped.
 */
namespace Velriro.PatchManager.Rollback.ViewModels
{
    public enum CheckStatus
    {
        /// <summary>
        /// Zero value, so uninitialized fields default to Pending.
        /// </summary>
        Pending,
        InProgress,
        Success,
        Failed,
        Warning,
        Skipped
    }
}
