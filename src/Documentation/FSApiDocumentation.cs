/*
 * Serves documentation text from a JSON catalog embedded in the assembly, loaded once when the
 * class is first used. Lookups strip generic arguments from owner names and fall back from
 * owner-specific entries to shared ones.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MIVEMEX.Core.Documentation;

internal static class FSApiDocumentation
{
    private static readonly Catalog Data = Load();
    internal sealed record Usage(string Summary, string Example);

    private static Catalog Load()
    {
        using var stream = typeof(FSApiDocumentation).Assembly.GetManifestResourceStream("MIVEMEX.Core.Documentation.api-semantics.json")
            ?? throw new InvalidOperationException("API documentation resource is missing.");
        return JsonSerializer.Deserialize<Catalog>(stream) ?? throw new InvalidOperationException("API documentation resource is invalid.");
    }

    /// <summary>
    /// Drops everything from the first '&lt;', so "Grid&lt;Order&gt;" becomes "Grid", and
    /// non-generic names pass unchanged.
    /// </summary>
    private static string Name(string value) => value.Split('<')[0];

    /// <summary>
    /// Looks up "Owner.Property" first, then the property name alone, and yields an empty string
    /// when neither is present.
    /// </summary>
    public static string Description(string owner, string property) =>
        Data.Overrides.GetValueOrDefault(Name(owner) + "." + property)
        ?? Data.Properties.GetValueOrDefault(property)
        ?? string.Empty;

    public static Usage? Example(string owner) => Data.Contracts.GetValueOrDefault(Name(owner));

    private sealed class Catalog
    {
        public Dictionary<string, string> Properties { get; set; } = [];
        public Dictionary<string, string> Overrides { get; set; } = [];
        public Dictionary<string, Usage> Contracts { get; set; } = [];
    }
}
