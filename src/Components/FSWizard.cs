/*
 * Renders a multi-step form wizard from a list of step definitions, showing one panel at a time
 * with a step list, a progress bar and previous, next and finish buttons. The shown step is the
 * EtapaInicial parameter clamped to the enabled steps, so navigation writes that parameter and
 * raises EtapaInicialChanged for the parent to bind. Moving forward or finishing first runs
 * CanLeaveAsync, which combines the step's EditContext, a client check through JS interop, the
 * step's own async validator and the wizard-level ValidarEtapa. A _navigating flag keeps one
 * navigation or finish running at a time.
 */
using MIVEMEX.Core.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System.Globalization;

namespace MIVEMEX.Core.Components;

public class FSWizard : FSComponentBase
{
    /// <summary>
    /// These are attribute names the wizard sets itself. Caller attributes with these names, in any
    /// letter case, are dropped so they cannot replace the wizard's id, class or data flags.
    /// </summary>
    private static readonly HashSet<string> ReservedAttributes = new(StringComparer.OrdinalIgnoreCase)
    {
        "id",
        "class",
        "data-fs-wizard",
        "data-fs-allow-click",
        "data-fs-validate",
        "data-fs-finish"
    };

    /// <summary>
    /// This is true while a navigation or finish is awaiting validation or callbacks, and clicks in
    /// that time are ignored.
    /// </summary>
    private bool _navigating;

    [Parameter]
    public int ID_Componente { get; set; }

    [Parameter]
    public IReadOnlyList<FSWizardStepDefinition> Etapas { get; set; } = Array.Empty<FSWizardStepDefinition>();

    [Parameter]
    public int EtapaInicial { get; set; }

    [Parameter]
    public EventCallback<int> EtapaInicialChanged { get; set; }

    [Parameter]
    public string Titulo { get; set; } = "Assistente";

    [Parameter]
    public string? Subtitulo { get; set; }

    [Parameter]
    public bool MostrarCabecalho { get; set; } = true;

    [Parameter]
    public bool MostrarProgresso { get; set; } = true;

    [Parameter]
    public bool MostrarResumoEtapas { get; set; } = true;

    [Parameter]
    public bool PermitirCliqueEtapas { get; set; } = true;

    [Parameter]
    public bool ValidarEtapaAtual { get; set; } = true;

    [Parameter]
    public Func<int, Task<bool>>? ValidarEtapa { get; set; }

    [Parameter]
    public string? OnClientFinish { get; set; }

    [Parameter]
    public EventCallback OnFinish { get; set; }

    [Parameter]
    public string TextoBotaoAnterior { get; set; } = "Anterior";

    [Parameter]
    public string TextoBotaoProximo { get; set; } = "Próximo";

    [Parameter]
    public string TextoBotaoConcluir { get; set; } = "Concluir";

    [Parameter]
    public string IconeBotaoAnterior { get; set; } = "bi bi-arrow-left";

    [Parameter]
    public string IconeBotaoProximo { get; set; } = "bi bi-arrow-right";

    [Parameter]
    public string IconeBotaoConcluir { get; set; } = "bi bi-check-lg";

    [Parameter]
    public string CssClassBotaoAnterior { get; set; } = "btn btn-outline-secondary";

    [Parameter]
    public string CssClassBotaoProximo { get; set; } = "btn btn-primary";

    [Parameter]
    public string CssClassBotaoConcluir { get; set; } = "btn btn-success";

    [Parameter]
    public string WizardCssClass { get; set; } = "fs-wizard";

    [Inject]
    private IJSRuntime JS { get; set; } = null!;

    /// <summary>
    /// Disabled steps are left out of every index, count and position used below. The list is
    /// rebuilt on each access.
    /// </summary>
    private IReadOnlyList<FSWizardStepDefinition> EnabledSteps
        => Etapas.Where(step => !step.Disabled).ToArray();

