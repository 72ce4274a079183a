/*
 * Passes toasts to a display through events: Show builds a message, raises MessageAdded with it
 * and returns it, and Dismiss raises MessageRemoved with its Id; no toast list is kept here.
 */
namespace MIVEMEX.Core.Notifications;

/// <summary>Mensagem transitória exibida pelo componente visual de toasts.</summary>
public sealed record FSToastMessage(Guid Id, string Message, string? Title = null,
    string Type = "info", TimeSpan? Duration = null, bool Dismissible = true)
{
    /// <summary>
    /// A missing duration becomes five seconds, and each call draws a fresh Guid.
    /// </summary>
    public static FSToastMessage Create(string message, string? title = null, string type = "info",
        TimeSpan? duration = null) => new(Guid.NewGuid(), message, title, type, duration ?? TimeSpan.FromSeconds(5));
}

public sealed class FSToastService : IFSToastService
{
    public event Action<FSToastMessage>? MessageAdded;
    public event Action<Guid>? MessageRemoved;

    public FSToastMessage Show(string message, string? title = null, string type = "info", TimeSpan? duration = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(message);
        var toast = FSToastMessage.Create(message, title, NormalizeType(type), duration);
        MessageAdded?.Invoke(toast);
        return toast;
    }

    public void Dismiss(Guid id) => MessageRemoved?.Invoke(id);

    /// <summary>
    /// Matching ignores case and accepts English and Portuguese aliases, so "ERRO" becomes
    /// "danger"; any other type falls back to "info".
    /// </summary>
    private static string NormalizeType(string value) => value.ToLowerInvariant() switch
    {
        "success" or "sucesso" => "success",
        "danger" or "error" or "erro" => "danger",
        "warning" or "alerta" or "aviso" => "warning",
        _ => "info"
    };
}
