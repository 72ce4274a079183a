namespace MIVEMEX.Core.Notifications;

public interface IFSToastService
{
    event Action<FSToastMessage>? MessageAdded;
    event Action<Guid>? MessageRemoved;
    FSToastMessage Show(string message, string? title = null, string type = "info", TimeSpan? duration = null);
    void Dismiss(Guid id);
}
