using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace ValviNor;

internal sealed partial class LicenseClient
{
    /// <summary>
    /// The program's client: the licence server (ZENRAVIA_LICENSE_SERVER may name another one, as
    /// the refusing stand-in in stubs/), this PC's device hash, the embedded lease key and the saved
    /// session.
    /// </summary>
    internal LicenseClient() : this(new HttpClient
    {
        BaseAddress = new Uri(Environment.GetEnvironmentVariable("ZENRAVIA_LICENSE_SERVER") is { Length: > 0 } address ? address : Server),
        Timeout = TimeSpan.FromSeconds(20)
    }, ThisDevice(), ReadPublicKey(), true) => LoadToken();

    /// <summary>SHA-256 of the Windows installation id and the user, lowercase hex.</summary>
    private static string ThisDevice()
    {
        string machine = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string ?? Environment.MachineName;
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(machine + "\n" + Environment.UserName))).ToLowerInvariant();
    }

    /// <summary>
    /// The lease is an RS256 envelope {"algorithm","payload","signature"} (base64), like the update
    /// manifest's. The payload is read only after its signature verifies with the embedded key, and it
    /// must echo this completion's nonce and this PC's device hash. Any mismatch is a denial and leaves
    /// every field as it was. Validity is counted on the Stopwatch clock from <paramref name="started"/>,
    /// taken before the request, so the lease never outlasts what the server granted.
    /// </summary>
    internal void Verify(JsonElement lease, string nonce, long started)
    {
        string text;
        try
        {
            byte[] payload = Convert.FromBase64String(lease.GetProperty("payload").GetString()!);
            byte[] signature = Convert.FromBase64String(lease.GetProperty("signature").GetString()!);
            using RSA rsa = RSA.Create();
            rsa.ImportFromPem(publicKey);
            if (lease.GetProperty("algorithm").GetString() != "RS256"
                || !rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                throw new CryptographicException();
            text = Encoding.UTF8.GetString(payload);
        }
        catch (Exception error) when (error is CryptographicException or FormatException or KeyNotFoundException
                                          or InvalidOperationException or ArgumentException)
        {
            throw new LicenseException("Лицензия не прошла проверку подписи.", true);
        }
        try
        {
            using JsonDocument document = JsonDocument.Parse(text);
            JsonElement body = document.RootElement;
            if (body.GetProperty("nonce").GetString() != nonce || body.GetProperty("device_hash").GetString() != DeviceHash)
                throw new LicenseException("Лицензия выдана для другого запроса или ПК.", true);
            long issued = body.GetProperty("issued_at").GetInt64();
            long? expires = Seconds(body, "expires_at");
            long? modulesUntil = Seconds(body, "modules_expires_at");
            // Seconds after issue → a Stopwatch deadline; null means no end.
            long Deadline(long? until) => until is long end ? started + (end - issued) * Stopwatch.Frequency : long.MaxValue;
            long leaseEnd = started + body.GetProperty("lease_seconds").GetInt64() * Stopwatch.Frequency;
            Dictionary<string, long> modules = new(StringComparer.Ordinal);
            if (body.TryGetProperty("module_configuration", out JsonElement list))
                foreach (JsonElement module in list.EnumerateArray())
                    if (module.GetProperty("status").GetString() == "active")
                        modules[module.GetProperty("id").GetString()!] = Deadline(Seconds(module, "expires_at"));
            bool allowed = body.GetProperty("modules_allowed").GetBoolean();
            bool legacy = body.TryGetProperty("legacy_module_policy", out JsonElement policy) && policy.GetBoolean();
            JsonElement account = body.GetProperty("account");
            string name = account.GetProperty("name").GetString() ?? AccountName, role = account.GetProperty("role").GetString() ?? "user";
            string description = body.TryGetProperty("description", out JsonElement about) ? about.GetString() ?? "" : "";
            _ = body.GetProperty("license_id").GetInt64();
            LeasePayload = text;
            licenseIssued = issued;
            licenseExpires = expires;
            licenseCheckedAt = started;
            modulesAllowed = allowed;
            moduleDeadline = Deadline(modulesUntil);
            legacyModulePolicy = legacy;
            moduleDeadlines = modules;
            AccountName = name;
            AccountRole = role;
            LicenseDescription = description;
            deadline = Math.Min(leaseEnd, Deadline(expires));
        }
        catch (Exception error) when (error is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            throw new LicenseException("Некорректная лицензия.", true);
        }
    }

    private static long? Seconds(JsonElement row, string name) =>
        row.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.Number ? value.GetInt64() : null;
}
