/*
 * Holds the incremental-loading parameters and the values derived from them.
 * IncrementalConfiguration joins the loading settings with '|', and QueryConfiguration extends it
 * with the preference key, detail-row and filter-limit settings, so a change in any setting gives
 * a different string.
 */
using System.Linq.Expressions;
using MIVEMEX.Core.Grid;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;

namespace MIVEMEX.Core.Components;

public partial class FSGrid<TItem>
{
    [Parameter] public EventCallback<FSGridLoadProgress> OnProgressoCarregamento { get; set; }
    [Parameter] public EventCallback<FSGridLoadProgress> CarregamentoConcluido { get; set; }
    [Parameter] public int TamanhoLoteInicialCarregamentoIncremental { get; set; }
    [Parameter] public string? CampoCursorCarregamentoIncremental { get; set; }
    [Parameter] public string? OrdenacaoCarregamentoIncremental { get; set; }

    private string IncrementalConfiguration => $"{HabilitarVirtualizacao}|{HabilitarCarregamentoIncrementalCliente}|{HabilitarCarregamentoIncrementalServidor}|{InitialBatchSize}|{IncrementalBatchSize}|{CampoCursorCarregamentoIncremental}|{ParametroCursorCarregamentoIncremental}|{OrdenacaoCarregamentoIncremental}";
    private string QueryConfiguration =>
        $"{IncrementalConfiguration}|{ResolvedPreferenceKey}|{HabilitarDetailRow}|{DetailRowExpandido}|{LimiteOpcoesFiltro}";
    /// <summary>
    /// A non-positive initial size falls back to IncrementalBatchSize. Otherwise it is clamped to
    /// 1..5000, so 8000 becomes 5000.
    /// </summary>
    private int InitialBatchSize => TamanhoLoteInicialCarregamentoIncremental <= 0
        ? IncrementalBatchSize
        : Math.Clamp(TamanhoLoteInicialCarregamentoIncremental, 1, 5000);
    /// <summary>
    /// False before anything has loaded, even if the fresh batch reports no more data.
    /// </summary>
    private bool IncrementalComplete => _loadedAny && !_batch.HasMore;
    private FSGridLoadProgress LoadProgress => new(_result.Items.Count, _batch.Total,
        IncrementalComplete, _incrementalPaused, _incrementalError);

    private void ResetIncremental()
    {
        // In-flight loading is cancelled before the flags and batch are reset, so a late batch
        // cannot land on the new state.
        CancelIncremental();
        _incrementalPaused = false;
        _incrementalError = false;
        _completionNotified = false;
        _batch = new();
    }
}
