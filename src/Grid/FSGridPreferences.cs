namespace MIVEMEX.Core.Grid
{
    /// <summary>
    /// Versioned state saved separately for each control instance, ASP.NET route and user.
    /// </summary>
    public sealed record FSGridPreferences(
        int PageSize,
        bool CardMode,
        IReadOnlyList<string> HiddenColumns,
        int Version = 2,
        string? Search = null,
        int PageIndex = 0,
        string? SortColumn = null,
        FSGridSortDirection SortDirection = FSGridSortDirection.None,
        IReadOnlyDictionary<string, FSGridFilter>? AdvancedFilters = null,
        bool FiltersVisible = true,
        IReadOnlyList<string>? ColumnOrder = null)
    {
        /// <summary>
        /// This sits outside the positional list, so it is set only through an initializer or a
        /// with-expression, yet it still counts in record equality.
        /// </summary>
        public string? PresetApresentacao { get; init; }
    }
}
