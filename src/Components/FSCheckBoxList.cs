/*
 * Renders a labelled group of checkboxes. Options come from Opcoes, or from OpcoesTexto when
 * Opcoes is empty. The selection comes from ValoresComponente, or from the comma-separated
 * ValoresTexto when that list is empty. Each render first emits FSFormValidation with an error
 * based on how many enabled options are ticked, then a container with FSDependencyObserver and a
 * fieldset that is disabled while DependencyActive is false. Ticking a box runs ToggleAsync, which
 * rebuilds the selection, writes both the list and text forms, and raises the change callbacks.
 * While Obrigatoria is true, the group is registered with client script after each render and
 * released later.
 */
using MIVEMEX.Core.Forms;
using MIVEMEX.Core.Localization;
using MIVEMEX.Core.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using System.Linq.Expressions;
namespace MIVEMEX.Core.Components;public class FSCheckBoxList:FSComponentBase,IAsyncDisposable {private bool _touched,_disposed,_clientInitialized;[Inject]private IJSRuntime JS{get;set;}=default!;[Inject]private IFSLocalizer Localizer{get;set;}=default!;[Parameter]public Expression<Func<IReadOnlyList<string>>>? ValoresComponenteExpression{get;set;}private string? FormValidationError=>Obrigatoria&&!HasValue?RequiredMessage:FSFieldRules.Selection(Selected,EffectiveOptions)?null:Localizer.Get("common.invalid","Valor inválido.");
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The error is the required message when too few enabled options are selected. Otherwise
        // it is null if FSFieldRules.Selection accepts the selection against the effective
        // options, and the localized invalid text if not.
        builder.OpenComponent<FSFormValidation>(0);
        builder.AddComponentParameter(1,"Owner",this);
        builder.AddComponentParameter(2,"FieldName","ValoresComponente");
        builder.AddComponentParameter(3,"Expression",(LambdaExpression?)ValoresComponenteExpression);
        builder.AddComponentParameter(4,"Value",ValoresComponente);
        builder.AddComponentParameter(5,"Error",FormValidationError);
        builder.AddComponentParameter(6,"Active",DependencyActive);
        builder.CloseComponent();

        builder.OpenElement(8,"div");
        builder.AddAttribute(9,"id",ContainerId);
        builder.AddAttribute(10,"class","fs-component-field "+ContainerCssClass);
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
        // Disabling the fieldset disables every checkbox inside it while the dependency is
        // inactive. ToggleAsync also checks DependencyActive, so a change event that still arrives
        // is ignored.
        builder.AddAttribute(25,"disabled",!DependencyActive);
        builder.OpenElement(26,"div");
        builder.AddAttribute(27,"class",RowCssClass);

