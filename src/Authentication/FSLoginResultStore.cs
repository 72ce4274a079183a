using System.Security.Cryptography;
using System.Text;

namespace MIVEMEX.Core.Authentication;

/// <summary>
/// Hold-then-redirect store for one social login attempt. A flow is held until the provider result
/// arrives, then exchanged once for a short-lived delivery ticket.
/// </summary>
public sealed class FSLoginResultStore
{
    public sealed record StartResult(string Id, string Secret);
    /// <summary>
    /// Only the SHA-256 hash of the secret is held; the secret itself goes back to the caller once,
    /// from Start.
    /// </summary>
    private sealed record Flow(string Provider, string Key, byte[] Proof,
        string SuccessUrl, string ErrorUrl, DateTimeOffset Expires,
        string? CallbackUrl, FSLoginSocialResult? Result = null);
    public sealed record Outcome(FSLoginSocialResult Result, string? RedirectUrl);
    private sealed record Delivery(string Key, FSLoginSocialResult Result, DateTimeOffset Expires,
        string? RedirectUrl);
    private TimeProvider time;
    /// <summary>
    /// One lock guards both dictionaries, and every public method prunes inside it.
    /// </summary>
    private readonly object gate = new();
    private readonly Dictionary<string, Flow> flows = [];
    private readonly Dictionary<string, Delivery> deliveries = [];

    /// <summary>Create the store with injected time.</summary>
    public FSLoginResultStore(TimeProvider time) => this.time = time;
    /// <summary>256-bit random correlation/proof strings, hex encoded.</summary>
    private static string Random() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    /// <summary>Drop expired records.</summary>
    private void Prune()
    {
        var now = time.GetUtcNow();
        // Expiry is inclusive: a record whose Expires equals now is already gone.
        foreach (var id in flows.Where(p => p.Value.Expires <= now).Select(p => p.Key).ToArray())
            flows.Remove(id);
        foreach (var ticket in deliveries.Where(p => p.Value.Expires <= now).Select(p => p.Key).ToArray())
            deliveries.Remove(ticket);
    }
    /// <summary>
    /// Begin a flow and return its id and secret.
    /// A small bound prevents abandoned logins from filling memory.
    /// </summary>
    public StartResult? Start(string provider, string key, string successUrl, string errorUrl,
        string? callbackUrl = null)
    {
        // Empty, blank or over-128-character keys are refused before taking the lock.
        if (string.IsNullOrWhiteSpace(key) || key.Length > 128) return null;
        lock (gate)
        {
            Prune();
            // Flows and deliveries share one cap of 10000, counted after expired records are
            // pruned; Start returns null when it is reached.
            if (flows.Count + deliveries.Count >= 10000) return null;
            var id = Random(); var secret = Random();
            flows[id] = new(provider, key, SHA256.HashData(Encoding.UTF8.GetBytes(secret)),
                successUrl, errorUrl, time.GetUtcNow().AddMinutes(5), callbackUrl);
            return new(id, secret);
        }
    }
    /// <summary>Timing-safe comparison between supplied secret and stored proof hash.</summary>
    private bool Matches(Flow flow, string? secret) => secret is not null &&
        CryptographicOperations.FixedTimeEquals(flow.Proof,
        SHA256.HashData(Encoding.UTF8.GetBytes(secret)));
    /// <summary>
    /// Attach the provider's result. The provider and secret must match and the flow must not have
    /// been completed before.
    /// </summary>
    public string? Complete(string id, string provider, string? secret, FSLoginSocialResult result)
    {
        lock (gate)
        {
            Prune();
            // A set Result blocks a second completion. The provider name is compared
            // case-insensitively.
            if (!flows.TryGetValue(id, out var flow) || flow.Result is not null
                || !flow.Provider.Equals(provider, StringComparison.OrdinalIgnoreCase)
                || !Matches(flow, secret)) return null;
            flows[id] = flow with { Result = result };
            // With a callback URL, that URL is returned for both outcomes, and the success or
            // error URL is kept on the delivery instead.
            return flow.CallbackUrl ?? (result.Success ? flow.SuccessUrl : flow.ErrorUrl);
        }
    }
    /// <summary>
    /// Exchange a completed flow for an opaque delivery ticket that expires in one minute.
    /// </summary>
    public string? IssueDelivery(string id, string key, string? secret)
    {
        lock (gate)
        {
            Prune();
            if (!flows.TryGetValue(id, out var flow) || flow.Result is null
                || flow.Key != key || !Matches(flow, secret)) return null;
            // Removing the flow before the ticket is issued lets each completed flow be exchanged
            // only once.
            flows.Remove(id);
            var ticket = Random();
            deliveries[ticket] = new(key, flow.Result, time.GetUtcNow().AddMinutes(1),
                flow.CallbackUrl is null ? null : flow.Result.Success ? flow.SuccessUrl : flow.ErrorUrl);
            return ticket;
        }
    }
    /// <summary>Consume the delivery ticket once; returns null when it is unknown or does not match.</summary>
    public FSLoginSocialResult? TakeDelivery(string ticket, string key) =>
        TakeOutcome(ticket, key)?.Result;
    public Outcome? TakeOutcome(string ticket, string key)
    {
        lock (gate)
        {
            Prune();
            // A key mismatch returns null but leaves the ticket in place until it expires.
            if (!deliveries.TryGetValue(ticket, out var delivery) || delivery.Key != key) return null;
            deliveries.Remove(ticket);
            return new(delivery.Result, delivery.RedirectUrl);
        }
    }
}
