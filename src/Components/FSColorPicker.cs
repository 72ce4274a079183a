/*
 * Renders a labelled HTML color input bound to ValorComponente. It is preceded by FSFormValidation
 * and wrapped in a container holding FSDependencyObserver and a fieldset that is disabled while
 * DependencyActive is false. The displayed value and every accepted input are forced to a #rrggbb
 * string, falling back to #0d6efd. Validation treats a blank value as missing when Obrigatoria is
 * true and otherwise requires '#' plus six hex digits. Input events go through HandleInput, which
 * stores the value and raises ValorComponenteChanged, then OnClientChange.
 */
using MIVEMEX.Core.Forms;
using MIVEMEX.Core.Localization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using System.Linq.Expressions;
using System.Text.RegularExpressions;
namespace MIVEMEX.Core.Components;public class FSColorPicker:FSComponentBase{private bool _touched;[Inject]private IFSLocalizer Localizer{get;set;}=default!;
    [Parameter] public Expression<Func<string?>>? ValorComponenteExpression { get; set;}
    /// <summary>
    /// A required blank value yields common.required, and a null or empty optional value passes.
    /// Any other value must be '#' plus six hex digits: "#0D6EFD" passes and "red" gives the
    /// invalid text.
    /// </summary>
    private string? FormValidationError=>Obrigatoria&&string.IsNullOrWhiteSpace(ValorComponente)?Localizer["common.required"]:string.IsNullOrEmpty(ValorComponente)||Regex.IsMatch(ValorComponente,"^#[0-9a-fA-F]{6}$")?null:Localizer.Get("common.invalid","Valor inválido.");
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<FSFormValidation>(0);
        builder.AddComponentParameter(1,"Owner",this);
        builder.AddComponentParameter(2,"FieldName","ValorComponente");
        builder.AddComponentParameter(3,"Expression",(LambdaExpression?)ValorComponenteExpression);
        builder.AddComponentParameter(4,"Value",ValorComponente);
        builder.AddComponentParameter(5,"Error",FormValidationError);
        builder.AddComponentParameter(6,"Active",DependencyActive);
        builder.CloseComponent();

        builder.OpenElement(8,"div");
        builder.AddAttribute(9,"id",ContainerId);
        builder.AddAttribute(10,"class",ContainerCssClass);
        builder.AddAttribute(11,"style",ContainerStyle);

        builder.OpenComponent<FSDependencyObserver>(12);
        builder.AddComponentParameter(13,"RootId",ContainerId);
        builder.AddComponentParameter(14,"Token",FieldDependencyToken);
        builder.AddComponentParameter(15,"ParentId",DependencyParentId);
        builder.AddComponentParameter(16,"Children",FieldDependencyChildren);
        builder.AddComponentParameter(17,"Values",FieldDependencyValues);
        builder.AddComponentParameter(18,"Response",FieldDependencyResponse);
        builder.AddComponentParameter(19,"Hidden",Hidden);
        builder.AddComponentParameter(20,"Active",DependencyActive);
        builder.AddComponentParameter(21,"Changed",EventCallback.Factory.Create<bool>(this,SetDependencyActiveAsync));
        builder.CloseComponent();

        builder.OpenElement(23,"fieldset");
        builder.AddAttribute(24,"class","fs-dependency-fieldset");
        builder.AddAttribute(25,"disabled",!DependencyActive);
        builder.OpenElement(26,"div");
        builder.AddAttribute(27,"class",RowCssClass);

