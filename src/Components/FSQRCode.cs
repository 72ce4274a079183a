using System.ComponentModel;
using System.Text;
using System.Text.RegularExpressions;
using MIVEMEX.Core.Localization;
using QRCoder;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace MIVEMEX.Core.Components;

/// <summary>
/// Gera um QR Code para texto, URLs, e-mail, telefone, SMS, Wi-Fi ou PIX.
/// Por padrao a imagem e gerada localmente, em SVG, sem enviar o conteudo a terceiros.
/// Configure <see cref="PermitirEnvioServicoExterno"/> como true
/// e UrlServico para liberar a geracao por um servico HTTPS externo.
/// </summary>
public class FSQRCode : FSComponentBase
{
    /// <summary>
    /// Identificador do componente para montar os ids estaveis usados no markup e nos Playwright.
    /// Defina um valor unico por QRCode na mesma tela.
    /// </summary>
    [Parameter]
    public int ID_Componente { get; set; }

    /// <summary>
    /// Conteudo do QR Code. Quando TipoConteudo for texto, URL, e-mail, telefone ou PIX,
    /// este valor sera usado quando o campo especifico nao for informado.
    /// </summary>
    [Parameter]
    public string ValorComponente { get; set; }

    /// <summary>
    /// Indica como montar o payload do QR Code.
    /// Use texto, url, email, tel, sms, wifi, pix ou telefone.
    /// </summary>
    [Parameter]
    public string TipoConteudo { get; set; } = "texto";

    /// <summary>
    /// URL usada quando TipoConteudo for url ou link.
    /// </summary>
    [Parameter]
    public string Url { get; set; }

    /// <summary>
    /// Endereco de e-mail usado quando TipoConteudo for email.
    /// </summary>
    [Parameter]
    public string Email { get; set; }

    /// <summary>
    /// Assunto opcional do e-mail gerado com mailto.
    /// </summary>
    [Parameter]
    public string Assunto { get; set; }

    /// <summary>
    /// Mensagem inicial opcional para e-mail ou SMS.
    /// </summary>
    [Parameter]
    public string Mensagem { get; set; }

    /// <summary>
    /// Telefone usado quando TipoConteudo for tel, phone, telefone ou sms.
    /// </summary>
    [Parameter]
    public string Telefone { get; set; }

    /// <summary>
    /// SSID usado quando TipoConteudo for wifi ou wi-fi.
    /// </summary>
    [Parameter]
    public string WifiSsid { get; set; }

    /// <summary>
    /// Tipo de seguranca do Wi-Fi quando TipoConteudo for wifi.
    /// WPA e o padrao; use WEP, SAE ou nopass quando necessario.
    /// </summary>
    [Parameter]
    public string WifiTipo { get; set; } = "WPA";

    /// <summary>
    /// Senha usada no payload Wi-Fi quando TipoConteudo for wifi.
    /// </summary>
    [Parameter]
    public string WifiSenha { get; set; }

    /// <summary>
    /// Payload EMV/PIX usado quando TipoConteudo for pix.
    /// </summary>
    [Parameter]
    public string PixPayload { get; set; }

    /// <summary>
    /// Texto alternativo da imagem. Quando vazio, usa o titulo do componente.
    /// </summary>
    [Parameter]
    public string AltText { get; set; }

    /// <summary>
    /// Tamanho solicitado, em pixels, para a imagem gerada, limitado entre 80 e 800. O padrao e 180.
    /// </summary>
    [Parameter]
    public int Tamanho { get; set; } = 180;

    /// <summary>
    /// Margem interna da imagem, em pixels. O padrao e 8; valores negativos viram 0.
    /// </summary>
    [Parameter]
    public int Margem { get; set; } = 8;

    /// <summary>
    /// Cor dos modulos escuros, em hexadecimal.
    /// O padrao e #111827.
    /// CorEscura tem prioridade quando informada.
    /// </summary>
    [Parameter]
    public string Cor { get; set; } = "#111827";

