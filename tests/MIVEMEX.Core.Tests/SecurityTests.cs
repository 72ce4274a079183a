/*
 * Table-driven checks of the CSS, URL, HTML and signature-image helpers. Each row pairs an input
 * with the exact expected output, and an empty string or null marks a refused value.
 */
using MIVEMEX.Core.Security;

namespace MIVEMEX.Core.Tests;

public class SecurityTests
{
    /// <summary>
    /// Colours pass trimmed when they are hex, rgb, hsl, var() or named. A second declaration, url,
    /// expression, entity text or a non-hex digit is refused. Lengths need a unit unless zero, and
    /// calc is refused. A refused scope becomes :root.
    /// </summary>
    [Theory]
    [InlineData("color", "#0d6efd", "#0d6efd")]
    [InlineData("color", " rgba(13, 110, 253, .5) ", "rgba(13, 110, 253, .5)")]
    [InlineData("color", "hsl(210 50% 40%)", "hsl(210 50% 40%)")]
    [InlineData("color", "var(--fs-brand)", "var(--fs-brand)")]
    [InlineData("color", "DarkRed", "DarkRed")]
    [InlineData("color", "red;background:url(x)", "")]
    [InlineData("color", "url(javascript:alert(1))", "")]
    [InlineData("color", "expression(alert(1))", "")]
    [InlineData("color", "&lt;/style&gt;", "")]
    [InlineData("color", "#12345g", "")]
    [InlineData("color", null, "")]
    [InlineData("length", "1.5rem", "1.5rem")]
    [InlineData("length", "0", "0")]
    [InlineData("length", "var(--gap)", "var(--gap)")]
    [InlineData("length", "12", "")]
    [InlineData("length", "calc(1px + 2px)", "")]
    [InlineData("font", "'Segoe UI', Arial, sans-serif", "'Segoe UI', Arial, sans-serif")]
    [InlineData("font", "x}body{color:red", "")]
    [InlineData("shadow", "0 .5rem 1rem rgba(0,0,0,.15)", "0 .5rem 1rem rgba(0,0,0,.15)")]
    [InlineData("shadow", "0 0 4px url(x)", "")]
    [InlineData("scope", "#app .tema", "#app .tema")]
    [InlineData("scope", "body{}", ":root")]
    public void Css_values_let_safe_values_through_and_drop_the_rest(string kind, string? value, string expected)
    {
        // Every helper except Scope gets an empty fallback, so an empty result means the fallback
        // came back. Scope takes no fallback, and the default arm covers it.
        var result = kind switch
        {
            "color" => FSCssSecurity.Color(value, ""),
            "length" => FSCssSecurity.Length(value, ""),
            "font" => FSCssSecurity.FontFamily(value, ""),
            "shadow" => FSCssSecurity.Shadow(value, ""),
            _ => FSCssSecurity.Scope(value),
        };
        Assert.Equal(expected, result);
    }

    /// <summary>
    /// Property names are lower-cased and trimmed, and each kept declaration ends with a semicolon.
    /// !important survives, url declarations are removed, &amp;#59; counts as a separator and a
    /// closing brace ends the input. Text with no colon gives null.
    /// </summary>
    [Theory]
    [InlineData("display:none;", "display:none;")]
    [InlineData(" Color : red ; --fs-gap:1rem", "color:red;--fs-gap:1rem;")]
    [InlineData("display:none !important;color:red", "display:none !important;color:red;")]
    [InlineData("background:url(x);color:blue", "color:blue;")]
    [InlineData("color:red&#59;background:url(a)", "color:red;")]
    [InlineData("width:10px;}body{x:y", "width:10px;")]
    [InlineData("position fixed", null)]
    [InlineData(null, null)]
    public void Css_declarations_keep_only_the_safe_ones(string? css, string? expected)
        => Assert.Equal(expected, FSCssSecurity.Declarations(css));

    /// <summary>
    /// The comment is removed and each selector in a group gets the scope prefix. url declarations
    /// are removed, a rule left with no declarations is dropped, and the trailing markup with its
    /// brace rule yields nothing.
    /// </summary>
    [Fact]
    public void Css_style_sheet_scopes_each_rule_and_drops_unsafe_rules()
        => Assert.Equal("#t .card{color:red;}#t .a,#t .b > p{padding:1rem;}",
            FSCssSecurity.StyleSheet("/* x */ .card{color:red;background:url(x)} .a, .b > p{padding:1rem} .c{behavior:url(h.htc)} </style><script>{color:red}",
                "#t"));