    /// <summary>
    /// The index is clamped so an out-of-range EtapaInicial still shows a real step. With three
    /// enabled steps, 7 becomes 2 and -1 becomes 0.
    /// </summary>
    private int CurrentIndex
        => Math.Clamp(EtapaInicial, 0, Math.Max(EnabledSteps.Count - 1, 0));

    private FSWizardStepDefinition CurrentStep => EnabledSteps[CurrentIndex];

    private string ComponentToken => ResolveComponentToken(ID_Componente);

    /// <summary>
    /// A positive ID_Componente gives an id built from ComponentToken; otherwise the id builds on
    /// EffectiveId. ActiveStepId and every JS call locate the wizard by this id.
    /// </summary>
    private string RootId => ID_Componente > 0
        ? "FSWizard_" + ComponentToken
        : EffectiveId + "_FSWizard";

    private string ActiveStepId => RootId + "_ActiveStep";

    /// <summary>
    /// This is the share of the way from the first step to the last, with up to two decimals and a
    /// dot separator. With four steps at index 1, 1*100/3 gives 33.33%; a single step shows as
    /// full.
    /// </summary>
    private string ProgressWidth
        => EnabledSteps.Count <= 1
            ? "100%"
            : string.Create(CultureInfo.InvariantCulture, $"{CurrentIndex * 100m / (EnabledSteps.Count - 1):0.##}%");

    private string PreviousButtonCss => CssClassBotaoAnterior + (CurrentIndex == 0 ? " fs-wizard__nav-hidden" : string.Empty);

    /// <summary>
    /// Next and finish swap on the last step: next gets d-none there and finish gets d-none
    /// everywhere else, so exactly one of them shows.
    /// </summary>
    private string NextButtonCss => CssClassBotaoProximo + (CurrentIndex >= EnabledSteps.Count - 1 ? " d-none" : string.Empty);

    private string FinishButtonCss => CssClassBotaoConcluir + (CurrentIndex < EnabledSteps.Count - 1 ? " d-none" : string.Empty);

    private IReadOnlyDictionary<string, object>? SafeAdditionalAttributes
        => AdditionalAttributes?
            .Where(attribute => !ReservedAttributes.Contains(attribute.Key))
            .ToDictionary(
                attribute => attribute.Key,
                attribute => attribute.Value,
                StringComparer.OrdinalIgnoreCase);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Nothing renders when the wizard is hidden or has no enabled steps, which also keeps the
        // indexing below from running on an empty list.
        if (Hidden || EnabledSteps.Count == 0)
        {
            return;
        }

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", RootId);
        builder.AddAttribute(2, "class", WizardCssClass);
        builder.AddAttribute(3, "data-fs-wizard", "true");
        builder.AddAttribute(4, "data-fs-allow-click", PermitirCliqueEtapas.ToString().ToLowerInvariant());
        builder.AddAttribute(5, "data-fs-validate", ValidarEtapaAtual.ToString().ToLowerInvariant());
        builder.AddAttribute(6, "data-fs-finish", OnClientFinish);
        builder.AddMultipleAttributes(7, SafeAdditionalAttributes!);

        // A hidden input carries the current index under the ActiveStepId name, marked with
        // data-fs-wizard-active.
        builder.OpenElement(9, "input");
        builder.AddAttribute(10, "type", "hidden");
        builder.AddAttribute(11, "id", ActiveStepId);
        builder.AddAttribute(12, "name", ActiveStepId);
        builder.AddAttribute(13, "value", CurrentIndex);
        builder.AddAttribute(14, "data-fs-wizard-active");
        builder.CloseElement();

        if (MostrarCabecalho)
        {
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "fs-wizard__header");
            builder.OpenElement(19, "div");
            if (!string.IsNullOrWhiteSpace(Titulo))
            {
                builder.OpenElement(21, "h3");
                builder.AddAttribute(22, "class", "fs-wizard__title");
                builder.AddContent(24, DefaultText(Titulo, "Assistente"));
                builder.CloseElement();
            }