    /// <summary>
    /// Cor clara, em hexadecimal, usada quando CorClara nao for informada.
    /// O padrao e branco.
    /// </summary>
    [Parameter]
    public string CorFundo { get; set; } = "#ffffff";

    /// <summary>
    /// Mostra o conteudo do QR Code como texto abaixo da imagem.
    /// </summary>
    [Parameter]
    public bool MostrarValor { get; set; }

    /// <summary>
    /// Exibe acao explicita para copiar o payload textual gerado, com alternativa manual se o navegador bloquear a area de transferencia.
    /// </summary>
    [Parameter]
    [Description("Exibe acao explicita para copiar o payload textual gerado, com alternativa manual se o navegador bloquear a area de transferencia.")]
    public bool MostrarBotaoCopiar { get; set; } = true;

    /// <summary>
    /// Exibe download do SVG gerado localmente; nao baixa conteudo de servico externo.
    /// </summary>
    [Parameter]
    [Description("Exibe download do SVG gerado localmente; nao baixa conteudo de servico externo.")]
    public bool MostrarBotaoBaixarSvg { get; set; } = true;

    /// <summary>
    /// Exibe exportacao PNG local, com cores configuradas e modulos inteiros proximos do Tamanho solicitado.
    /// </summary>
    [Parameter]
    [Description("Exibe exportacao PNG local, com cores configuradas e modulos inteiros proximos do Tamanho solicitado.")]
    public bool MostrarBotaoBaixarPng { get; set; } = true;

    /// <summary>
    /// Exibe um botao para abrir a imagem gerada em uma nova aba. Em modo interno, abre o SVG local.
    /// </summary>
    [Parameter]
    public bool MostrarBotaoAbrir { get; set; } = true;

    /// <summary>
    /// Nome base dos downloads locais, sem extensao: ate 80 letras, numeros, espacos, hifen ou sublinhado. Nome invalido usa qrcode.
    /// </summary>
    [Parameter]
    [Description("Nome base dos downloads locais, sem extensao: ate 80 letras, numeros, espacos, hifen ou sublinhado. Nome invalido usa qrcode.")]
    public string NomeArquivoBaixar { get; set; } = "qrcode";

    /// <summary>
    /// The name is trimmed and must be 1 to 80 letters, digits, spaces, '-' or '_'. "Meu QR" is
    /// kept; "a/b", an empty name or null become "qrcode".
    /// </summary>
    private string DownloadFileName
    {
        get
        {
            var name = NomeArquivoBaixar?.Trim() ?? "";
            return Regex.IsMatch(name, "^[\\p{L}\\p{N}_ -]{1,80}$") ? name : "qrcode";
        }
    }

    /// <summary>
    /// Texto do botao de abertura. Quando vazio, usa Abrir.
    /// </summary>
    [Parameter]
    public string TextoBotaoAbrir { get; set; }

    /// <summary>
    /// Classe CSS extra aplicada ao container principal do QR Code.
    /// </summary>
    [Parameter]
    public string QRCodeCssClass { get; set; }

    /// <summary>
    /// URL do servico externo usado para gerar a imagem quando PermitirEnvioServicoExterno estiver habilitado.
    /// Use um endpoint HTTPS que aceite os parametros size, margin, format, color, bgcolor e data.
    /// O conteudo do QR Code sera enviado como parametro data nas requisicoes de imagem.
    /// </summary>
    [Parameter]
    public string UrlServico { get; set; } = "https://api.qrserver.com/v1/create-qr-code/";

    /// <summary>
    /// Permite envio do payload para UrlServico. Desligado por padrao para evitar enviar conteudo privado a terceiros.
    /// Com esta opcao desligada, Tamanho, Margem e cores sao usados apenas no SVG local.
    /// </summary>
    [Parameter]
    public bool PermitirEnvioServicoExterno { get; set; }

