/*
 * Reports the outcome of grid operations. BeginOperation resets the counters, and CurrentFeedback
 * shows a refresh warning when there is no operation result, or otherwise asks
 * FSGridFeedback.Describe. OperationNotice renders that feedback inline with a reload button, and
 * PublishOperationFeedback also sends it as a toast when HabilitarToastOperacoes is on.
 */
using MIVEMEX.Core.Grid;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;

namespace MIVEMEX.Core.Components;

public partial class FSGrid<TItem>
{
    [Parameter] public bool HabilitarToastOperacoes { get; set; }

    private void BeginOperation(int total)
    {
        _notificationFailed = false;
        _lastOperationResult = null;
        _successfulOperations = 0;
        _operationTotal = total;
    }

    private FSGridFeedback? CurrentFeedback
    {
        get => _lastOperationResult is null
            ? (_refreshFailed ? new FSGridFeedback("grid.refresh_failed", "warning", 0, 0) : null)
            : FSGridFeedback.Describe(_lastOperationResult, _operationKind, _successfulOperations,
                _operationTotal, _refreshFailed, _notificationFailed);
    }

    private string FeedbackText(FSGridFeedback feedback) =>
        string.Format(Culture, LocalizedText(feedback.Key, "Operação processada."),
            feedback.Succeeded, feedback.Remaining);

    private RenderFragment OperationNotice => builder =>
    {
        var feedback = CurrentFeedback;
        if (feedback is null) return;
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", $"alert alert-{feedback.Type} fs-grid-operation-message {BlocosExternosCssClass}");
        builder.AddAttribute(2, "role", "status");
        builder.AddAttribute(3, "aria-live", "polite");
        builder.AddAttribute(4, "aria-atomic", "true");
        builder.AddContent(5, FeedbackText(feedback));
        // The reload button appears only after a failed refresh and is disabled while an operation
        // is busy.
        if (_refreshFailed)
        {
            builder.OpenElement(6, "button");
            builder.AddAttribute(7, "type", "button");
            builder.AddAttribute(8, "class", "btn btn-sm btn-outline-secondary ms-2 fs-grid-refresh-warning");
            builder.AddAttribute(9, "disabled", _operationBusy);
            builder.AddAttribute(10, "onclick", EventCallback.Factory.Create(this, async () => await ReloadAsync()));
            builder.AddContent(11, LocalizedText("grid.refresh_retry", "Atualizar lista"));
            builder.CloseElement();
        }
        builder.CloseElement();
    };

    private void PublishOperationFeedback()
    {
        if (_lastOperationResult is null || !HabilitarToastOperacoes) return;
        var feedback = CurrentFeedback;
        if (feedback is null) return;
        // A missing toast service shows nothing. A throwing one sets _notificationFailed, which
        // Describe includes in later feedback instead of failing the operation.
        try
        {
            Services.GetService<MIVEMEX.Core.Notifications.IFSToastService>()
                ?.Show(FeedbackText(feedback), LocalizedText("grid.operations", "Operações da Grid"), feedback.Type);
        }
        catch
        {
            _notificationFailed = true;
        }
    }
}
