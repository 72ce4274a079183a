namespace MIVEMEX.Core.Security;

public interface IFSHtmlSanitizer
{
    string Sanitize(string? html);
}

/// <summary>Sanitizes editor HTML with FSHtmlSecurity; data:image sources stay (the editor inserts inline images).</summary>
public sealed class FSHtmlSanitizer : IFSHtmlSanitizer
{
    public string Sanitize(string? html) => FSHtmlSecurity.SanitizeHtml(html, true);
}
