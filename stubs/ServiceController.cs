// Stand-in for Windows services (System.ServiceProcess.ServiceController) off Windows.
// Each service is a file services/<name> under VELRIRO_STUBS_DIR holding its status (Running, Stopped),
// then optionally NotStoppable (Stop is refused) or Disabled (Start is refused), as a real service can be set.
using Velriro.WindowsStubs;

namespace System.ServiceProcess;

public enum ServiceControllerStatus
{
    Stopped = 1,
    StartPending = 2,
    StopPending = 3,
    Running = 4
}

public sealed class ServiceController : IDisposable
{
    private readonly string _serviceName;
    private readonly string _file;

    public ServiceController(string name)
    {
        _serviceName = name;
        _file = Path.Combine(StubRoot.Path, "services", name);
    }

    /// <summary>
    /// Throws InvalidOperationException where the service does not exist.
    /// </summary>
    public ServiceControllerStatus Status => Enum.Parse<ServiceControllerStatus>(ReadState()[0], ignoreCase: true);

    public void Stop() => ChangeStatus(ServiceControllerStatus.Stopped, "NotStoppable", "stop");

    public void Start() => ChangeStatus(ServiceControllerStatus.Running, "Disabled", "start");

    /// <summary>
    /// Waits for the status, polling; throws TimeoutException when it does not come in time.
    /// </summary>
    public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (Status != desiredStatus)
        {
            if (DateTime.UtcNow >= deadline)
            {
                throw new TimeoutException($"Time out has expired and service {_serviceName} did not reach {desiredStatus}.");
            }

            Thread.Sleep(250);
        }
    }

    public void Dispose()
    {
    }

    private string[] ReadState()
    {
        if (!File.Exists(_file))
        {
            throw new InvalidOperationException($"Service {_serviceName} was not found on computer '.'.");
        }

        return File.ReadAllText(_file).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
    }

    private void ChangeStatus(ServiceControllerStatus status, string refusingMark, string operation)
    {
        var marks = ReadState().Skip(1).ToList();
        if (marks.Contains(refusingMark, StringComparer.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"Cannot {operation} {_serviceName} service on computer '.'.");
        }

        File.WriteAllText(_file, string.Join(' ', marks.Prepend(status.ToString())));
    }
}

/// <summary>
/// Thrown when WaitForStatus times out.
/// </summary>
public sealed class TimeoutException : SystemException
{
    public TimeoutException(string message) : base(message)
    {
    }
}
