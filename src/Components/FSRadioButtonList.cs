/*
 * Renders a group of radio buttons inside a field layout, with a validation component placed
 * before it. The options are rebuilt on each access from Itens, or else from Opcoes given as a
 * typed collection, a string collection or a delimited string. The selected value is read from
 * either of two bound parameter pairs, and ValoresComponente wins when both are set.
 * SetParametersAsync clears whichever name the parent did not pass, and SelectAsync writes both
 * names and then raises all three callbacks in turn. Valid and invalid styling appears only after
 * the user makes an accepted selection.
 */
using MIVEMEX.Core.Forms;
using MIVEMEX.Core.Localization;
using MIVEMEX.Core.Models;
using Microsoft.AspNetCore.Components;
using System.Globalization;
using System.Linq.Expressions;

namespace MIVEMEX.Core.Components;

public class FSRadioButtonList : FSComponentBase
{
    /// <summary>
    /// The group div sets these attributes itself, so they are filtered out of the pass-through
    /// set; the case-insensitive comparer means a key such as "ID" is dropped too.
    /// </summary>
    private static readonly HashSet<string> ReservedAttributes = new(StringComparer.OrdinalIgnoreCase)
    {
        "id",
        "class",
        "data-toggle-ids"
    };

    /// <summary>
    /// Set by the first accepted selection and never reset here. Until then, the inputs get no
    /// is-valid or is-invalid class, and the feedback shows the required text styled as
    /// invalid-feedback.
    /// </summary>
    private bool _touched;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<FSFormValidation>(0);
        __builder.AddComponentParameter(1, "Owner", this);
        __builder.AddComponentParameter(2, "FieldName", "ValoresComponente");
        // Validation binds to the same pair that SelectedValue prefers, falling back to
        // ValorComponenteExpression when the other one is not supplied.
        __builder.AddComponentParameter(3, "Expression", ValoresComponenteExpression ?? ValorComponenteExpression);
        __builder.AddComponentParameter(4, "Value", SelectedValue);
        __builder.AddComponentParameter(5, "Error", FormValidationError);
        __builder.AddComponentParameter(6, "Active", DependencyActive);
        __builder.CloseComponent();
        __builder.AddMarkupContent(7, "\r\n\r\n");
        __builder.OpenComponent<FSFieldLayout>(8);
        __builder.AddComponentParameter(9, "DependencyToken", FieldDependencyToken);
        __builder.AddComponentParameter(10, "DependencyChildren", FieldDependencyChildren);
        __builder.AddComponentParameter(11, "DependencyValues", FieldDependencyValues);
        __builder.AddComponentParameter(12, "DependencyResponse", FieldDependencyResponse);
        __builder.AddComponentParameter(13, "DependencyEnabled", DependencyActive);
        // The layout reports dependency changes back through SetDependencyActiveAsync, and
        // SelectAsync ignores clicks while DependencyActive is false.
        __builder.AddComponentParameter(14, "DependencyChanged", EventCallback.Factory.Create<bool>(this, SetDependencyActiveAsync));
        __builder.AddComponentParameter(15, "Id", GroupId);
        __builder.AddComponentParameter(16, "ContainerId", ContainerId);
        __builder.AddComponentParameter(17, "TextoComponente", TextoComponente);
        __builder.AddComponentParameter(18, "Obrigatoria", Obrigatoria);
        __builder.AddComponentParameter(19, "IDComponentePai", IDComponentePai);
        __builder.AddComponentParameter(20, "ContainerCssClass", ContainerCssClass);
        __builder.AddComponentParameter(21, "RowCssClass", RowCssClass);
        __builder.AddComponentParameter(22, "LabelColumnCssClass", LabelColumnCssClass);
        __builder.AddComponentParameter(23, "InputColumnCssClass", InputColumnCssClass);
        __builder.AddComponentParameter(24, "LabelCssClass", LabelCssClass);
        __builder.AddComponentParameter(25, "PosicaoTitulo", PosicaoTitulo);
        __builder.AddComponentParameter(26, "Hidden", Hidden);
        __builder.AddComponentParameter(27, "HiddenStyle", HiddenStyle);
        __builder.AddAttribute(28, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) => {
            __builder2.OpenElement(29, "div");
            __builder2.AddAttribute(30, "class", GroupCssClass);
            __builder2.AddAttribute(31, "id", GroupId);
            __builder2.AddAttribute(32, "data-toggle-ids", ComponenteFilho);
            // Any id, class or data-toggle-ids keys have already been removed from this set, so
            // they cannot override the values set just above.
            __builder2.AddMultipleAttributes(33, SafeAdditionalAttributes);
            foreach ((FSOption option, int index) in ResolvedOptions.Select((option, index) => (option, index)))
            {
                    // For example, if ComponentToken is "12", an option with value "a b" at index
                    // 0 gets the id RB_12_a_b_0. The index keeps ids distinct when two values
                    // sanitize to the same token.
                    var optionId = $"RB_{ComponentToken}_{MakeToken(option.Value)}_{index}";
                __builder2.OpenElement(34, "div");
                __builder2.AddAttribute(35, "class", Inline ? "form-check form-check-inline me-0" : "form-check mb-0");
                __builder2.OpenElement(36, "input");
                __builder2.AddAttribute(37, "type", "radio");
                __builder2.AddAttribute(38, "class", InputCssClass);
                __builder2.AddAttribute(39, "id", optionId);
                // Every input in the group shares this name, so the browser lets only one of them
                // be checked.
                __builder2.AddAttribute(40, "name", "RB_" + ComponentToken);
                __builder2.AddAttribute(41, "value", option.Value);
                // The match is case-insensitive, so options whose values differ only in case would
                // all render as checked.
                __builder2.AddAttribute(42, "checked", IsSelected(option.Value));
                __builder2.AddAttribute(43, "disabled", option.Disabled);
                __builder2.AddAttribute(44, "required", Obrigatoria);
                __builder2.AddAttribute(45, "aria-describedby", FeedbackReference);
                __builder2.AddAttribute(46, "data-val-required", RequiredAttribute);
                // Each input captures its own option's value, and the change event arguments are
                // ignored; SelectAsync then decides whether the value is accepted.
                __builder2.AddAttribute(47, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => SelectAsync(option.Value)));
                __builder2.CloseElement();
__builder2.AddMarkupContent(48, "\r\n                ");
__builder2.OpenElement(49, "label");
                __builder2.AddAttribute(50, "class", "form-check-label");
                __builder2.AddAttribute(51, "for", optionId);
                __builder2.AddContent(52, option.Text);
                __builder2.CloseElement();
                __builder2.CloseElement();
            }
            __builder2.CloseElement();
            // The feedback div is rendered only for required groups, and its id is the one
            // referenced by each input's aria-describedby.
            if (Obrigatoria)
            {
                __builder2.OpenElement(53, "div");
                __builder2.AddAttribute(54, "id", FeedbackId);
                __builder2.AddAttribute(55, "class", FeedbackCssClass);
                __builder2.AddContent(56, FeedbackText);
                __builder2.CloseElement();
            }
        }));
        __builder.CloseComponent();
    }

    [Parameter]
    public Expression<Func<string>>? ValoresComponenteExpression { get; set; }

    [Parameter]
    public Expression<Func<string>>? ValorComponenteExpression { get; set; }

    /// <summary>
    /// Returns the required message when the field is required and empty; whitespace counts as
    /// empty. A non-empty value that FSFieldRules.Selection rejects against the current options
    /// gets the invalid message. Otherwise the result is null, so an empty optional field reports
    /// no error.
    /// </summary>
    private string? FormValidationError => Obrigatoria && !HasValue
        ? Localizer["common.required"]
        : HasValue && !FSFieldRules.Selection([SelectedValue], ResolvedOptions)
            ? Localizer.Get("common.invalid", "Valor inválido.")
            : null;

    [Parameter]
    public int ID_ComponentesGrupo { get; set; }

    [Parameter]
    public bool Obrigatoria { get; set; }

    [Parameter]
    public int IDComponentePai { get; set; }

    [Parameter]
    public object? Opcoes { get; set; }

    [Parameter]
    public string? ComponenteFilho { get; set; }

    [Parameter]
    public string? ValoresComponente { get; set; }

    [Parameter]
    public EventCallback<string?> ValoresComponenteChanged { get; set; }

    [Parameter]
    public bool Inline { get; set; }

    [Parameter]
    public IReadOnlyList<FSOption>? Itens { get; set; }

    [Parameter]
    public string? ValorComponente { get; set; }

    [Parameter]
    public EventCallback<string?> ValorComponenteChanged { get; set; }

    [Parameter]
    public EventCallback<string?> OnClientChange { get; set; }

    /// <summary>
    /// All of the element ids derive from this token; for example, a token of "12" gives
    /// componente_12, GRB_12 and GRB_12_Feedback.
    /// </summary>
    private string ComponentToken => ResolveComponentToken(ID_ComponentesGrupo);
    private string ContainerId => "componente_" + ComponentToken;
    private string GroupId => $"GRB_{ComponentToken}";
    private string FeedbackId => $"{GroupId}_Feedback";
    private string? FeedbackReference => Obrigatoria ? FeedbackId : null;
    private string? RequiredAttribute => Obrigatoria ? Localizer["common.required"] : null;
    private string? SelectedValue => ValoresComponente ?? ValorComponente;
    private bool HasValue => !string.IsNullOrWhiteSpace(SelectedValue);
    private string GroupCssClass => "radio-group" + (Inline ? " d-flex flex-wrap gap-3" : " d-grid gap-2");
    /// <summary>
    /// For example, after the user has selected a value in a required group, the inputs get
    /// "form-check-input radio-toggle is-valid". A group that is not required never gets either
    /// state class.
    /// </summary>
    private string InputCssClass => "form-check-input radio-toggle" + (_touched && Obrigatoria ? (HasValue ? " is-valid" : " is-invalid") : string.Empty);
    private string FeedbackCssClass => _touched && HasValue ? "valid-feedback" : "invalid-feedback";
    private string FeedbackText => _touched && HasValue ? Localizer.Get("common.valid", "Válido.") : Localizer["common.required"];
    /// <summary>
    /// Rebuilt on every access: during rendering, during validation and again in SelectAsync.
    /// </summary>
    private IReadOnlyList<FSOption> ResolvedOptions => BuildOptions();

    /// <summary>
    /// Returns null when there are no extra attributes. Otherwise it returns a new dictionary
    /// without the reserved keys.
    /// </summary>
    private IReadOnlyDictionary<string, object?>? SafeAdditionalAttributes
    {
        get
        {
            var attributes = AdditionalAttributes;

            return attributes is null
                ? null
                : attributes
                    .Where(attribute => !ReservedAttributes.Contains(attribute.Key))
                    .ToDictionary(
                        attribute => attribute.Key,
                        attribute => attribute.Value,
                        StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Checks the sources in order, and an empty Itens list falls through to Opcoes. A plain string
    /// is not an IEnumerable&lt;string&gt;, so it reaches the last branch. For example, "A; B,,C"
    /// yields A, B and C. A null Opcoes converts to an empty string and yields no options.
    /// </summary>
    private IReadOnlyList<FSOption> BuildOptions()
    {
        // Prioridade 1: Itens tipado
        if (Itens is not null && Itens.Count > 0)
            return Itens;

        // Prioridade 2: Opcoes já é coleção tipada
        if (Opcoes is IEnumerable<FSOption> typed)
            return typed.ToArray();

        // Prioridade 3: Opcoes é coleção de string
        if (Opcoes is IEnumerable<string> strings)
            return strings
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Select(value => new FSOption(value.Trim(), value.Trim()))
                .ToArray();

        // Prioridade 4: Opcoes é string simples (split por ";" ou ",")
        return (Convert.ToString(Opcoes, CultureInfo.InvariantCulture) ?? string.Empty)
            .Split([';', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(value => new FSOption(value, value))
            .ToArray();
    }

    private bool IsSelected(string value) =>
        string.Equals(SelectedValue, value, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Keeps the length of the value and replaces each character other than a letter, digit, '-' or
    /// '_' with '_'; for example, "x.y" becomes "x_y".
    /// </summary>
    private static string MakeToken(string value) =>
        string.Concat(value.Select(character =>
            char.IsLetterOrDigit(character) || character is '-' or '_' ? character : '_'));

    /// <summary>
    /// The clearing happens before base applies the incoming values, so the name that was passed is
    /// then set again. When both names are passed, ValorComponente is cleared and reassigned, and
    /// ValoresComponente still takes precedence.
    /// </summary>
    public override Task SetParametersAsync(ParameterView parameters)
    {
        // A selection sets both names locally; the one the parent does not pass must not hide the one it does.
        if (parameters.TryGetValue<string?>(nameof(ValoresComponente), out _))
            ValorComponente = null;
        else if (parameters.TryGetValue<string?>(nameof(ValorComponente), out _))
            ValoresComponente = null;

        return base.SetParametersAsync(parameters);
    }

    private async Task SelectAsync(string? value)
    {
        // A value is rejected unless it matches, ignoring case, an option that is not disabled. A
        // rejected click, or any click while the dependency is inactive, changes no state and
        // raises no callback.
        if (!DependencyActive || ResolvedOptions.All(option => option.Disabled ||
            !string.Equals(option.Value, value, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        // The local fields are updated before the callbacks so that the next render reflects the
        // choice. The callbacks are then awaited one after another, and a callback the parent did
        // not bind does nothing.
        _touched = true;
        ValoresComponente = value;
        ValorComponente = value;
        await ValoresComponenteChanged.InvokeAsync(value);
        await ValorComponenteChanged.InvokeAsync(value);
        await OnClientChange.InvokeAsync(value);
    }

    /// <summary>
    /// Supplies the required message by key, and the valid and invalid texts through Get with a
    /// Portuguese fallback.
    /// </summary>
    [Inject] private IFSLocalizer Localizer { get; set; } = default!;
}
