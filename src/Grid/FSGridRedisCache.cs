/*
 * Caches grid results in Redis per scope and entry, keyed by SHA-256 hashes of the identities and
 * a per-scope generation counter. Reads and writes build the data key from the current generation,
 * so InvalidateAsync only has to increment that counter to orphan every older entry, which then
 * lapses through its expiry. Access needs the host on a configured allow list and a connection
 * string; connections are shared per connection string. Any failure switches the scope into a
 * bypass window during which reads miss and writes are skipped, so the grid keeps working without
 * the cache.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using StackExchange.Redis;
using MIVEMEX.Core.Grid;

namespace MIVEMEX.Core.Grid;

internal static class FSGridRedisCache
{
    /// <summary>
    /// Shared by every generation and data key; changing it makes all existing entries unreachable.
    /// </summary>
    private const string KeyPrefix = "mivemex:grid:v1:";
    /// <summary>
    /// One lazily started connection per connection string; ExecutionAndPublication makes
    /// concurrent first callers share a single connect attempt.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Lazy<Task<ConnectionMultiplexer>>> Connections = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps a scope hash to the UTC moment until which that scope skips the cache.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DateTimeOffset> BypassUntil = new(StringComparer.Ordinal);

    internal static bool IsHostAllowed(IConfiguration configuration, string host)
    {
        var normalizedHost = NormalizeHost(host);
        if (normalizedHost.Length == 0)
            return false;

        var allowedHosts = GetSetting(configuration, "MIVEMEX:Redis:AllowedHosts", "MIVEMEX.RedisAllowedHosts");
        return allowedHosts is not null &&
            allowedHosts.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Any(candidate => string.Equals(NormalizeHost(candidate), normalizedHost, StringComparison.OrdinalIgnoreCase));
    }

    internal static async Task<(bool Found, FSGridResult<TItem> Result)> TryGetAsync<TItem>(
        IConfiguration configuration,
        string host,
        string scopeIdentity,
        string entryIdentity)
    {
        // A bypassed scope returns a miss without touching Redis.
        var scopeHash = Hash(scopeIdentity);
        if (IsBypassed(scopeHash)) return (false, FSGridResult<TItem>.Empty);

        try
        {
            var database = await GetDatabaseAsync(configuration, host);
            if (database is null) return (false, FSGridResult<TItem>.Empty);

            // Reading through the current generation means entries written before the latest
            // invalidation are never returned.
            var generation = await GetGenerationAsync(database, scopeHash);
            var payload = await database.StringGetAsync(BuildDataKey(scopeHash, generation, entryIdentity));
            if (payload.IsNullOrEmpty) return (false, FSGridResult<TItem>.Empty);

            // A payload that decodes to null counts as a miss; a corrupt payload throws and so
            // starts a bypass below.
            var result = Deserialize<FSGridResult<TItem>>(payload);
            return result is null
                ? (false, FSGridResult<TItem>.Empty)
                : (true, result);
        }
        catch
        {
            // Any error from connecting, reading or decoding is swallowed, and the scope skips the
            // cache for one cache duration.
            BeginBypass(configuration, scopeHash);
            return (false, FSGridResult<TItem>.Empty);
        }
    }

    internal static async Task TrySetAsync<TItem>(
        IConfiguration configuration,
        string host,
        string scopeIdentity,
        string entryIdentity,
        FSGridResult<TItem> result)
    {
        var scopeHash = Hash(scopeIdentity);
        if (IsBypassed(scopeHash)) return;

        try
        {
            var database = await GetDatabaseAsync(configuration, host);
            if (database is null) return;

            var generation = await GetGenerationAsync(database, scopeHash);
            // Entries live for the configured cache duration and overwrite any value already at
            // the same key.
            await database.StringSetAsync(BuildDataKey(scopeHash, generation, entryIdentity), Serialize(result), CacheDuration(configuration), when: When.Always);
        }
        catch
        {
            BeginBypass(configuration, scopeHash);
        }
    }

    /// <summary>
    /// Unlike reads and writes, invalidation runs even during a bypass. If Redis is unreachable or
    /// the host is not allowed, the scope is bypassed instead, so this process stops reading
    /// possibly stale entries for one cache duration.
    /// </summary>
    internal static async Task InvalidateAsync(IConfiguration configuration, string host, string scopeIdentity)
    {
        var scopeHash = Hash(scopeIdentity);
        try
        {
            var database = await GetDatabaseAsync(configuration, host);
            if (database is null)
            {
                BeginBypass(configuration, scopeHash);
                return;
            }

            var generationKey = BuildGenerationKey(scopeHash);
            // Incrementing moves reads and writes to a new key space; a missing counter starts at
            // 0, so the first invalidation yields 1.
            await database.StringIncrementAsync(generationKey);
            // The counter is kept seven days after the latest invalidation; once it expires, reads
            // treat the generation as 0 again.
            await database.KeyExpireAsync(generationKey, TimeSpan.FromDays(7));
            // A successful invalidation ends any bypass for this scope early.
            BypassUntil.TryRemove(scopeHash, out _);
        }
        catch
        {
            BeginBypass(configuration, scopeHash);
        }
    }

    private static async Task<IDatabase?> GetDatabaseAsync(IConfiguration configuration, string host)
    {
        // Returns null rather than throwing when the host is not allowed or no connection string
        // is configured; callers treat that as a miss.
        if (!IsHostAllowed(configuration, host)) return null;

        var connectionName = GetSetting(configuration, "MIVEMEX:Redis:ConnectionStringName", "MIVEMEX.RedisConnectionStringName");
        connectionName = string.IsNullOrWhiteSpace(connectionName) ? "MIVEMEXRedis" : connectionName;
        var connectionString = configuration.GetConnectionString(connectionName);
        if (string.IsNullOrWhiteSpace(connectionString)) return null;

        // The factory gets the connection string as its key and is wrapped in Lazy, so a GetOrAdd
        // race never connects twice.
        var connection = Connections.GetOrAdd(connectionString, value =>
            new Lazy<Task<ConnectionMultiplexer>>(() => ConnectAsync(value), LazyThreadSafetyMode.ExecutionAndPublication));
        try
        {
            return (await connection.Value).GetDatabase();
        }
        catch
        {
            // A failed connect is dropped from the shared map so the next call retries instead of
            // rethrowing the stored fault.
            Connections.TryRemove(connectionString, out _);
            throw;
        }
    }

    private static async Task<ConnectionMultiplexer> ConnectAsync(string connectionString)
    {
        var options = ConfigurationOptions.Parse(connectionString);
        // Lets the multiplexer keep retrying in the background instead of failing the initial
        // connect when Redis is down.
        options.AbortOnConnectFail = false;
        return await ConnectionMultiplexer.ConnectAsync(options);
    }

    /// <summary>
    /// The primary key wins; the compatibility key is read only when the primary one is absent.
    /// </summary>
    private static string? GetSetting(IConfiguration configuration, string primary, string compatibility) =>
        configuration[primary] ?? configuration[compatibility];

    private static string NormalizeHost(string? value)
    {
        var normalized = value?.Trim() ?? string.Empty;
        if (Uri.TryCreate(normalized, UriKind.Absolute, out var uri))
            normalized = uri.Host;
        return normalized.Trim().TrimEnd('.');
    }

    private static TimeSpan CacheDuration(IConfiguration configuration)
    {
        // Missing or non-numeric settings default to 60 seconds, then the value is clamped to
        // 5..3600, e.g. "2" gives 5 and "7200" gives 3600. The same span sets both entry expiry
        // and bypass length.
        if (!int.TryParse(GetSetting(configuration, "MIVEMEX:Redis:CacheSeconds", "MIVEMEX.RedisCacheSeconds"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var seconds))
            seconds = 60;
        seconds = Math.Clamp(seconds, 5, 3600);
        return TimeSpan.FromSeconds(seconds);
    }

    private static bool IsBypassed(string scopeHash)
    {
        // An expired bypass entry is removed on its first check.
        if (!BypassUntil.TryGetValue(scopeHash, out var until)) return false;
        if (until > DateTimeOffset.UtcNow) return true;
        BypassUntil.TryRemove(scopeHash, out _);
        return false;
    }

    private static void BeginBypass(IConfiguration configuration, string scopeHash) =>
        BypassUntil[scopeHash] = DateTimeOffset.UtcNow.Add(CacheDuration(configuration));

    private static async Task<long> GetGenerationAsync(IDatabase database, string scopeHash)
    {
        var value = await database.StringGetAsync(BuildGenerationKey(scopeHash));
        // A missing or unparsable counter reads as generation 0.
        return value.HasValue && long.TryParse(value.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var generation) ? generation : 0;
    }

    private static string BuildGenerationKey(string scopeHash) => $"{KeyPrefix}{scopeHash}:generation";
    /// <summary>
    /// The entry identity is hashed so arbitrary text yields a fixed-length key segment.
    /// </summary>
    private static string BuildDataKey(string scopeHash, long generation, string entryIdentity) =>
        $"{KeyPrefix}{scopeHash}:g{generation.ToString(CultureInfo.InvariantCulture)}:{Hash(entryIdentity)}";

    private static string Hash(string value) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value ?? string.Empty)));

    /// <summary>
    /// The gzip stream is disposed before ToArray so its final block is flushed, and leaveOpen
    /// keeps the memory stream readable afterwards.
    /// </summary>
    private static byte[] Serialize<T>(T value)
    {
        using var stream = new MemoryStream();
        using (var gzip = new GZipStream(stream, CompressionLevel.Fastest, leaveOpen: true))
        {
            JsonSerializer.Serialize(gzip, value);
        }
        return stream.ToArray();
    }

    /// <summary>
    /// Mirrors Serialize by gunzipping and then reading JSON, so TItem must round-trip through
    /// System.Text.Json.
    /// </summary>
    private static T? Deserialize<T>(byte[] payload)
    {
        using var stream = new MemoryStream(payload, writable: false);
        using var gzip = new GZipStream(stream, CompressionMode.Decompress);
        return JsonSerializer.Deserialize<T>(gzip);
    }
}
