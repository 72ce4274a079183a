/*
 * Validates and exports a user's visual theme as versioned JSON, and derives a hashed storage key
 * per application and user. It also holds the timeline and upload-result records, and builds
 * wizard steps from a fixed template name. The template builder takes one content fragment per
 * step, looks up a localized title and an icon for each step, then lets a second overload override
 * subtitles and icons per step. Exportar re-runs every check before serializing, so values that
 * came through the two-argument form or a `with` expression are checked at export time.
 */
using Microsoft.AspNetCore.Components;

namespace MIVEMEX.Core.Models;

public sealed record FSThemeSettings(
    string Paleta = "personalizada",
    string Densidade = "padrao")
{
    /// <summary>
    /// Colors are checked against the known names and normalized to lowercase; a null dictionary
    /// throws ArgumentNullException inside ValidarCores.
    /// </summary>
    public FSThemeSettings(
        string paleta,
        string densidade,
        IReadOnlyDictionary<string, string> cores) : this(paleta, densidade)
    {
        Validar(paleta, densidade);
        Cores = ValidarCores(cores);
    }

    public IReadOnlyDictionary<string, string>? Cores { get; init; }

    /// <summary>
    /// Null colors stay null, but the radius is required: a null radius is matched as an empty
    /// string and throws.
    /// </summary>
    public FSThemeSettings(
        string paleta,
        string densidade,
        IReadOnlyDictionary<string, string>? cores,
        string? raioBorda) : this(paleta, densidade)
    {
        Validar(paleta, densidade);
        Cores = cores is null ? null : ValidarCores(cores);
        RaioBorda = ValidarRaio(raioBorda);
    }

    private static string ValidarRaio(string? raio)
    {
        // Accepts 0 to 64 without leading zeros, so "8px" and "64px" pass while "65px", "08px" and
        // "8 px" fail; \z also rejects a trailing newline.
        if (!System.Text.RegularExpressions.Regex.IsMatch(
                raio ?? "", @"^(?:[0-9]|[1-5][0-9]|6[0-4])px\z"))
        {
            throw new ArgumentException("RaioBorda deve ser um inteiro de 0px a 64px.");
        }

        return raio!;
    }

    public string? RaioBorda { get; init; }

    /// <summary>
    /// A radius forces version 3 whatever the colors are; otherwise at least one color gives 2, and
    /// null or an empty dictionary gives 1.
    /// </summary>
    public int Versao => RaioBorda is null
        ? Cores is { Count: > 0 } ? 2 : 1
        : 3;

    /// <summary>
    /// A fresh dictionary is built on every call, and its ten keys are the only color names
    /// ValidarCores allows.
    /// </summary>
    public static IReadOnlyDictionary<string, string> CoresPadrao() => new Dictionary<string, string>
    {
        ["CorPrimaria"] = "#0d6efd", ["CorSucesso"] = "#198754",
        ["CorPerigo"] = "#dc3545", ["CorAlerta"] = "#ffc107", ["CorInfo"] = "#0dcaf0",
        ["CorTexto"] = "#212529", ["CorTextoSecundario"] = "#6c757d",
        ["CorBorda"] = "#dee2e6", ["CorFundoComponente"] = "#ffffff",
        ["CorFundoSuave"] = "#f8f9fa"
    };

    private static IReadOnlyDictionary<string, string> ValidarCores(IReadOnlyDictionary<string, string> cores)
    {
        ArgumentNullException.ThrowIfNull(cores);
        var allowed = CoresPadrao();
        // A null value is matched as an empty string and fails, so any unknown key or any value
        // that is not #RRGGBB rejects the whole set.
        if (cores.Count > allowed.Count || cores.Any(pair =>
                !allowed.ContainsKey(pair.Key)
                || !System.Text.RegularExpressions.Regex.IsMatch(pair.Value ?? "", @"^#[0-9a-fA-F]{6}\z")))
        {
            throw new ArgumentException("Cores devem usar nomes conhecidos e #RRGGBB.");
        }

        // The copy uses ordinal keys and lowercase values, so "#0D6EFD" is stored as "#0d6efd".
        return cores.ToDictionary(pair => pair.Key, pair => pair.Value.ToLowerInvariant(), StringComparer.Ordinal);
    }

    public string Exportar()
    {
        Validar(Paleta, Densidade);
        var colors = Cores is null ? null : ValidarCores(Cores);
        if (RaioBorda is not null)
        {
            // Version 3 always writes a cores object, using an empty one when there are no colors,
            // and checks the radius again.
            return System.Text.Json.JsonSerializer.Serialize(new { versao = 3, paleta = Paleta, densidade = Densidade, cores = colors ?? new Dictionary<string, string>(), raioBorda = ValidarRaio(RaioBorda) });
        }
        if (colors is null || colors.Count == 0)
        {
            // Version 1 leaves cores out entirely, just as Versao reports 1 for null or empty
            // colors.
            return System.Text.Json.JsonSerializer.Serialize(new { versao = 1, paleta = Paleta, densidade = Densidade });
        }
        return System.Text.Json.JsonSerializer.Serialize(new { versao = 2, paleta = Paleta, densidade = Densidade, cores = colors });
    }

    private static void Validar(string paleta, string densidade)
    {
        if (paleta is not ("personalizada" or "clara" or "escura" or "contraste-claro" or "contraste-escuro")
            || densidade is not ("padrao" or "compacta" or "confortavel"))
        {
            throw new ArgumentException("Paleta ou densidade invalida.");
        }
    }

    /// <summary>
    /// Both inputs must be non-blank and at most 1024 characters. The result is the fixed prefix
    /// followed by 64 uppercase hex characters of SHA-256.
    /// </summary>
    public static string ChaveUsuario(string aplicacao, string usuario)
    {
        if (string.IsNullOrWhiteSpace(aplicacao) || string.IsNullOrWhiteSpace(usuario)
            || aplicacao.Length > 1024 || usuario.Length > 1024)
        {
            throw new ArgumentException("Informe aplicacao e usuario validos.");
        }

        // The length prefix keeps pairs apart: ("ab","c") hashes "2:abc" while ("a","bc") hashes
        // "1:abc".
        return "mivemex.theme.v1." + Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(
                aplicacao.Length.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + aplicacao + usuario)));
    }
}

