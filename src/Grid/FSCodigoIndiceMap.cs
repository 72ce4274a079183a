namespace MIVEMEX.Core.Grid;

/// <summary>
/// Text of an integer cell from the column's CodigoValor: "A;B;C" is read by position (0 = A),
/// "1=Ativo;2=Inativo" by code. An index with no entry is shown as it is.
/// </summary>
public static class FSCodigoIndiceMap
{
    public static string ObterValor(string codigoValor, int indice)
    {
        var entries = codigoValor.Split(';', StringSplitOptions.TrimEntries);
        foreach (var entry in entries)
        {
            var separator = entry.IndexOf('=');
            // A code entry wins wherever it sits; entries with "=" first or with a non-integer
            // code are ignored.
            if (separator > 0 && int.TryParse(entry[..separator], out var code) && code == indice) return entry[(separator + 1)..].Trim();
        }
        // Position lookup applies only when no entry has "=": "A;B;C" with 1 gives "B", and mixed
        // lists fall back to the number.
        return entries.All(entry => !entry.Contains('=')) && indice >= 0 && indice < entries.Length
            ? entries[indice]
            : indice.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
}
