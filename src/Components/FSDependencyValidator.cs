/*
 * Checks in the browser whether front-end dependencies are loaded and reports any that are
 * missing. The first render outputs a hidden container carrying the check flags and localized
 * texts as data attributes. OnAfterRenderAsync then calls MIVEMEX_Core.dependencies and stores the
 * missing names it returns. It fires both callbacks and re-renders, which shows a warning listing
 * the missing items, or a success note when MostrarQuandoOk is set.
 */
using MIVEMEX.Core.Localization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;

namespace MIVEMEX.Core.Components;

public class FSDependencyValidator : FSComponentBase
{
    [Inject] private IFSLocalizer Localizer { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;

    [Parameter] public int ID_Componente { get; set; }
    [Parameter] public bool VerificarBootstrapJs { get; set; } = true;
    [Parameter] public bool VerificarBootstrapIcons { get; set; } = true;
    [Parameter] public bool VerificarTempusDominus { get; set; }
    [Parameter] public bool MostrarQuandoOk { get; set; }
    [Parameter] public string TextoOk { get; set; } = "Dependencias carregadas.";
    [Parameter] public string TituloErro { get; set; } = "Dependencias ausentes";
    [Parameter] public bool PosicaoFixa { get; set; }
    [Parameter] public string? ValidatorCssClass { get; set; }
    [Parameter] public EventCallback<FSDependencyValidationResult> OnClientValidated { get; set; }
    [Parameter] public EventCallback<IReadOnlyList<string>> OnValidated { get; set; }

    /// <summary>
    /// Names returned by the script, in script order; stays empty until the first-render check
    /// completes.
    /// </summary>
    private IReadOnlyList<string> _missing = Array.Empty<string>();
    /// <summary>
    /// False until the script call returns, so the container stays hidden and no alert is built. If
    /// the call throws, it never becomes true.
    /// </summary>
    private bool _validated;

    /// <summary>
    /// A positive ID_Componente gives "FSDependencyValidator_7" for 7; zero or negative falls back
    /// to EffectiveId plus a suffix.
    /// </summary>
    private string RootId => ID_Componente > 0 ? $"FSDependencyValidator_{ID_Componente}" : EffectiveId + "_FSDependencyValidator";

    private string RootCssClass => string.Join(
        ' ',
        new[]
        {
            "fs-dependency-validator",
            PosicaoFixa ? "fs-dependency-validator--fixed" : null,
            ValidatorCssClass
        }.Where(value => !string.IsNullOrWhiteSpace(value)));

    /// <summary>
    /// Hidden until validated, and after that also hidden when nothing is missing unless
    /// MostrarQuandoOk asks for the success note.
    /// </summary>
    private bool ShouldHide => Hidden || !_validated || (_missing.Count == 0 && !MostrarQuandoOk);

    /// <summary>
    /// A blank text, or one equal to any of the three default translations ignoring case, is
    /// treated as "not customized" and resolved through the localizer key. Any other text is shown
    /// as given.
    /// </summary>
    private string ResolvedOkText =>
        IsKnownTranslation(TextoOk, "Dependencias carregadas.", "Dependencies loaded.", "Dependencias cargadas.")
            ? Localizer.Get("dependency.ok", "Dependencias carregadas.")
            : TextoOk;

    private string ResolvedErrorTitle =>
        IsKnownTranslation(TituloErro, "Dependencias ausentes", "Missing dependencies", "Faltan dependencias")
            ? Localizer.Get("dependency.missing", "Dependencias ausentes")
            : TituloErro;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", RootId);
        builder.AddAttribute(2, "class", RootCssClass);
        builder.AddAttribute(3, "data-fs-dependency-validator", "true");
        // bool.ToString gives "True"/"False", so it is lowercased to give the script
        // "true"/"false".
        builder.AddAttribute(4, "data-fs-bootstrap-js", VerificarBootstrapJs.ToString().ToLowerInvariant());
        builder.AddAttribute(5, "data-fs-icons", VerificarBootstrapIcons.ToString().ToLowerInvariant());
        builder.AddAttribute(6, "data-fs-tempus", VerificarTempusDominus.ToString().ToLowerInvariant());
        builder.AddAttribute(7, "data-fs-show-ok", MostrarQuandoOk.ToString().ToLowerInvariant());
        builder.AddAttribute(8, "data-fs-ok", ResolvedOkText);
        builder.AddAttribute(9, "data-fs-title", ResolvedErrorTitle);
        // Blazor writes a bare hidden attribute when true and omits it when false.
        builder.AddAttribute(10, "hidden", ShouldHide);
        builder.AddMultipleAttributes(11, AdditionalAttributes);

        if (_validated && (_missing.Count > 0 || MostrarQuandoOk))
        {
            var allLoaded = _missing.Count == 0;

            builder.OpenElement(12, "div");
            // Success when the list is empty, warning otherwise; the role switches too, so a
            // missing-dependency alert is announced more assertively.
            builder.AddAttribute(13, "class", "alert " + (allLoaded ? "alert-success" : "alert-warning") + " d-flex gap-2 align-items-start");
            builder.AddAttribute(14, "role", allLoaded ? "status" : "alert");

            builder.OpenElement(15, "i");
            builder.AddAttribute(16, "class", allLoaded ? "bi bi-check-circle-fill" : "bi bi-exclamation-triangle-fill");
            builder.AddAttribute(17, "aria-hidden", "true");
            builder.CloseElement();

            builder.OpenElement(18, "div");
            if (allLoaded)
            {
                builder.AddContent(19, ResolvedOkText);
            }
            else
            {
                builder.OpenElement(20, "strong");
                builder.AddContent(21, ResolvedErrorTitle);
                builder.CloseElement();
                builder.OpenElement(22, "ul");
                foreach (var dependency in _missing)
                {
                    builder.OpenElement(23, "li");
                    builder.AddContent(24, dependency);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The check runs once per component instance; later renders and parameter changes do not
        // repeat it.
        if (!firstRender)
        {
            return;
        }

        var missing = await JS.InvokeAsync<string[]>("MIVEMEX_Core.dependencies", VerificarBootstrapJs, VerificarBootstrapIcons, VerificarTempusDominus);
        // A null script result is treated as "nothing missing".
        _missing = missing ?? Array.Empty<string>();
        _validated = true;
        // OnClientValidated gets the ok flag plus the list and is awaited before OnValidated gets
        // the list alone.
        await OnClientValidated.InvokeAsync(new FSDependencyValidationResult(_missing.Count == 0, _missing));
        await OnValidated.InvokeAsync(_missing);
        // Needed because results set in OnAfterRenderAsync do not trigger a render by themselves;
        // without it the alert would never appear.
        StateHasChanged();
    }

    private static bool IsKnownTranslation(string value, params string[] translations) =>
        string.IsNullOrWhiteSpace(value) || translations.Contains(value, StringComparer.OrdinalIgnoreCase);
}
