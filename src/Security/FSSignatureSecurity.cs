namespace MIVEMEX.Core.Security;

/// <summary>
/// Validates drawn-signature image sources. Navigation sinks receive a bounded,
/// re-encoded PNG data URL or an allowed URL rather than an unconstrained source string.
/// </summary>
public static class FSSignatureSecurity
{
    public const string PngDataUrlPrefix = "data:image/png;base64,";

    /// <summary>Maximum decoded bytes per signature image.</summary>
    public const int MaximumBytes = 4 * 1024 * 1024;
    private static readonly byte[] PngSignature = [137, 80, 78, 71, 13, 10, 26, 10];

    /// <summary>
    /// Accepts local resources and, when allowed, HTTPS/HTTP external URIs.
    /// Data URLs are accepted only with the PNG base64 prefix and a successful decode.
    /// The returned data URL always uses the lowercase PNG prefix and canonical
    /// padded base64 encoding.
    /// </summary>
    public static string? Normalize(string? value, bool allowExternalImage = false)
    {
        string? input = value?.Trim();
        if (string.IsNullOrEmpty(input)) { return null; }
        // Data URLs are routed before the CR/LF/NUL check and are accepted only through
        // NormalizePngDataUrl.
        if (input.StartsWith(PngDataUrlPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return NormalizePngDataUrl(input);
        }

        if (input.IndexOfAny(['\r', '\n', '\0']) >= 0) { return null; }
        if (input.StartsWith("//", StringComparison.Ordinal)
            || input.StartsWith(@"\", StringComparison.Ordinal)) { return null; }
        if (!input.StartsWith('/') && Uri.TryCreate(input, UriKind.Absolute, out Uri? external))
        {
            return allowExternalImage && external.Scheme is "http" or "https"
                ? external.AbsoluteUri : null;
        }

        // Local paths resolve against "/" as the base path.
        return FSUrlSecurity.ResolveLocalUrl(input, "/");
    }

    /// <summary>Validates and canonicalizes a size-limited PNG data URL.</summary>
    public static string? NormalizePngDataUrl(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)
            || !value.StartsWith(PngDataUrlPrefix, StringComparison.OrdinalIgnoreCase))
        { return null; }

        string payload = value[PngDataUrlPrefix.Length..];
        // Largest base64 length for MaximumBytes: ceil(4194304 / 3) = 1398102 groups × 4 = 5592408
        // characters. Longer payloads are rejected before decoding.
        long maximumBase64 = ((MaximumBytes + 2L) / 3L) * 4L;
        if (payload.Length > maximumBase64) { return null; }
        try
        {
            // Malformed base64 throws FormatException, which is caught below and yields null.
            byte[] bytes = Convert.FromBase64String(payload);
            // An empty payload, more than MaximumBytes, or bytes not starting with PngSignature
            // yield null. Re-encoding gives canonical padded base64 behind the lowercase prefix.
            return bytes.Length > 0 && bytes.Length <= MaximumBytes
                && bytes.AsSpan().StartsWith(PngSignature.AsSpan())
                    ? PngDataUrlPrefix + Convert.ToBase64String(bytes) : null;
        }
        catch (FormatException) { return null; }
    }
}
