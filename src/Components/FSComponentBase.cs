/*
 * Base class for form field components that resolves localized text, element ids, and label/input
 * layout classes, and shows or hides the field based on a parent-child dependency state.
 * Dependency data is read by reflection from public properties that derived components may
 * declare, such as IDComponentePai or Separador; a missing property reads as absent. Visibility
 * starts out derived from whether a parent id is set. Once SetDependencyActiveAsync has been
 * called, a stored flag decides it instead, and ResolveContainerStyle turns the result into an
 * inline style.
 */
using Microsoft.AspNetCore.Components;
using MIVEMEX.Core.Localization;
using MIVEMEX.Core.Models;
using MIVEMEX.Core.Security;

namespace MIVEMEX.Core.Components;

public abstract class FSComponentBase : ComponentBase
{
    /// <summary>
    /// Stays false until the first SetDependencyActiveAsync call, so DependencyActive and
    /// ResolveContainerStyle fall back to their defaults until then.
    /// </summary>
    private bool _dependencyKnown;
    [Inject] private IServiceProvider? UiServices { get; set; }

    protected string UI(string value) => FSUiCatalog.TranslateBuiltIn(UiServices?.GetService(typeof(IFSLocalizer)) as IFSLocalizer, value);
    /// <summary>
    /// An exact match means the caller kept the default text, so it is translated; any other value
    /// is returned untouched.
    /// </summary>
    protected string DefaultText(string value, string original) => string.Equals(value, original, StringComparison.Ordinal) ? UI(original) : value;

    [Parameter] public string? Id { get; set; }
    [Parameter] public string ContainerCssClass { get; set; } = "mb-3";
    [Parameter] public string RowCssClass { get; set; } = "row g-3 align-items-start";
    [Parameter] public string LabelColumnCssClass { get; set; } = "col-md-6";
    [Parameter] public string InputColumnCssClass { get; set; } = "col-md-6";
    [Parameter] public string? TextoComponente { get; set; }
    [Parameter] public string LabelCssClass { get; set; } = "form-label fw-semibold mb-0";
    [Parameter] public string PosicaoTitulo { get; set; } = "lateral";
    [Parameter] public bool Hidden { get; set; }
    [Parameter] public string HiddenStyle { get; set; } = "display:none;";
    [Parameter(CaptureUnmatchedValues = true)]
    public IReadOnlyDictionary<string, object?>? AdditionalAttributes { get; set; }

    /// <summary>
    /// A blank Id falls back to the instance hash code in hex, e.g. "fs-2b4c6d".
    /// </summary>
    protected string EffectiveId => string.IsNullOrWhiteSpace(Id) ? $"fs-{GetHashCode():x}" : Id;

    protected bool IsBaseTitleOnTop()
    {
        // Trimming and lowercasing make " TOP " match; a null value never matches, so the title
        // stays beside the input.
        var value = PosicaoTitulo?.Trim().ToLowerInvariant();
        return value is "topo" or "top" or "superior" or "acima";
    }

    protected string GetResolvedLabelColumnCssClass() => IsBaseTitleOnTop() ? "col-12" : LabelColumnCssClass;
    protected string GetResolvedInputColumnCssClass() => IsBaseTitleOnTop() ? "col-12" : InputColumnCssClass;

    protected string GetResolvedLabelCssClass()
    {
        var css = string.IsNullOrWhiteSpace(LabelCssClass) ? "form-label" : LabelCssClass.Trim();
        // When the title is on top, mb-0 is swapped for mb-1, e.g. "form-label fw-semibold mb-0"
        // becomes "form-label fw-semibold mb-1". An explicit mb-1 to mb-3 is left as it is.
        if (!IsBaseTitleOnTop() || css.Contains("mb-1", StringComparison.Ordinal) || css.Contains("mb-2", StringComparison.Ordinal) || css.Contains("mb-3", StringComparison.Ordinal))
            return css;
        css = css.Replace("mb-0", string.Empty, StringComparison.Ordinal).Trim();
        return (css + " mb-1").Trim();
    }

    protected string ResolveComponentToken(int configuredId = 0)
    {
        // Ids of zero or less fall back to EffectiveId, with every character other than a letter,
        // digit, '-' or '_' replaced by '_' and the outer underscores trimmed, e.g. "a.b c"
        // becomes "a_b_c".
        return configuredId > 0
            ? configuredId.ToString(System.Globalization.CultureInfo.InvariantCulture)
            : string.Concat(EffectiveId.Select(character => char.IsLetterOrDigit(character) || character is '-' or '_' ? character : '_')).Trim('_');
    }

    private object? DependencyProperty(string name) => GetType().GetProperty(name)?.GetValue(this);

    protected int DependencyParentId => DependencyProperty("IDComponentePai") is int value ? value : 0;

    /// <summary>
    /// Before the state is known, a field is active only when it has no parent.
    /// </summary>
    protected bool DependencyActive => !Hidden && (_dependencyKnown ? _dependencyActive : DependencyParentId == 0);

    protected string FieldDependencyToken => ResolveComponentToken(
        DependencyProperty("ID_Componente") is int id ? id :
        (DependencyProperty("ID_ComponentesGrupo") is int groupId ? groupId : 0));

    protected string? FieldDependencyChildren => DependencyProperty("ComponenteFilho")?.ToString();

    protected string? FieldDependencyResponse => DependencyProperty("RespostaComponentePaiRequerida")?.ToString();

    /// <summary>
    /// Values from every listed property are merged and duplicates are dropped case-insensitively,
    /// so "A" and "a" count once.
    /// </summary>
    protected IReadOnlyList<string> FieldDependencyValues => new[] { "ValoresSelecionados", "ValoresComponente", "ValorComponente", "ValoresTexto", "Value" }
        .SelectMany(name => FSDependencyValue.Read(DependencyProperty(name), DependencyProperty("Separador")?.ToString()))
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToArray();

    private bool _dependencyActive = true;

    protected async Task SetDependencyActiveAsync(bool active)
    {
        // Repeating the current state after it is known does nothing, which avoids redundant hook
        // calls and re-renders.
        if (_dependencyKnown && _dependencyActive == active) return;
        _dependencyKnown = true;
        _dependencyActive = active;
        // The hook runs before the re-render so the render sees any state the subclass changes.
        await OnDependencyStateChangedAsync();
        await InvokeAsync(StateHasChanged);
    }

    protected virtual Task OnDependencyStateChangedAsync() => Task.CompletedTask;

    protected string? ResolveContainerStyle(int parentComponentId = 0)
    {
        // When a parent id is passed, the field stays hidden until a dependency state has been
        // set.
        return !Hidden && DependencyActive && (parentComponentId == 0 || _dependencyKnown)
            ? null
            : FSCssSecurity.Declarations(HiddenStyle);
    }
}
