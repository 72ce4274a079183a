/*
 * Exports the grid's current query to PDF, XLSX or CSV and hands the file to the browser.
 * ExportAsync collects rows through FSGridExportSource, adds detail rows when detail rows are
 * enabled, encodes the bytes, then calls a JavaScript download function with them as base64.
 * _exportBusy allows one export at a time, and _exportCancellation is shared with CancelExport and
 * disposal.
 */
using System.IO;
using MIVEMEX.Core.Grid;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;

namespace MIVEMEX.Core.Components;

public partial class FSGrid<TItem>
{
    [Parameter] public FSGridExportScope EscopoExportacao { get; set; }
    [Parameter] public IFSGridExportProvider<TItem>? ExportProvider { get; set; }

    private void CancelExport() => _exportCancellation?.Cancel();

    private async Task ExportAsync(string format)
    {
        // Re-entry guard: a second click while an export runs, or any call after disposal, is
        // ignored.
        if (_exportBusy || _disposed) return;
        _exportBusy = true;
        _exportError = false;
        _exportMenuOpen = false;
        // Each export gets a fresh cancellation source, and that is the one CancelExport cancels.
        _exportCancellation?.Dispose();
        _exportCancellation = new CancellationTokenSource();
        var token = _exportCancellation.Token;
        try
        {
            // An active grouping column takes priority. Otherwise AgruparPor is split on ';' or
            // ',', trimmed, and empty parts dropped, so "a; b,," gives ["a", "b"].
            var groups = (!string.IsNullOrWhiteSpace(_groupColumn)
                ? [_groupColumn!]
                : (AgruparPor ?? "").Split([';', ','], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
                .ToArray();
            var request = new FSGridExportRequest(CurrentQuery(), EscopoExportacao, groups);
            var columns = VisibleColumns.ToArray();
            var localizer = Services.GetService<MIVEMEX.Core.Localization.IFSLocalizer>();
            // The ExportProvider parameter is used first, then Provider if it also implements the
            // export interface.
            var rows = await FSGridExportSource.CollectAsync(
                Itens, _result.Items, Provider, ExportProvider ?? Provider as IFSGridExportProvider<TItem>,
                request, Colunas, KeySelector, LimiteRegistrosExportacao, TamanhoLoteExportacao, Culture, token);
            var normalized = format.ToUpperInvariant();
            byte[] bytes;
            // The grouped detail layout needs detail columns; CSV flattens it to detailData's rows
            // and columns.
            if (HabilitarDetailRow && DetailItems.Count > 0)
            {
                var detailData = await FSGridDetailExport.CollectAsync(rows, columns, DetailItems, KeySelector, DetailRowChavePai, DetailRows, DetailProvider, Culture, localizer, LimiteRegistrosExportacao, token);
                bytes = normalized switch
                {
                    "PDF" => FSGridPdfExporter.ExportGrouped(detailData),
                    "XLS" or "XLSX" => FSGridXlsxExporter.ExportGrouped(detailData),
                    _ => FSGridCsvExporter.Export(detailData.Rows, detailData.Columns, Culture, localizer),
                };
            }
            else
            {
                // The format is matched after upper-casing, and anything that is not PDF or
                // XLS/XLSX is encoded as CSV.
                bytes = normalized switch
                {
                    "PDF" => FSGridPdfExporter.Export(rows, columns, Culture, localizer),
                    "XLS" or "XLSX" => FSGridXlsxExporter.Export(rows, columns, Culture, localizer),
                    _ => FSGridCsvExporter.Export(rows, columns, Culture, localizer),
                };
            }
            // Cancellation is checked again after encoding, so a cancel during encoding still
            // prevents the download.
            token.ThrowIfCancellationRequested();
            if (_disposed) return;
            // Both "xls" and "xlsx" produce a .xlsx file. Any other format keeps its own
            // lower-cased name as the extension.
            var extension = normalized is "XLS" or "XLSX" ? "xlsx" : normalized.ToLowerInvariant();
            var contentType = normalized switch
            {
                "PDF" => "application/pdf",
                "XLS" or "XLSX" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
                _ => "text/csv;charset=utf-8",
            };
            // Any extension in NomeArquivoExportacao is replaced, so "relatorio.csv" exported as
            // PDF downloads as "relatorio.pdf".
            await JS.InvokeVoidAsync(
                "MIVEMEX_Core.download",
                Path.GetFileNameWithoutExtension(NomeArquivoExportacao) + "." + extension,
                contentType,
                Convert.ToBase64String(bytes));
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch { _exportError = true; }
        finally
        {
            // A cancelled export leaves _exportError false, while any other failure sets it. Busy
            // is cleared on every path.
            _exportBusy = false;
        }
    }
}
