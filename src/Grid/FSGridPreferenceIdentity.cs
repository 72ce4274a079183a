/*
 * Derives a fixed-length storage key from a JSON array of key, instance, route and user. The array
 * is hashed with SHA-256 and written as lowercase hex after a versioned prefix.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace MIVEMEX.Core.Grid
{
    public static class FSGridPreferenceIdentity
    {
        public static string Resolve(string key, string? instance, string? route, string user)
            => "mivemex-grid:v3:" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
                JsonSerializer.Serialize(new[] { key, instance, route, user })))).ToLowerInvariant();
    }
}