        builder.OpenElement(28,"div");
        builder.AddAttribute(29,"class",ResolvedLabelColumnCssClass);
        builder.OpenElement(30,"label");
        builder.AddAttribute(31,"class",ResolvedLabelCssClass);
        builder.AddAttribute(32,"for",GroupId);
        builder.AddContent(33,TextoComponente);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(35,"div");
        builder.AddAttribute(36,"class",ResolvedInputColumnCssClass);
        builder.OpenElement(37,"div");
        builder.AddAttribute(38,"class","checkbox-group d-grid gap-2");
        builder.AddAttribute(39,"id",GroupId);
        builder.AddAttribute(40,"data-toggle-ids",ComponenteFilho);
        // The attribute carries the clamped minimum, never below 1, so the DOM exposes the same
        // threshold that HasValue uses.
        builder.AddAttribute(41,"data-min-required",MinimumRequired);
        builder.AddMultipleAttributes(42,AdditionalAttributes);
        var options=EffectiveOptions;
        for(var index=0;index<options.Count;index++)
        {
            var option=options[index];
            // The index suffix keeps ids distinct when different values sanitize to the same
            // token. With ComponentToken 42, the values "a b" and "a.b" at indexes 0 and 1 give
            // CK_42_a_b_0 and CK_42_a_b_1.
            var checkboxId=$"CK_{ComponentToken}_{MakeToken(option.Value)}_{index}";
            builder.OpenElement(43,"div");
            builder.AddAttribute(44,"class","form-check mb-0");
            builder.OpenElement(45,"input");
            builder.AddAttribute(46,"type","checkbox");
            builder.AddAttribute(47,"class",InputCssClass);
            builder.AddAttribute(48,"id",checkboxId);
            builder.AddAttribute(49,"name","CK_"+ComponentToken+"[]");
            builder.AddAttribute(50,"value",option.Value);
            // Selected compares case-insensitively, so a stored "RED" checks the option whose
            // value is "red".
            builder.AddAttribute(51,"checked",Selected.Contains(option.Value));
            builder.AddAttribute(52,"disabled",option.Disabled);
            builder.AddAttribute(53,"aria-describedby",FeedbackReference);
            builder.AddAttribute(54,"data-val-required",RequiredAttribute);
            // option is declared inside the loop, so each handler captures its own option value
            // rather than the last one.
            builder.AddAttribute(55,"onchange",EventCallback.Factory.Create<ChangeEventArgs>(this,args=>ToggleAsync(option.Value,args)));
            builder.CloseElement();
            builder.OpenElement(57,"label");
            builder.AddAttribute(58,"class","form-check-label");
            builder.AddAttribute(59,"for",checkboxId);
            builder.AddContent(60,option.Text);
            builder.CloseElement();
            builder.CloseElement();
        }
        // The feedback element exists only for required groups, matching FeedbackReference. That
        // reference is null otherwise, so aria-describedby is omitted.
        if(Obrigatoria)
        {
            builder.OpenElement(61,"div");
            builder.AddAttribute(62,"id",FeedbackId);
            builder.AddAttribute(63,"class",FeedbackCssClass);
            builder.AddContent(64,FeedbackText);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }
    /// <summary>Identificador persistido do componente raiz do grupo (ID_Componente_Grupo). Quando maior que zero, tem prioridade sobre o identificador técnico gerado a partir de Id/Name.</summary>
    [Parameter] public int ID_ComponentesGrupo { get; set; }
    [Parameter] public bool Obrigatoria { get; set; }
    [Parameter] public int IDComponentePai { get; set; }
    [Parameter] public IReadOnlyList<FSOption> Opcoes { get; set; } = [];
    [Parameter] public string? OpcoesTexto { get; set; }
    [Parameter] public string? ComponenteFilho { get; set; }
    [Parameter] public IReadOnlyList<string> ValoresComponente { get; set; } = [];
    [Parameter] public string? ValoresTexto { get; set; }
    [Parameter] public EventCallback<IReadOnlyList<string>> ValoresComponenteChanged { get; set; }
    [Parameter] public EventCallback<string?> ValoresTextoChanged { get; set; }
    [Parameter] public EventCallback<IReadOnlyList<string>> OnClientChange { get; set; }
    /// <summary>
    /// Values below 1 are treated as 1 through MinimumRequired.
    /// </summary>
    [Parameter] public int MinimoSelecionadosObrigatorio { get; set; } = 1;
    /// <summary>
    /// A positive ID_ComponentesGrupo gives a numeric token such as "15". Otherwise EffectiveId
    /// passes through MakeToken, so every derived id holds only letters, digits, '-' and '_'.
    /// </summary>
    private string ComponentToken=>ID_ComponentesGrupo>0?ID_ComponentesGrupo.ToString(System.Globalization.CultureInfo.InvariantCulture):MakeToken(EffectiveId);
    private string ContainerId=>"componente_"+ComponentToken;
    private string GroupId=>"GCK_"+ComponentToken;
    private string FeedbackId=>GroupId+"_Feedback";
    private int MinimumRequired=>Math.Max(1,MinimoSelecionadosObrigatorio);
    /// <summary>
    /// Rebuilt on each read. Text options are split on ';' and ',', trimmed, and used as both value
    /// and text, so "Red; Blue,,Green" yields three options.
    /// </summary>
    private IReadOnlyList<FSOption> EffectiveOptions=>Opcoes.Count>0?Opcoes:ParseOptions(OpcoesTexto).Select(value=>new FSOption(value,value)).ToArray();
    public FSCheckBoxList(){RowCssClass="row g-3 align-items-start";LabelColumnCssClass="col-md-6";InputColumnCssClass="col-md-6";LabelCssClass="form-label fw-semibold mb-0";PosicaoTitulo="lateral";}
    /// <summary>
    /// A new set is built on every read, so ToggleAsync can mutate it without touching the
    /// parameters. With ValoresComponente empty, ValoresTexto "A, b,," gives {"A","b"}. Values
    /// differing only in case collapse into one entry.
    /// </summary>
    private HashSet<string> Selected=>new((ValoresComponente.Count>0?ValoresComponente:ParseValues(ValoresTexto)),StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Only selections matching an enabled option count. With a minimum of 2, the selection
    /// {"a","x"} and enabled options a and b count one value, so the result is false.
    /// </summary>
    private bool HasValue=>Selected.Count(value=>EffectiveOptions.Any(option=>!option.Disabled&&string.Equals(option.Value,value,StringComparison.OrdinalIgnoreCase)))>=MinimumRequired;
    /// <summary>
    /// Validity classes and valid feedback appear only after the user has toggled a box. Before
    /// that, a required group shows the required message as invalid feedback. RequiredMessage uses
    /// the singular text for a minimum of 1 and otherwise formats the plural text with the count in
    /// the localizer culture.
    /// </summary>
    private string InputCssClass=>"form-check-input checkbox-toggle"+(_touched&&Obrigatoria?HasValue?" is-valid":" is-invalid":string.Empty);private string? FeedbackReference=>Obrigatoria?FeedbackId:null;private string? RequiredAttribute=>Obrigatoria?RequiredMessage:null;private string FeedbackCssClass=>_touched&&HasValue?"valid-feedback":"invalid-feedback";private string FeedbackText=>_touched&&HasValue?Localizer.Get("common.valid","Válido."):RequiredMessage;private string RequiredMessage=>MinimumRequired==1?Localizer.Get("checkboxlist.required_one","Selecione pelo menos uma opção."):string.Format(Localizer.Culture,Localizer.Get("checkboxlist.required_many","Selecione pelo menos {0} opções."),MinimumRequired);private string ResolvedLabelColumnCssClass=>GetResolvedLabelColumnCssClass();private string ResolvedInputColumnCssClass=>GetResolvedInputColumnCssClass();private string ResolvedLabelCssClass=>GetResolvedLabelCssClass();private string ContainerStyle=>ResolveContainerStyle(IDComponentePai);
    /// <summary>
    /// firstRender is not consulted, so initialization runs after every render while Obrigatoria is
    /// true. When the group stops being required, the client side is disposed once and the flag is
    /// cleared, so later renders make no further calls.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if(Obrigatoria)
        {
            await JS.InvokeVoidAsync("MIVEMEX_Core.checkboxGroupInitialize",GroupId,MinimumRequired,RequiredMessage);
            _clientInitialized=true;
        }
        else if(_clientInitialized)
        {
            await JS.InvokeVoidAsync("MIVEMEX_Core.checkboxGroupDispose",GroupId);
            _clientInitialized=false;
        }
    }