        builder.OpenElement(28,"div");
        builder.AddAttribute(29,"class",ResolvedLabelColumnCssClass);
        builder.OpenElement(30,"label");
        builder.AddAttribute(31,"class",ResolvedLabelCssClass);
        builder.AddAttribute(32,"for",InputId);
        builder.AddContent(33,TextoComponente);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(35,"div");
        builder.AddAttribute(36,"class",ResolvedInputColumnCssClass);
        builder.OpenElement(37,"input");
        builder.AddAttribute(38,"type","color");
        builder.AddAttribute(39,"class",InputCssClass);
        builder.AddAttribute(40,"id",InputId);
        builder.AddAttribute(41,"name",InputId);
        // A color input's value attribute takes a #rrggbb string, so anything else is rendered as
        // the fallback #0d6efd. ValorComponente itself is left as it was.
        builder.AddAttribute(42,"value",SafeValue);
        builder.AddAttribute(43,"data-toggle-ids",ComponenteFilho);
        // Required state is also exposed through the required attribute and data-val-required,
        // alongside the feedback element below.
        builder.AddAttribute(44,"required",Obrigatoria);
        builder.AddAttribute(45,"aria-describedby",FeedbackReference);
        builder.AddAttribute(46,"data-val-required",RequiredAttribute);
        // oninput fires while the user moves through the picker, not only on commit, so the bound
        // value and callbacks update for each intermediate color.
        builder.AddAttribute(47,"oninput",EventCallback.Factory.Create<ChangeEventArgs>(this,HandleInput));
        builder.AddMultipleAttributes(48,AdditionalAttributes);
        builder.CloseElement();
        if(Obrigatoria)
        {
            builder.OpenElement(49,"div");
            builder.AddAttribute(50,"id",FeedbackId);
            builder.AddAttribute(51,"class",FeedbackCssClass);
            builder.AddContent(52,FeedbackText);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }
    /// <summary>Identificador persistido do componente (ID_Componente). Quando maior que zero, tem prioridade sobre o identificador técnico gerado a partir de Id/Name.</summary>
    [Parameter] public int ID_Componente { get; set; }
    [Parameter] public bool Obrigatoria { get; set; }
    [Parameter] public int IDComponentePai { get; set; }
    [Parameter] public string? ValorComponente { get; set; } = "#0d6efd";
    [Parameter] public string? ComponenteFilho { get; set; }
    [Parameter] public EventCallback<string?> ValorComponenteChanged { get; set; }
    [Parameter] public EventCallback<string?> OnClientChange { get; set; }
    /// <summary>
    /// A positive ID_Componente such as 7 gives the ids componente_7, CP_7 and CP_7_Feedback.
    /// Otherwise EffectiveId is sanitized by MakeToken.
    /// </summary>
    private string ComponentToken=>ID_Componente>0?ID_Componente.ToString(System.Globalization.CultureInfo.InvariantCulture):MakeToken(EffectiveId);
    private string ContainerId=>"componente_"+ComponentToken;
    private string InputId=>"CP_"+ComponentToken;
    public FSColorPicker(){RowCssClass="row g-3 align-items-start";LabelColumnCssClass="col-md-6";InputColumnCssClass="col-md-6";LabelCssClass="form-label fw-semibold mb-0";PosicaoTitulo="lateral";}
    private string SafeValue=>IsHexColor(ValorComponente)?ValorComponente!.Trim():"#0d6efd";
    /// <summary>
    /// HandleInput always stores a valid color, so being touched implies validity. After the first
    /// input, the field shows only is-valid styling, when required, and the common.valid text.
    /// Before that, the required text is shown as invalid feedback.
    /// </summary>
    private string InputCssClass=>"form-control form-control-color"+(_touched&&Obrigatoria?" is-valid":string.Empty);private string? FeedbackReference=>Obrigatoria?FeedbackId:null;private string? RequiredAttribute=>Obrigatoria?Localizer["common.required"]:null;private string FeedbackCssClass=>_touched?"valid-feedback":"invalid-feedback";private string FeedbackText=>_touched?Localizer.Get("common.valid","Válido."):Localizer["common.required"];private string ResolvedLabelColumnCssClass=>GetResolvedLabelColumnCssClass();private string ResolvedInputColumnCssClass=>GetResolvedInputColumnCssClass();private string ResolvedLabelCssClass=>GetResolvedLabelCssClass();private string ContainerStyle=>ResolveContainerStyle(IDComponentePai);private string FeedbackId=>InputId+"_Feedback";
    /// <summary>
    /// Input is ignored while the dependency is inactive. A valid string is stored untrimmed, e.g.
    /// "#ff0000", and anything else, including null, becomes "#0d6efd". The same accepted value
    /// goes to ValorComponenteChanged, then to OnClientChange.
    /// </summary>
    private async Task HandleInput(ChangeEventArgs args){if(!DependencyActive)return;_touched=true;ValorComponente=IsHexColor(args.Value?.ToString())?args.Value!.ToString():"#0d6efd";var accepted=ValorComponente;await ValorComponenteChanged.InvokeAsync(accepted);await OnClientChange.InvokeAsync(accepted);}
    /// <summary>
    /// Surrounding whitespace is ignored, then the value must be exactly '#' plus six hex digits. "
    /// #0D6EFD " is true, while "#0d6efz" and "#fff" are false.
    /// </summary>
    private static bool IsHexColor(string? value)=>value is not null&&value.Trim() is{Length:7}color&&color[0]=='#'&&color.AsSpan(1).IndexOfAnyExcept("0123456789abcdefABCDEF")<0;
    /// <summary>
    /// Characters other than letters, digits, '-' and '_' become '_', keeping the length, so the
    /// ids built from the token stay free of spaces and punctuation.
    /// </summary>
    private static string MakeToken(string value)=>new(value.Select(c=>char.IsLetterOrDigit(c)||c is '-'or'_'?c:'_').ToArray());
}