    /// <summary>
    /// Nivel de correcao de erro do QR Code. Mantido em Q por padrao para conteudos curtos como PIX ou links.
    /// </summary>
    [Parameter]
    public QRCodeGenerator.ECCLevel CorrecaoErro { get; set; } = QRCodeGenerator.ECCLevel.Q;

    /// <summary>
    /// Cor hexadecimal opcional para os modulos escuros. Quando informada, tem prioridade sobre Cor.
    /// </summary>
    [Parameter]
    public string CorEscura { get; set; }

    /// <summary>
    /// Cor hexadecimal opcional do fundo. Usada no fundo do container e nos modulos claros do QR gerado.
    /// </summary>
    [Parameter]
    public string CorClara { get; set; }

    /// <summary>
    /// The root div sets these itself, so they are dropped from AdditionalAttributes.
    /// </summary>
    private static readonly HashSet<string> ReservedAttributes = new(StringComparer.OrdinalIgnoreCase)
    {
        "id",
        "class",
        "style"
    };

    /// <summary>
    /// _imageFailed is changed only by the img onerror and onload handlers, and reset when the
    /// external URL changes.
    /// </summary>
    private bool _imageFailed;
    private string _lastImageUrl;

    /// <summary>
    /// Formato pedido ao servico externo: png, jpg, jpeg, gif ou svg. Por padrao usa png.
    /// Valores invalidos voltam para png.
    /// </summary>
    [Parameter]
    public string FormatoImagem { get; set; } = "png";

    [Inject]
    private MIVEMEX.Core.Localization.IFSLocalizer Localizer { get; set; } = default!;

    private string ComponentToken => ResolveComponentToken(ID_Componente);

    /// <summary>
    /// An ID_Componente of zero or less falls back to the resolved token, so ids stay distinct.
    /// </summary>
    private string RootId => ID_Componente <= 0 ? ComponentToken + "_FSQRCode" : $"FSQRCode_{ID_Componente}";

    private string ContainerId => RootId + "_Container";

    private string ImageId => RootId + "_Image";

    /// <summary>
    /// Values outside the range are clamped, so 50 becomes 80 and 1000 becomes 800.
    /// </summary>
    private int ResolvedSize => Math.Clamp(Tamanho, 80, 800);

    private int ResolvedMargin => Math.Max(0, Margem);

    private string ResolvedTitle => !string.IsNullOrWhiteSpace(TextoComponente)
        ? TextoComponente
        : Localizer.Get("qrcode.title", "QR Code");

    private string ResolvedAltText => !string.IsNullOrWhiteSpace(AltText) ? AltText : ResolvedTitle;

    private string ResolvedOpenText => !string.IsNullOrWhiteSpace(TextoBotaoAbrir)
        ? TextoBotaoAbrir
        : Localizer.Get("common.open", "Abrir");

    private string RootCssClass =>
        "fs-qrcode"
        + (_imageFailed ? " fs-qrcode--error" : string.Empty)
        + (string.IsNullOrWhiteSpace(QRCodeCssClass) ? string.Empty : " " + QRCodeCssClass.Trim());

    /// <summary>
    /// Only a null CorEscura falls through to Cor. An invalid CorEscura goes straight to the fixed
    /// fallback, not to Cor.
    /// </summary>
    private string DarkColor => NormalizeColor(CorEscura ?? Cor, "#111827");

    private string LightColor => NormalizeColor(CorClara ?? CorFundo, "#ffffff");

    /// <summary>
    /// Payload is rebuilt on every read. LocalSvg and LocalPngUrl encode the QR code again on every
    /// read too; nothing is cached.
    /// </summary>
    private string Payload => BuildPayload();

