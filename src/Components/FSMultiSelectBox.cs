/*
 * Renders a multi-select field. A validation component receives the current selection and its
 * error, and a field layout wraps a `select` element with its `option` elements, an optional
 * feedback div and a hint line. Options come from `Itens`, else `Opcoes`, else from the delimited
 * strings `OpcoesTexto` and `OpcoesValores`. `ResolvedOptions` calls `BuildOptions` on every
 * access, so the error check and the render each rebuild the list. A handled change stores the new
 * selection, marks the field touched and sends the same read-only copy to two callbacks in order.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MIVEMEX.Core.Forms;
using MIVEMEX.Core.Localization;
using MIVEMEX.Core.Models;
using System.Linq.Expressions;

namespace MIVEMEX.Core.Components;

public class FSMultiSelectBox : FSComponentBase
{
    /// <summary>
    /// Set by the first handled change and never cleared here. Until then the select gets no
    /// is-valid or is-invalid class, and the feedback keeps invalid-feedback styling with the
    /// required text.
    /// </summary>
    private bool _touched;

    [Parameter] public IReadOnlyList<FSOption> Opcoes { get; set; } = Array.Empty<FSOption>();
    [Parameter] public string? OpcoesTexto { get; set; }
    [Parameter] public string? OpcoesValores { get; set; }
    [Parameter] public IReadOnlyList<FSOption>? Itens { get; set; }
    [Parameter] public IReadOnlyList<string> ValoresComponente { get; set; } = Array.Empty<string>();
    [Parameter] public EventCallback<IReadOnlyList<string>> ValoresComponenteChanged { get; set; }
    [Parameter] public Expression<Func<IReadOnlyList<string>>>? ValoresComponenteExpression { get; set; }
    [Parameter] public EventCallback<IReadOnlyList<string>> OnClientChange { get; set; }
    [Parameter] public bool Obrigatoria { get; set; }
    [Parameter] public int IDComponentePai { get; set; }
    [Parameter] public string? ComponenteFilho { get; set; }
    [Parameter] public string? RespostaComponentePaiRequerida { get; set; }
    [Parameter] public int LinhasVisiveis { get; set; } = 5;
    [Inject] private IFSLocalizer Localizer { get; set; } = default!;

    private string FormValidationError
    {
        get
        {
            // The required check runs first, so an empty required selection reports the required
            // message. An empty optional selection goes on to `FSFieldRules.Selection` with the
            // current options.
            if (Obrigatoria && !HasValue)
                return Localizer["common.required"];
            return FSFieldRules.Selection(ValoresComponente, ResolvedOptions) ? null : Localizer.Get("common.invalid", "Valor inválido.");
        }
    }

    private string ComponentToken => ResolveComponentToken();
    private string ContainerId => $"componente_{ComponentToken}";
    private string SelectId => $"{EffectiveId}_multiselect";
    private string FeedbackId => $"{SelectId}_Feedback";
    private string? FeedbackReference => Obrigatoria ? FeedbackId : null;
    private string? RequiredAttribute => Obrigatoria ? Localizer["common.required"] : null;
    private bool HasValue => ValoresComponente.Count > 0;
    /// <summary>
    /// Example: when touched, required and with no values, this yields "form-select select-custom
    /// is-invalid". When untouched or not required, no suffix is added.
    /// </summary>
    private string SelectCssClass => "form-select select-custom" + (_touched && Obrigatoria ? HasValue ? " is-valid" : " is-invalid" : string.Empty);
    private string FeedbackCssClass => _touched && HasValue ? "valid-feedback" : "invalid-feedback";
    private string FeedbackText => _touched && HasValue ? Localizer.Get("common.valid", "Válido.") : Localizer["common.required"];
    private IReadOnlyList<FSOption> ResolvedOptions => BuildOptions();
    /// <summary>
    /// Drops the keys this component sets on the select itself, so caller attributes do not replace
    /// `id`, `name`, `class`, `multiple`, `size` or `required`.
    /// </summary>
    private IReadOnlyDictionary<string, object?>? SafeAdditionalAttributes => AdditionalAttributes?
        .Where(attribute => attribute.Key is not "id" and not "name" and not "class" and not "multiple" and not "size" and not "required")
        .ToDictionary(attribute => attribute.Key, attribute => attribute.Value, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The sequence numbers are fixed literals, which Blazor's diffing relies on. Every pass of the
    /// option loop reuses 44 to 48.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<FSFormValidation>(0);
        builder.AddComponentParameter(1, "Owner", this);
        builder.AddComponentParameter(2, "FieldName", nameof(ValoresComponente));
        builder.AddComponentParameter(3, "Expression", (LambdaExpression?)ValoresComponenteExpression);
        builder.AddComponentParameter(4, "Value", ValoresComponente);
        builder.AddComponentParameter(5, "Error", FormValidationError);
        // The layout reports dependency changes back through `SetDependencyActiveAsync`.
        // `DependencyActive` also gates `HandleChange`, so an inactive field ignores user changes.
        builder.AddComponentParameter(6, "Active", DependencyActive);
        builder.CloseComponent();
        builder.AddMarkupContent(7, "\r\n\r\n");

        builder.OpenComponent<FSFieldLayout>(8);
        builder.AddComponentParameter(9, "DependencyToken", FieldDependencyToken);
        builder.AddComponentParameter(10, "DependencyChildren", FieldDependencyChildren);
        builder.AddComponentParameter(11, "DependencyValues", FieldDependencyValues);
        builder.AddComponentParameter(12, "DependencyResponse", FieldDependencyResponse);
        builder.AddComponentParameter(13, "DependencyEnabled", (bool?)DependencyActive);
        builder.AddComponentParameter(14, "DependencyChanged", EventCallback.Factory.Create<bool>(this, SetDependencyActiveAsync));
        builder.AddComponentParameter(15, "Id", SelectId);
        builder.AddComponentParameter(16, "ContainerId", ContainerId);
        builder.AddComponentParameter(17, "TextoComponente", TextoComponente);
        builder.AddComponentParameter(18, "Obrigatoria", Obrigatoria);
        builder.AddComponentParameter(19, "IDComponentePai", IDComponentePai);
        builder.AddComponentParameter(20, "ContainerCssClass", ContainerCssClass);
        builder.AddComponentParameter(21, "RowCssClass", RowCssClass);
        builder.AddComponentParameter(22, "LabelColumnCssClass", LabelColumnCssClass);
        builder.AddComponentParameter(23, "InputColumnCssClass", InputColumnCssClass);
        builder.AddComponentParameter(24, "LabelCssClass", LabelCssClass);
        builder.AddComponentParameter(25, "PosicaoTitulo", PosicaoTitulo);
        builder.AddComponentParameter(26, "Hidden", Hidden);
        builder.AddComponentParameter(27, "HiddenStyle", HiddenStyle);
        builder.AddAttribute(28, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenElement(29, "select");
            content.AddAttribute(30, "id", SelectId);
            content.AddAttribute(31, "name", SelectId);
            content.AddAttribute(32, "class", SelectCssClass);
            content.AddAttribute(33, "multiple");
            // Clamped to at least 3. For example, `LinhasVisiveis` 2 renders size 3, and the
            // default 5 stays 5.
            content.AddAttribute(34, "size", Math.Max(3, LinhasVisiveis));
            content.AddAttribute(35, "data-toggle-ids", ComponenteFilho);
            content.AddAttribute(36, "data-control-RespostaComponentePaiRequerida", RespostaComponentePaiRequerida);
            // `bool.ToString` gives "True" or "False", so this lowercases it to "true" or "false".
            content.AddAttribute(37, "data-control-Obrigatoria", Obrigatoria.ToString().ToLowerInvariant());
            content.AddAttribute(38, "title", Localizer.Get("common.select_title", "Selecione uma ou mais opções"));
            // Blazor omits a boolean attribute whose value is false and any attribute whose value
            // is null. A field that is not required therefore gets no `required`,
            // `aria-describedby` or `data-val-required` attributes.
            content.AddAttribute(39, "required", Obrigatoria);
            content.AddAttribute(40, "aria-describedby", FeedbackReference);
            content.AddAttribute(41, "data-val-required", RequiredAttribute);
            content.AddAttribute(42, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, HandleChange));
            // Added after the component's own attributes, with the reserved keys already filtered
            // out.
            content.AddMultipleAttributes(43, SafeAdditionalAttributes);
            foreach (var option in ResolvedOptions)
            {
                content.OpenElement(44, "option");
                content.AddAttribute(45, "value", option.Value);
                // Matched ignoring case, so a stored "ABC" marks the option with value "abc" as
                // selected.
                content.AddAttribute(46, "selected", IsSelected(option.Value));
                content.AddAttribute(47, "disabled", option.Disabled);
                content.AddContent(48, option.Text);
                content.CloseElement();
            }
            content.CloseElement();

            // Rendered only for required fields, which matches `FeedbackReference` pointing
            // `aria-describedby` here only in that case.
            if (Obrigatoria)
            {
                content.OpenElement(49, "div");
                content.AddAttribute(50, "id", FeedbackId);
                content.AddAttribute(51, "class", FeedbackCssClass);
                content.AddContent(52, FeedbackText);
                content.CloseElement();
            }

            content.OpenElement(53, "div");
            content.AddAttribute(54, "class", "form-text");
            content.AddContent(55, Localizer.Get("multiselect.selection_hint", "Mantenha Ctrl ou Command pressionado para selecionar vários itens."));
            content.CloseElement();
        }));
        builder.CloseComponent();
    }

    private IReadOnlyList<FSOption> BuildOptions()
    {
        // `Itens` wins only when it has entries; a null or empty `Itens` falls back to `Opcoes`.
        var source = Itens is { Count: > 0 } ? Itens : Opcoes;
        if (source.Count > 0)
            return source.Where(option => !string.IsNullOrWhiteSpace(option.Text))
                .DistinctBy(option => option.Value, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        // Texts and values pair up by index, and a text with no matching value uses the text as
        // its value. Example: `OpcoesTexto` "Red;Blue" with `OpcoesValores` "r" gives (r, Red) and
        // (Blue, Blue).
        var texts = Parse(OpcoesTexto);
        var values = Parse(OpcoesValores);
        return texts.Select((text, index) => new FSOption(index < values.Length && values[index].Length > 0 ? values[index] : text, text))
            .DistinctBy(option => option.Value, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    private bool IsSelected(string value) => ValoresComponente.Contains(value, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Splits on both semicolons and commas, trims each piece and removes empty pieces; null gives
    /// an empty array. Because empties are removed, "a;;b" yields two entries, and later values
    /// shift onto earlier texts.
    /// </summary>
    private static string[] Parse(string? value) => (value ?? string.Empty).Split([';', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    private async Task HandleChange(ChangeEventArgs args)
    {
        // While the dependency is inactive, a change neither marks the field touched nor raises
        // callbacks.
        if (!DependencyActive) return;
        _touched = true;
        // Accepts the shapes the event value can take: a string array as is, any other string
        // sequence copied, or a single non-blank string wrapped. Anything else, including null,
        // clears the selection.
        ValoresComponente = args.Value switch
        {
            string[] values => values,
            IEnumerable<string> values => values.ToArray(),
            string value when !string.IsNullOrWhiteSpace(value) => new[] { value },
            _ => Array.Empty<string>()
        };
        // `ToArray` makes a new array, so both callbacks receive one read-only copy rather than
        // the stored list itself.
        var accepted = Array.AsReadOnly(ValoresComponente.ToArray());
        // The bound parent is notified and awaited before `OnClientChange` runs.
        await ValoresComponenteChanged.InvokeAsync(accepted);
        await OnClientChange.InvokeAsync(accepted);
    }
}
