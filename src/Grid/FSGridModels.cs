/*
 * Defines the small records and enums a data grid uses to describe options, groups, load progress,
 * detail rows, batch actions and export scope, plus two static helpers. Row operations run through
 * a pipeline in which an optional before hook can cancel through a shared context object. The
 * pipeline then executes the operation and always reduces the outcome to a succeeded, cancelled or
 * failed result. A page helper keeps a zero-based page index inside the range that the total item
 * count allows.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace MIVEMEX.Core.Grid
{
    public sealed record FSGridOption(string? Value, string Text, IReadOnlyDictionary<string, string> MultiTexts, bool Disabled = false);
    public sealed record FSGridGroup<TItem>(string Key, IReadOnlyList<TItem> Items);
    public sealed record FSGridLoadProgress(int Loaded, int? Total, bool Completed, bool Paused = false, bool Failed = false);
    public sealed record FSGridOperation<TItem>(string Kind, TItem Item = default!, string? Key = null);
    public enum FSGridSortDirection { None = 0, Ascending, Descending }
    public enum FSGridFilterKind { Text = 0, Date, DateTime, Tags }
    /// <summary>Filtered: the current query, all pages.</summary>
    public enum FSGridExportScope { Filtered = 0, CurrentPage, All }
    public enum FSGridFieldType
    {
        Text = 0, LongText, TextArea, Html, Integer, Decimal, Currency, Date, DateTime, Checkbox, Switch, BooleanText,
        Select, FilteredSelect, Radio, CheckList, MultiSelect, Tags, ButtonGroup, Color, Upload, Label, Matrix,
        SelectList, ApiSelectList, Combobox, CheckBoxList, ToggleButton, BooleanCheckBox, BooleanRadioButton
    }
    public sealed record FSGridDetailRow(string Key, IReadOnlyDictionary<string, object?> Values);
    public sealed record FSGridDetailQuery<TItem>(TItem Parent, string ParentKey, string? ParentColumn);
    public sealed record FSGridBatchAction(string Key, string Title, string CssClass = "btn btn-outline-secondary btn-sm", bool RequiresSelection = true);
    public sealed record FSGridBatchOperation<TItem>(string Action, IReadOnlyList<TItem> Items);
    public enum FSGridOperationStatus { Succeeded, Cancelled, Failed }
    public sealed record FSGridOperationResult(FSGridOperationStatus Status, string? Code = null)
    {
        /// <summary>
        /// Only Succeeded counts as success, so a cancelled operation reports false just like a
        /// failed one.
        /// </summary>
        public bool Success => Status == FSGridOperationStatus.Succeeded;
        public static FSGridOperationResult Ok() => new(FSGridOperationStatus.Succeeded);
        public static FSGridOperationResult Cancel() => new(FSGridOperationStatus.Cancelled);
        public static FSGridOperationResult Failure(string? code = null) => new(FSGridOperationStatus.Failed, code);
    }
    /// <summary>
    /// The settable Cancel flag is how the before hook signals back to RunAsync, which reads the
    /// same instance after the hook returns.
    /// </summary>
    public sealed class FSGridOperationContext<TItem>(FSGridOperation<TItem> operation)
    {
        public FSGridOperation<TItem> Operation { get; } = operation;
        public bool Cancel { get; set; }
    }
    public sealed record FSGridOperationCompleted<TItem>(FSGridOperation<TItem> Operation, FSGridOperationResult Result);

    public static class FSGridOperationPipeline
    {
        public static async Task<FSGridOperationResult> RunAsync<TItem>(FSGridOperation<TItem> operation,
            Func<FSGridOperationContext<TItem>, Task>? before, Func<FSGridOperation<TItem>, Task<FSGridOperationResult>> execute)
        {
            // Exceptions never escape: an OperationCanceledException (TaskCanceledException
            // included) becomes Cancel, and any other exception becomes
            // Failure("operation_failed"), so callers see only the code.
            try
            {
                var context = new FSGridOperationContext<TItem>(operation);
                // A null hook is skipped, so execution then proceeds unconditionally.
                if (before is not null) await before(context);
                if (context.Cancel) return FSGridOperationResult.Cancel();
                var result = await execute(operation);
                // A null result, or a Status cast from an undefined integer, is replaced by
                // Failure("invalid_result").
                return result is not null && Enum.IsDefined(result.Status) ? result : FSGridOperationResult.Failure("invalid_result");
            }
            catch (OperationCanceledException) { return FSGridOperationResult.Cancel(); }
            catch (Exception) { return FSGridOperationResult.Failure("operation_failed"); }
        }
    }

    public static class FSGridPage
    {
        /// <summary>
        /// With totalCount 25 and pageSize 10, the last index is (25-1)/10 = 2, so 5 clamps to 2. A
        /// zero or negative count gives 0, and a pageSize below 1 acts as 1, so there is no
        /// division by zero.
        /// </summary>
        public static int ClampIndex(int index, int pageSize, int totalCount)
            => Math.Clamp(index, 0, Math.Max(0, (Math.Max(0, totalCount) - 1) / Math.Max(1, pageSize)));
    }
}