public sealed record FSTimelineEntry(
    string Title,
    string? DateText = null,
    string? Description = null,
    string Type = "info",
    string? Icon = null);

public sealed record FSUploadCompletion(
    int Total,
    int Completed,
    IReadOnlyList<MIVEMEX.Core.Files.FSStoredFile> Files,
    IReadOnlyList<string> Errors)
{
    /// <summary>
    /// Zero files with zero completed and no errors also counts as success.
    /// </summary>
    public bool Success => Completed == Total && Errors.Count == 0;
}

public static class FSWizardModels
{
    public static IReadOnlyList<FSWizardStepDefinition> Criar(
        string modelo,
        IReadOnlyList<RenderFragment> conteudos,
        MIVEMEX.Core.Localization.IFSLocalizer? localizer = null)
    {
        ArgumentNullException.ThrowIfNull(conteudos);
        // The template name is trimmed and lowercased, so " Compra " works; a null name becomes
        // empty and throws.
        string[] keys = (modelo ?? "").Trim().ToLowerInvariant() switch
        {
            "cadastro" => ["data", "review"],
            "documento" => ["document", "review"],
            "integracao" => ["account", "preferences", "finish"],
            "compra" => ["items", "delivery", "review"],
            "solicitacao" => ["request", "review"],
            _ => throw new ArgumentException("Modelo deve ser cadastro, documento, integracao, compra ou solicitacao.", nameof(modelo))
        };
        // Each template step needs exactly one non-null fragment, in step order.
        if (conteudos.Count != keys.Length || conteudos.Any(content => content is null))
        {
            throw new ArgumentException("Informe um conteudo por etapa do modelo.", nameof(conteudos));
        }

        localizer ??= new MIVEMEX.Core.Localization.FSLocalizer();
        var icons = new Dictionary<string, string>
        {
            ["items"] = "bi bi-cart", ["delivery"] = "bi bi-truck",
            ["request"] = "bi bi-chat-left-text", ["data"] = "bi bi-person",
            ["review"] = "bi bi-check2-circle", ["document"] = "bi bi-file-earmark-text",
            ["account"] = "bi bi-person-circle", ["preferences"] = "bi bi-sliders", ["finish"] = "bi bi-check-lg"
        };
        var titles = new Dictionary<string, string>
        {
            ["items"] = "Itens", ["delivery"] = "Entrega",
            ["request"] = "Solicitacao", ["data"] = "Dados", ["review"] = "Revisao",
            ["document"] = "Documento", ["account"] = "Conta",
            ["preferences"] = "Preferencias", ["finish"] = "Conclusao"
        };
        // Titles come from the localizer with the Portuguese text as fallback. Every step except
        // the last validates: for compra, items and delivery validate and review does not.
        return keys.Select((key, index) => new FSWizardStepDefinition(
            localizer.Get($"wizard.template.{key}", titles[key]), conteudos[index], Icon: icons[key],
            Validate: index < keys.Length - 1)).ToArray();
    }

    public static IReadOnlyList<FSWizardStepDefinition> Criar(
        string modelo,
        IReadOnlyList<RenderFragment> conteudos,
        MIVEMEX.Core.Localization.IFSLocalizer localizer,
        IReadOnlyList<string?>? subtitulos,
        IReadOnlyList<string?>? icones)
    {
        ArgumentNullException.ThrowIfNull(conteudos);
        // Counts are compared with conteudos, and the inner Criar then checks conteudos against
        // the template's step count.
        if (subtitulos is not null && subtitulos.Count != conteudos.Count
            || icones is not null && icones.Count != conteudos.Count)
        {
            throw new ArgumentException("Informe uma aparencia por etapa.");
        }

        // Subtitles may be up to 200 characters, and icons must be "bi bi-" plus 1 to 64 lowercase
        // letters, digits or hyphens: "bi bi-star" passes, "bi bi-Star" fails.
        if (subtitulos?.Any(value => value?.Length > 200) == true
            || icones?.Any(value => !string.IsNullOrWhiteSpace(value)
                && !System.Text.RegularExpressions.Regex.IsMatch(value, @"^bi bi-[a-z0-9-]{1,64}\z")) == true)
        {
            throw new ArgumentException("Subtitulo deve ter ate 200 caracteres e icone deve usar bi bi-nome.");
        }

        // A null subtitle keeps the step's existing one, and a blank icon keeps the template icon.
        return Criar(modelo, conteudos, localizer)
            .Select((step, index) => step with
            {
                Subtitle = subtitulos?[index] ?? step.Subtitle,
                Icon = string.IsNullOrWhiteSpace(icones?[index]) ? step.Icon : icones[index]
            }).ToArray();
    }
}
