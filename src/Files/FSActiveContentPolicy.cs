namespace MIVEMEX.Core.Files;

/// <summary>Central list of document extensions that can execute in browsers or participate in server-side parsing.</summary>
public static class FSActiveContentPolicy
{
    /// <summary>
    /// Entries keep the leading dot because Path.GetExtension returns it. Case is ignored, so
    /// "page.ASPX" matches, and IsActive trims the extension, so "page.aspx " matches too.
    /// </summary>
    private static readonly HashSet<string> Extensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".shtm",".asp",".asa",".asax",".ascx",".cshtml",".vbhtml",".aspq",".cshtm",".vbhtm",".stm",".svgz",".xsl",".xslt",
        ".cdx",".cer",".aspx",".ashx",".asmx",".axd",".config",".cs",".vb",".dll",".exe",".com",".cmd",".bat",".ps1",".psm1",
        ".vbs",".js",".jse",".wsf",".php",".phtml",".jsp",".jspx",".html",".htm",".svg",".shtml",".xhtml",".hta",".mjs",".cjs"
    };
    /// <summary>File extension check.</summary>
    public static bool IsActive(string name)=>Extensions.Contains(Path.GetExtension(name).Trim());
    /// <summary>Allows by file type.</summary>
    public static bool Allows(string name,bool componentOptIn,bool hostOptIn)=>!IsActive(name)||(componentOptIn&&hostOptIn);
}