            if (!string.IsNullOrWhiteSpace(Subtitulo))
            {
                builder.OpenElement(25, "p");
                builder.AddAttribute(26, "class", "fs-wizard__subtitle");
                builder.AddContent(28, Subtitulo);
                builder.CloseElement();
            }

            builder.CloseElement();

            if (MostrarProgresso)
            {
                builder.OpenElement(29, "div");
                builder.AddAttribute(30, "class", "fs-wizard__progress");
                builder.AddAttribute(31, "aria-hidden", "true");
                builder.OpenElement(33, "span");
                builder.AddAttribute(34, "data-fs-wizard-progress");
                builder.AddAttribute(35, "style", "width:" + ProgressWidth);
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        if (MostrarResumoEtapas)
        {
            builder.OpenElement(37, "ol");
            builder.AddAttribute(38, "class", "fs-wizard__steps");
            for (var position = 0; position < EnabledSteps.Count; position++)
            {
                // The loop variable is copied so each click handler navigates to its own step
                // rather than to the final value of position.
                var stepIndex = position;
                var step = EnabledSteps[stepIndex];
                builder.OpenElement(40, "li");
                builder.OpenElement(42, "button");
                builder.AddAttribute(43, "type", "button");
                builder.AddAttribute(44, "class", StepButtonCss(stepIndex));
                builder.AddAttribute(45, "data-fs-wizard-step", stepIndex);
                builder.AddAttribute(46, "aria-current", stepIndex == CurrentIndex ? "step" : null);
                // Step buttons are disabled when step clicks are not allowed, and GoToAsync checks
                // the same flag again.
                builder.AddAttribute(47, "disabled", !PermitirCliqueEtapas);
                builder.AddAttribute(48, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoToAsync(stepIndex)));
                builder.OpenElement(50, "span");
                builder.AddAttribute(51, "class", "fs-wizard__step-index");
                builder.OpenElement(53, "i");
                builder.AddAttribute(54, "class", ResolveStepIcon(step));
                builder.AddAttribute(55, "aria-hidden", "true");
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(58, "span");
                builder.AddAttribute(59, "class", "fs-wizard__step-text");
                builder.OpenElement(61, "strong");
                builder.AddContent(63, ResolveStepTitle(step, stepIndex));
                builder.CloseElement();
                if (!string.IsNullOrWhiteSpace(step.Subtitle))
                {
                    builder.OpenElement(64, "small");
                    builder.AddContent(66, step.Subtitle);
                    builder.CloseElement();
                }

                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.OpenElement(67, "div");
        builder.AddAttribute(68, "class", "fs-wizard__body");
        // Every enabled step's panel is rendered and only the current one is visible, so the other
        // steps' content stays in the markup while hidden.
        for (var index = 0; index < EnabledSteps.Count; index++)
        {
            var step = EnabledSteps[index];
            var isCurrent = index == CurrentIndex;
            builder.OpenElement(70, "section");
            builder.AddAttribute(71, "class", PanelCss(step, index));
            builder.AddAttribute(72, "data-fs-wizard-panel", index);
            builder.AddAttribute(73, "data-fs-step-validate", step.Validate.ToString().ToLowerInvariant());
            builder.AddAttribute(74, "hidden", !isCurrent);
            builder.AddAttribute(75, "aria-hidden", (!isCurrent).ToString().ToLowerInvariant());
            // A step with an EditContext cascades it to its content, so form inputs inside the
            // panel bind to the same context that CanLeaveAsync validates.
            if (step.EditContext is not null)
            {
                builder.OpenComponent<CascadingValue<EditContext>>(77);
                builder.AddAttribute(78, "Value", step.EditContext);
                builder.AddAttribute(79, "ChildContent", (RenderFragment)(content => content.AddContent(80, step.Content)));
                builder.CloseComponent();
            }
            else
            {
                builder.AddContent(81, step.Content);
            }

            builder.CloseElement();
        }

        builder.CloseElement();

        builder.OpenElement(83, "div");
        builder.AddAttribute(84, "class", "fs-wizard__footer");

        builder.OpenElement(86, "button");
        builder.AddAttribute(87, "type", "button");
        builder.AddAttribute(88, "class", PreviousButtonCss);
        builder.AddAttribute(89, "data-fs-wizard-prev");
        // On the first step the previous button is disabled, hidden from assistive technology and
        // removed from the tab order. A null tabindex leaves the attribute off.
        builder.AddAttribute(90, "disabled", CurrentIndex == 0);
        builder.AddAttribute(91, "aria-hidden", (CurrentIndex == 0).ToString().ToLowerInvariant());
        builder.AddAttribute(92, "tabindex", CurrentIndex == 0 ? (object)(-1) : null);
        builder.AddAttribute(93, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PreviousAsync));
        builder.OpenElement(95, "i");
        builder.AddAttribute(96, "class", IconeBotaoAnterior);
        builder.AddAttribute(97, "aria-hidden", "true");
        builder.CloseElement();
        builder.OpenElement(99, "span");
        builder.AddContent(101, DefaultText(TextoBotaoAnterior, "Anterior"));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(103, "div");
        builder.AddAttribute(104, "class", "fs-wizard__counter");
        builder.AddAttribute(105, "data-fs-wizard-counter");
        // The counter is one-based, so index 0 of 3 steps shows 1 / 3.
        builder.AddContent(107, CurrentIndex + 1);
        builder.AddContent(108, " / ");
        builder.AddContent(109, EnabledSteps.Count);
        builder.CloseElement();

        builder.OpenElement(111, "button");
        builder.AddAttribute(112, "type", "button");
        builder.AddAttribute(113, "class", NextButtonCss);
        builder.AddAttribute(114, "data-fs-wizard-next");
        builder.AddAttribute(115, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NextAsync));
        builder.OpenElement(117, "span");
        builder.AddContent(119, DefaultText(TextoBotaoProximo, "Próximo"));
        builder.CloseElement();
        builder.OpenElement(120, "i");
        builder.AddAttribute(121, "class", IconeBotaoProximo);
        builder.AddAttribute(122, "aria-hidden", "true");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(125, "button");
        builder.AddAttribute(126, "type", "button");
        builder.AddAttribute(127, "class", FinishButtonCss);
        builder.AddAttribute(128, "data-fs-wizard-finish");
        builder.AddAttribute(129, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, FinishAsync));
        builder.OpenElement(131, "i");
        builder.AddAttribute(132, "class", IconeBotaoConcluir);
        builder.AddAttribute(133, "aria-hidden", "true");
        builder.CloseElement();
        builder.OpenElement(135, "span");
        builder.AddContent(137, DefaultText(TextoBotaoConcluir, "Concluir"));
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    private async Task<bool> CanLeaveAsync()
    {
        // Validation is skipped when it is turned off for the whole wizard or for the current
        // step.
        if (!ValidarEtapaAtual || !CurrentStep.Validate)
        {
            return true;
        }

        // The step and index are captured before any await, so later checks can tell whether the
        // current step changed in the meantime.
        var step = CurrentStep;
        var index = CurrentIndex;
        // The model check and the client check both run before either result is used. Focus moves
        // to the invalid field here only when the model check fails.
        var modelValid = step.EditContext?.Validate() ?? true;
        var jsValid = await JS.InvokeAsync<bool>("MIVEMEX_Core.wizardValidateStep", RootId, index);

        if (!modelValid || !jsValid)
        {
            if (!modelValid)
            {
                await JS.InvokeVoidAsync("MIVEMEX_Core.wizardFocusInvalid", RootId, index);
            }

            return false;
        }

        // The step's async validator runs only after both synchronous checks pass.
        if (step.ValidateAsync is not null && !await step.ValidateAsync())
        {
            await JS.InvokeVoidAsync("MIVEMEX_Core.wizardFocusInvalid", RootId, index);
            return false;
        }

        // If the parameter changed during the awaits, leaving is refused rather than validating a
        // step that is no longer shown.
        if (CurrentIndex != index)
        {
            return false;
        }

        // ValidarEtapa receives the enabled-step index being left, and a failure moves focus just
        // as above.
        var additionalValid = ValidarEtapa is null || await ValidarEtapa(index);
        if (!additionalValid)
        {
            await JS.InvokeVoidAsync("MIVEMEX_Core.wizardFocusInvalid", RootId, index);
        }

        return CurrentIndex == index && additionalValid;
    }

    private async Task NavigateAsync(int index, bool validate)
    {
        // Out-of-range targets are ignored, including previous from the first step and next from
        // the last, as is any call made while another is running.
        if (_navigating || index < 0 || index >= EnabledSteps.Count)
        {
            return;
        }

        _navigating = true;
        try
        {
            var sourceIndex = CurrentIndex;
            // Validation applies only when asked for. The index is compared again because the step
            // may have changed while CanLeaveAsync awaited.
            if (validate && (!await CanLeaveAsync() || CurrentIndex != sourceIndex))
            {
                return;
            }

            // The local value is set before the callback is raised, so the next render shows the
            // new step even if the parent does not bind it.
            EtapaInicial = index;
            await EtapaInicialChanged.InvokeAsync(index);
        }
        finally
        {
            // The flag is reset in finally so a throwing validator or callback does not leave
            // navigation locked.
            _navigating = false;
        }
    }

    /// <summary>
    /// Clicking a later step validates the current one first, while clicking an earlier step or the
    /// current step moves without validation.
    /// </summary>
    private Task GoToAsync(int index)
        => PermitirCliqueEtapas ? NavigateAsync(index, index > CurrentIndex) : Task.CompletedTask;

    private Task PreviousAsync()
        => NavigateAsync(CurrentIndex - 1, false);

    private Task NextAsync()
        => NavigateAsync(CurrentIndex + 1, true);

    private async Task FinishAsync()
    {
        // Finishing is allowed only from the last enabled step, and it runs the same checks as
        // moving forward before OnFinish.
        if (_navigating || EnabledSteps.Count == 0 || CurrentIndex != EnabledSteps.Count - 1)
        {
            return;
        }

        _navigating = true;
        try
        {
            if (await CanLeaveAsync())
            {
                await OnFinish.InvokeAsync();
            }
        }
        finally
        {
            _navigating = false;
        }
    }

    private static string ResolveStepIcon(FSWizardStepDefinition step)
    {
        if (!string.IsNullOrWhiteSpace(step.Icon))
        {
            return step.Icon;
        }

        return "bi bi-circle";
    }

    private string ResolveStepTitle(FSWizardStepDefinition step, int index)
    {
        if (!string.IsNullOrWhiteSpace(step.Title))
        {
            return step.Title;
        }

        // An untitled step gets a numbered label from the UI text that is one-based, so enabled
        // index 2 is labelled with 3.
        return string.Format(CultureInfo.CurrentCulture, UI("Etapa {0}"), index + 1);
    }

    /// <summary>
    /// Steps before the current one are marked complete, and the current one is marked active.
    /// </summary>
    private string StepButtonCss(int index)
        => "fs-wizard__step"
           + (index == CurrentIndex ? " is-active" : string.Empty)
           + (index < CurrentIndex ? " is-complete" : string.Empty);

    private string PanelCss(FSWizardStepDefinition step, int index)
        => "fs-wizard__panel"
           + (index == CurrentIndex ? " is-active" : string.Empty)
           + (string.IsNullOrWhiteSpace(step.CssClass) ? string.Empty : " " + step.CssClass);
}