    private string LocalSvg
    {
        get
        {
            // Local images are never built in external mode, or when the payload is empty.
            if (PermitirEnvioServicoExterno || Payload.Length == 0)
            {
                return string.Empty;
            }

            try
            {
                return FSQrCodeGenerator.CreateSvg(Payload, CorrecaoErro, DarkColor, LightColor);
            }
            catch (QRCoder.Exceptions.DataTooLongException)
            {
                return string.Empty;
            }
        }
    }

    private string LocalPngUrl
    {
        get
        {
            if (PermitirEnvioServicoExterno || Payload.Length == 0)
            {
                return string.Empty;
            }

            try
            {
                using var data = QRCodeGenerator.GenerateQrCode(Payload, CorrecaoErro);
                using var png = new PngByteQRCode(data);
                // Integer division gives whole pixels per module, clamped to 1 to 20. For example,
                // 180 / 29 modules = 6, for a 174px image. 80 / 100 modules gives 0, which is
                // raised to 1.
                var pixelsPerModule = Math.Clamp(ResolvedSize / data.ModuleMatrix.Count, 1, 20);
                var bytes = png.GetGraphic(
                    pixelsPerModule,
                    Convert.FromHexString(DarkColor.Substring(1)),
                    Convert.FromHexString(LightColor.Substring(1)),
                    true);
                return "data:image/png;base64," + Convert.ToBase64String(bytes);
            }
            catch (QRCoder.Exceptions.DataTooLongException)
            {
                return string.Empty;
            }
        }
    }

    /// <summary>
    /// Null both when external mode is off and when BuildExternalImageUrl rejects the service URL.
    /// </summary>
    private string ImageUrl => PermitirEnvioServicoExterno ? BuildExternalImageUrl() : null;

    /// <summary>
    /// Without an external URL, this falls back to the local SVG as a base64 data URL.
    /// </summary>
    private string OpenImageUrl =>
        ImageUrl ?? "data:image/svg+xml;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes(LocalSvg));

    private string LocalImageStyle =>
        $"width:{ResolvedSize}px;max-width:100%;padding:{ResolvedMargin}px;background:{LightColor}";

    private IReadOnlyDictionary<string, object> SafeAdditionalAttributes =>
        AdditionalAttributes?
            .Where(attribute => !ReservedAttributes.Contains(attribute.Key))
            .ToDictionary(attribute => attribute.Key, attribute => attribute.Value, StringComparer.OrdinalIgnoreCase);

    private string ResolvedFormat
    {
        get
        {
            var format = (FormatoImagem ?? string.Empty).Trim().ToLowerInvariant();
            return format is "png" or "jpg" or "jpeg" or "gif" or "svg" ? format : "png";
        }
    }

    /// <summary>
    /// The failure flag is cleared only when the URL actually changes, so a failed image keeps its
    /// error state across renders with the same URL.
    /// </summary>
    protected override void OnParametersSet()
    {
        var imageUrl = ImageUrl;
        if (!string.Equals(_lastImageUrl, imageUrl, StringComparison.Ordinal))
        {
            _lastImageUrl = imageUrl;
            _imageFailed = false;
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<FSFieldLayout>(0);
        builder.AddComponentParameter(1, "DependencyToken", FieldDependencyToken);
        builder.AddComponentParameter(2, "DependencyChildren", FieldDependencyChildren);
        builder.AddComponentParameter(3, "DependencyValues", FieldDependencyValues);
        builder.AddComponentParameter(4, "DependencyResponse", FieldDependencyResponse);
        builder.AddComponentParameter(5, "DependencyEnabled", (bool?)DependencyActive);
        builder.AddComponentParameter(6, "DependencyChanged", EventCallback.Factory.Create<bool>(this, SetDependencyActiveAsync));
        builder.AddComponentParameter(7, "Id", ImageId);
        builder.AddComponentParameter(8, "ContainerId", ContainerId);
        builder.AddComponentParameter(9, "TextoComponente", ResolvedTitle);
        builder.AddComponentParameter(10, "ContainerCssClass", ContainerCssClass);
        builder.AddComponentParameter(11, "RowCssClass", RowCssClass);
        builder.AddComponentParameter(12, "LabelColumnCssClass", LabelColumnCssClass);
        builder.AddComponentParameter(13, "InputColumnCssClass", InputColumnCssClass);
        builder.AddComponentParameter(14, "LabelCssClass", LabelCssClass);
        builder.AddComponentParameter(15, "PosicaoTitulo", PosicaoTitulo);
        builder.AddComponentParameter(16, "Hidden", Hidden);
        builder.AddComponentParameter(17, "HiddenStyle", HiddenStyle);
        builder.AddComponentParameter(18, "ChildContent", (RenderFragment)BuildContent);
        builder.CloseComponent();
    }

    private void BuildContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "id", RootId);
        builder.AddAttribute(21, "class", RootCssClass);
        builder.AddMultipleAttributes(22, SafeAdditionalAttributes);