    private async Task ToggleAsync(string value,ChangeEventArgs args)
    {
        // A value that is not an enabled option, or a change while the dependency is inactive,
        // leaves both the selection and _touched unchanged.
        if(!DependencyActive||!EffectiveOptions.Any(option=>!option.Disabled&&string.Equals(option.Value,value,StringComparison.OrdinalIgnoreCase)))return;_touched=true;
        var selected=Selected;
        // A checkbox change carries a bool, and anything other than true removes the value.
        // Removal is case-insensitive through the set's comparer.
        if(args.Value is true)selected.Add(value);else selected.Remove(value);
        // The new list follows the set's enumeration order, not the option order. The text form
        // joins it with ',', which ParseValues splits back.
        ValoresComponente=selected.ToArray();
        ValoresTexto=string.Join(',',ValoresComponente);
        // Handlers get a read-only wrapper over a fresh copy, so they cannot alter
        // ValoresComponente through it. The list, text and client callbacks are awaited in that
        // order.
        var accepted=Array.AsReadOnly(ValoresComponente.ToArray());
        var serialized=ValoresTexto;
        await ValoresComponenteChanged.InvokeAsync(accepted);
        await ValoresTextoChanged.InvokeAsync(serialized);
        await OnClientChange.InvokeAsync(accepted);
    }
    /// <summary>
    /// Options accept ';' as well as ',', but values accept only ',', the separator ToggleAsync
    /// writes.
    /// </summary>
    private static IEnumerable<string> ParseOptions(string? value)=>(value??string.Empty).Split([';',','],StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries);
    private static IEnumerable<string> ParseValues(string? value)=>(value??string.Empty).Split(',',StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries);
    /// <summary>
    /// Length is preserved, and each character that is not a letter, digit, '-' or '_' becomes '_',
    /// so "grp 1.a" gives "grp_1_a".
    /// </summary>
    private static string MakeToken(string value)=>new(value.Select(c=>char.IsLetterOrDigit(c)||c is '-'or'_'?c:'_').ToArray());
    /// <summary>
    /// Repeated calls return after the first. Client cleanup is skipped when nothing was
    /// initialized. A JSDisconnectedException is ignored because the JS runtime can no longer be
    /// reached once the circuit is gone.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if(_disposed)return;

        _disposed=true;

        if(!_clientInitialized)return;

        try{await JS.InvokeVoidAsync("MIVEMEX_Core.checkboxGroupDispose",GroupId);}
        catch(JSDisconnectedException){}
    }
}