    /// <summary>
    /// Without a base, the leading slash is removed. A base with or without a trailing slash joins
    /// with a single slash. Spaces are percent-encoded, while existing escapes, query and fragment
    /// stay. The .. segments are dropped rather than resolved. Absolute, protocol-relative,
    /// backslash and CR/LF inputs, and a bare slash, give null.
    /// </summary>
    [Theory]
    [InlineData("/x", null, "x")]
    [InlineData("/arquivos/a b.pdf", "/api/", "/api/arquivos/a%20b.pdf")]
    [InlineData("docs/../../etc/passwd", "/api", "/api/docs/etc/passwd")]
    [InlineData("/docs/a%20b.pdf?v=2&x=a%20b#page=3", "/api/", "/api/docs/a%20b.pdf?v=2&x=a%20b#page=3")]
    [InlineData("https://evil.example/x", null, null)]
    [InlineData("//evil.example/x", null, null)]
    [InlineData("\\\\evil.example\\x", null, null)]
    [InlineData("/a\r\nSet-Cookie:x", null, null)]
    [InlineData("/", null, null)]
    public void Local_urls_are_resolved_against_the_base_and_others_refused(string value, string? basePath, string? expected)
        => Assert.Equal(expected, FSUrlSecurity.ResolveLocalUrl(value, basePath));

    /// <summary>
    /// mailto passes only in href. A script scheme is refused even with an entity inside it. A data
    /// URL passes only for an image type, and only when allowImageData is true.
    /// </summary>
    [Theory]
    [InlineData("/pagina/inicio", "href", true, true)]
    [InlineData("relatorio?id=1", "href", true, true)]
    [InlineData("https://mivemex.example/a", "href", true, true)]
    [InlineData("mailto:ana@example.org", "href", true, true)]
    [InlineData("mailto:ana@example.org", "src", true, false)]
    [InlineData("javascript:alert(1)", "href", true, false)]
    [InlineData("java&#x09;script:alert(1)", "href", true, false)]
    [InlineData("/\\evil.example", "href", true, false)]
    [InlineData("file:///etc/passwd", "src", true, false)]
    [InlineData("data:image/png;base64,iVBORw0KGgo=", "src", true, true)]
    [InlineData("data:image/png;base64,iVBORw0KGgo=", "src", false, false)]
    [InlineData("data:text/html;base64,PHA+", "src", true, false)]
    public void Html_urls_allow_local_and_web_links_only(string value, string attribute, bool allowImageData, bool expected)
        => Assert.Equal(expected, FSHtmlSecurity.IsSafeUrl(value, attribute, allowImageData));

    /// <summary>
    /// A local path is joined to the base. An https URL passes only with allowExternal, and other
    /// schemes, protocol-relative forms and slash-backslash forms give null even then.
    /// </summary>
    [Theory]
    [InlineData("/api/dados", false, "/app", "/app/api/dados")]
    [InlineData("https://api.example.org/d?x=1", true, null, "https://api.example.org/d?x=1")]
    [InlineData("https://api.example.org/d", false, null, null)]
    [InlineData("ftp://api.example.org/d", true, null, null)]
    [InlineData("//api.example.org/d", true, null, null)]
    [InlineData("/\\api.example.org/d", true, null, null)]
    public void Async_urls_are_local_unless_external_ones_are_allowed(string value, bool allowExternal, string? basePath, string? expected)
        => Assert.Equal(expected, FSHtmlSecurity.ResolveAsyncUrl(value, allowExternal, basePath));

    /// <summary>
    /// target=_blank gains rel=noopener noreferrer. A refused href is removed along with the event
    /// handler, leaving a bare a. Script elements are removed with their text. The kept style has
    /// no trailing semicolon, unlike the output of Declarations.
    /// </summary>
    [Theory]
    [InlineData("<a href=\"/clientes?id=3\" target=\"_blank\">ver</a>", "<a href=\"/clientes?id=3\" target=\"_blank\" rel=\"noopener noreferrer\">ver</a>")]
    [InlineData("<a href=\"javascript:alert(1)\" onclick=\"x()\">ver</a>", "<a>ver</a>")]
    [InlineData("<img src=\"/img/logo.png\" onerror=\"x()\" alt=\"Logo\">", "<img src=\"/img/logo.png\" alt=\"Logo\">")]
    [InlineData("<p style=\"color:red;background:url(x)\">a<script>alert(1)</script></p>", "<p style=\"color:red\">a</p>")]
    public void Sanitized_html_keeps_local_links_and_drops_unsafe_ones(string html, string expected)
        => Assert.Equal(expected, FSHtmlSecurity.SanitizeHtml(html));

    /// <summary>
    /// Data URLs come back with a lower-cased scheme. The second data case has the same type but
    /// another payload, and it gives null.
    /// </summary>
    [Theory]
    [InlineData("/assinaturas/a.png", false, "/assinaturas/a.png")]
    [InlineData("https://cdn.example.org/a.png", true, "https://cdn.example.org/a.png")]
    [InlineData("https://cdn.example.org/a.png", false, null)]
    [InlineData("DATA:image/png;base64,iVBORw0KGgoAAA==", false, "data:image/png;base64,iVBORw0KGgoAAA==")]
    [InlineData("data:image/png;base64,R0lGODlhAQABAAAAACw=", false, null)]
    [InlineData("//evil.example/a.png", true, null)]
    [InlineData("javascript:alert(1)", true, null)]
    public void Signature_images_are_local_png_data_or_allowed_web_images(string value, bool allowExternal, string? expected)
        => Assert.Equal(expected, FSSignatureSecurity.Normalize(value, allowExternal));
}