        if (string.IsNullOrWhiteSpace(Payload))
        {
            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "alert alert-secondary mb-0");
            builder.AddContent(27, Localizer.Get("qrcode.empty", "Informe um conteúdo para gerar o QR Code."));
            builder.CloseElement();
        }
        else if (string.IsNullOrWhiteSpace(ImageUrl) && string.IsNullOrWhiteSpace(LocalSvg))
        {
            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", "alert alert-warning mb-0");
            builder.AddContent(31, Localizer.Get("qrcode.load_error", "Não foi possível gerar o QR Code."));
            builder.CloseElement();
        }
        else
        {
            BuildImage(builder);
            BuildActions(builder);
        }

        builder.CloseElement();
    }

    private void BuildImage(RenderTreeBuilder builder)
    {
        builder.OpenElement(32, "div");
        builder.AddAttribute(33, "class", "fs-qrcode__image-wrap");

        if (!string.IsNullOrWhiteSpace(ImageUrl))
        {
            builder.OpenElement(35, "img");
            builder.AddAttribute(36, "id", ImageId);
            builder.AddAttribute(37, "src", ImageUrl);
            builder.AddAttribute(38, "width", ResolvedSize);
            builder.AddAttribute(39, "height", ResolvedSize);
            builder.AddAttribute(40, "alt", ResolvedAltText);
            builder.AddAttribute(41, "loading", "lazy");
            // These toggle the root error class, fs-qrcode--error, through RootCssClass.
            builder.AddAttribute(42, "onerror", EventCallback.Factory.Create(this, () => { _imageFailed = true; }));
            builder.AddAttribute(43, "onload", EventCallback.Factory.Create(this, () => { _imageFailed = false; }));
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(45, "div");
            builder.AddAttribute(46, "id", ImageId);
            builder.AddAttribute(47, "class", "fs-qrcode__local-image");
            builder.AddAttribute(48, "role", "img");
            builder.AddAttribute(49, "aria-label", ResolvedAltText);
            builder.AddAttribute(50, "style", LocalImageStyle);
            // The SVG is inserted as raw markup, not as escaped text.
            builder.AddContent(52, new MarkupString(LocalSvg));
            builder.CloseElement();
        }

        // This block is always emitted. Only RootCssClass changes when the image fails.
        builder.OpenElement(53, "div");
        builder.AddAttribute(54, "class", "fs-qrcode__error alert alert-warning mb-0");
        builder.AddContent(56, Localizer.Get("qrcode.load_error", "Não foi possível carregar o QR Code."));
        builder.CloseElement();

        builder.CloseElement();
    }

    private void BuildActions(RenderTreeBuilder builder)
    {
        if (MostrarValor)
        {
            builder.OpenElement(57, "div");
            builder.AddAttribute(58, "class", "fs-qrcode__value text-break");
            builder.AddContent(60, Payload);
            builder.CloseElement();
        }

        if (MostrarBotaoCopiar)
        {
            // The data-fs-qr-* attributes link the copy button to this hidden source and to the
            // status span after it.
            builder.OpenElement(61, "textarea");
            builder.AddAttribute(62, "hidden");
            builder.AddAttribute(63, "readonly");
            builder.AddAttribute(64, "data-fs-qr-copy-value");
            builder.AddAttribute(65, "aria-label", Localizer.Get("qrcode.content", "Conteudo do QRCode"));
            builder.AddContent(67, Payload);
            builder.CloseElement();
            builder.AddMarkupContent(68, " ");
            builder.OpenElement(69, "button");
            builder.AddAttribute(70, "type", "button");
            builder.AddAttribute(71, "class", "btn btn-outline-primary btn-sm fs-qrcode__copy");
            builder.AddAttribute(72, "data-fs-qr-copy");
            builder.AddAttribute(73, "data-fs-qr-copied", Localizer.Get("qrcode.copied", "Conteudo copiado."));
            builder.AddAttribute(74, "data-fs-qr-failed", Localizer.Get("qrcode.copy_failed", "Selecione o conteudo e copie pelo teclado."));
            builder.AddContent(76, Localizer.Get("qrcode.copy", "Copiar conteudo"));
            builder.CloseElement();
            builder.AddMarkupContent(77, " <span role=\"status\" aria-live=\"polite\" data-fs-qr-copy-status></span>");
        }

        // SVG download is offered only in local mode, and only when the SVG was generated.
        if (MostrarBotaoBaixarSvg && !PermitirEnvioServicoExterno && LocalSvg.Length > 0)
        {
            builder.OpenElement(78, "a");
            builder.AddAttribute(79, "class", "btn btn-outline-primary btn-sm fs-qrcode__download-svg");
            builder.AddAttribute(80, "href", OpenImageUrl);
            builder.AddAttribute(81, "download", DownloadFileName + ".svg");
            builder.AddContent(83, Localizer.Get("qrcode.download_svg", "Baixar SVG"));
            builder.CloseElement();
        }

        if (MostrarBotaoBaixarPng && !PermitirEnvioServicoExterno)
        {
            var pngUrl = LocalPngUrl;
            if (pngUrl.Length > 0)
            {
                builder.OpenElement(84, "a");
                builder.AddAttribute(85, "class", "btn btn-outline-primary btn-sm fs-qrcode__download-png");
                builder.AddAttribute(86, "href", pngUrl);
                builder.AddAttribute(87, "download", DownloadFileName + ".png");
                builder.AddContent(89, Localizer.Get("qrcode.download_png", "Baixar PNG"));
                builder.CloseElement();
            }
        }

        if (MostrarBotaoAbrir)
        {
            builder.OpenElement(90, "a");
            builder.AddAttribute(91, "class", "btn btn-outline-primary btn-sm fs-qrcode__action");
            builder.AddAttribute(92, "href", OpenImageUrl);
            builder.AddAttribute(93, "target", "_blank");
            builder.AddAttribute(94, "rel", "noopener noreferrer");
            builder.AddMarkupContent(96, "<i class=\"bi bi-box-arrow-up-right me-1\" aria-hidden=\"true\"></i>");
            builder.AddContent(97, ResolvedOpenText);
            builder.CloseElement();
        }
    }

    /// <summary>
    /// The type is trimmed and compared case-insensitively. Unknown types use ValorComponente as
    /// is. sms and wifi never fall back to ValorComponente. For example, "Tel" with an empty
    /// Telefone and a value of "123" gives "tel:123".
    /// </summary>
    private string BuildPayload()
    {
        var value = ValorComponente?.Trim() ?? string.Empty;

        return (TipoConteudo ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "url" or "link" => First(Url, value),
            "email" or "e-mail" => BuildEmail(First(Email, value)),
            "tel" or "phone" or "telefone" => Prefix("tel:", First(Telefone, value)),
            "sms" => BuildSms(),
            "wifi" or "wi-fi" => BuildWifi(),
            "pix" => First(PixPayload, value),
            _ => value
        };
    }

    /// <summary>
    /// Only subject and body are percent-encoded. The address is used as given.
    /// </summary>
    private string BuildEmail(string address)
    {
        if (address.Length == 0)
        {
            return string.Empty;
        }

        var query = new List<string>();
        if (!string.IsNullOrWhiteSpace(Assunto))
        {
            query.Add("subject=" + Uri.EscapeDataString(Assunto));
        }

        if (!string.IsNullOrWhiteSpace(Mensagem))
        {
            query.Add("body=" + Uri.EscapeDataString(Mensagem));
        }

        return "mailto:" + address + (query.Count == 0 ? string.Empty : "?" + string.Join('&', query));
    }

    private string BuildSms()
    {
        var phone = Telefone?.Trim() ?? string.Empty;
        if (phone.Length == 0)
        {
            return string.Empty;
        }

        return "sms:" + phone + (string.IsNullOrWhiteSpace(Mensagem) ? string.Empty : "?body=" + Uri.EscapeDataString(Mensagem));
    }

    private string BuildWifi()
    {
        if (string.IsNullOrWhiteSpace(WifiSsid))
        {
            return string.Empty;
        }

        // For example, an SSID of "a;b" becomes "S:a\;b". A null password gives an empty "P:".
        return $"WIFI:T:{EscapeWifi(WifiTipo)};S:{EscapeWifi(WifiSsid)};P:{EscapeWifi(WifiSenha)};;";
    }

    private string BuildExternalImageUrl()
    {
        // Only absolute HTTPS service URLs are used. Anything else yields null, and no request is
        // built.
        if (Payload.Length == 0
            || !Uri.TryCreate(UrlServico?.Trim(), UriKind.Absolute, out var serviceUri)
            || serviceUri.Scheme != Uri.UriSchemeHttps)
        {
            return null;
        }

        // Appends with '&' when the service URL already carries a query string.
        var separator = serviceUri.Query.Length > 0 ? "&" : "?";
        return $"{serviceUri.AbsoluteUri}{separator}size={ResolvedSize}x{ResolvedSize}"
            + $"&margin={ResolvedMargin}"
            + $"&format={Uri.EscapeDataString(ResolvedFormat)}"
            + $"&color={Uri.EscapeDataString(DarkColor.Substring(1))}"
            + $"&bgcolor={Uri.EscapeDataString(LightColor.Substring(1))}"
            + $"&data={Uri.EscapeDataString(Payload)}";
    }

    /// <summary>
    /// Adds a missing '#' and lowercases the result: "ABC123" becomes "#abc123". Short forms like
    /// "#fff", null and non-hex text all return the fallback.
    /// </summary>
    private static string NormalizeColor(string value, string fallback)
    {
        var color = value?.Trim() ?? string.Empty;
        if (!color.StartsWith('#'))
        {
            color = "#" + color;
        }

        if (color.Length != 7 || !color.Substring(1).All(Uri.IsHexDigit))
        {
            return fallback;
        }

        return color.ToLowerInvariant();
    }

    /// <summary>
    /// Backslash is escaped first, so the backslashes added by the later replacements are not
    /// doubled.
    /// </summary>
    private static string EscapeWifi(string value) =>
        (value ?? string.Empty)
            .Replace("\\", "\\\\")
            .Replace(";", "\\;")
            .Replace(",", "\\,")
            .Replace(":", "\\:");

    /// <summary>
    /// Only the preferred value is trimmed here. Callers pass an already trimmed fallback.
    /// </summary>
    private static string First(string preferred, string fallback) =>
        !string.IsNullOrWhiteSpace(preferred) ? preferred.Trim() : fallback;

    /// <summary>
    /// An empty value stays empty, so a bare "tel:" is never produced.
    /// </summary>
    private static string Prefix(string prefix, string value) =>
        value.Length != 0 ? prefix + value : string.Empty;
}
