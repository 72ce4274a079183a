/*
 * Maps the outcome of a grid operation to a localization key, a severity and the success and
 * remaining counts for the user message.
 */
namespace MIVEMEX.Core.Grid;

public sealed record FSGridFeedback(string Key,string Type,int Succeeded=0,int Remaining=0)
{
    public static FSGridFeedback Describe(FSGridOperationResult result,string kind,int succeeded,
        int total,bool refreshFailed=false,bool notificationFailed=false)
    {
        // Partial success takes precedence over cancellation and failure. For example, 3 succeeded
        // out of 5 gives a warning with Remaining 2.
        if(succeeded>0&&!result.Success)return new("grid.operation_partial","warning",succeeded,Math.Max(0,total-succeeded));
        if(result.Status==FSGridOperationStatus.Cancelled)return new("grid.operation_cancelled","info");
        if(!result.Success)return new("grid.operation_failed","danger");
        if(refreshFailed)return new("grid.refresh_failed","warning");
        if(notificationFailed)return new("grid.operation_notification_failed","warning");
        // Any kind other than "insert" or "delete" is reported as an update.
        return new(kind=="insert"?"grid.operation_inserted":kind=="delete"?"grid.operation_deleted":"grid.operation_updated","success");
    }
}
