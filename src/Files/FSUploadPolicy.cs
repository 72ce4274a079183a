/*
 * Holds the upload settings named by SectionName. The defaults are a 10 MiB limit, .pdf only, and
 * a required known signature.
 */
namespace MIVEMEX.Core.Files;

public sealed class FSUploadPolicy
{
    public const string SectionName = "MIVEMEX:Uploads";
    public string RootPath { get; set; } = "App_Data/MIVEMEXUploads";
    public long MaxFileSizeBytes { get; set; } = 10 * 1024 * 1024;
    public HashSet<string> AllowedExtensions { get; set; } = new(StringComparer.OrdinalIgnoreCase) { ".pdf" };
    public bool RequireKnownSignature { get; set; } = true;
    public bool AllowActiveContent { get; set; }

    /// <summary>
    /// Drops blank entries, then lowercases each and adds a missing leading dot, so "PDF" becomes
    /// ".pdf".
    /// </summary>
    public IReadOnlySet<string> NormalizedExtensions() => AllowedExtensions
        .Where(value => !string.IsNullOrWhiteSpace(value))
        .Select(value => value.StartsWith('.') ? value.ToLowerInvariant() : "." + value.ToLowerInvariant())
        .ToHashSet(StringComparer.OrdinalIgnoreCase);
}
