/*
 * Renders a QR code for a non-blank payload as an SVG string, with error correction Q by default.
 * Both colors are validated before generation, and the output uses 10 pixels per module with quiet
 * zones and viewBox sizing.
 */
using QRCoder;

namespace MIVEMEX.Core.Components;

public static class FSQrCodeGenerator
{
    public static string CreateSvg(string payload, QRCodeGenerator.ECCLevel correction = QRCodeGenerator.ECCLevel.Q, string dark = "#000000", string light = "#ffffff")
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(payload);
        if (!IsHexColor(dark) || !IsHexColor(light)) throw new ArgumentException("QR colors must use #RRGGBB format.");
        using var data = QRCodeGenerator.GenerateQrCode(payload, correction);
        return new SvgQRCode(data).GetGraphic(10, dark, light, true, SvgQRCode.SizingMode.ViewBoxAttribute);
    }

    /// <summary>
    /// Accepts exactly "#" plus six hex digits of either case; "#0D6efd" passes, "#fff" fails.
    /// </summary>
    private static bool IsHexColor(string color) => color.Length == 7 && color[0] == '#' && color[1..].All(Uri.IsHexDigit);
}
