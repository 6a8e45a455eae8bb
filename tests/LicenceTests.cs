/*
 * Drives the client's licence path against a server that refuses every login and a lease key whose
 * private half the tests lack, so every path ends in a denial. Each instance points the
 * process-wide Settings.SharedFolder at its own temporary folder in the constructor, and Dispose
 * restores and deletes it, so any saved session stays out of real data. Tests build LicenseClient
 * over an HttpClient aimed at RefusingLicenseServer or at a counting handler. They check that
 * failures surface as LicenseException with Denied or a status code, and that IsValid, the role
 * and the lease stay at their defaults.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LicenseServerStandIn;
using ValviNor;

// The client's start and its licence client, behind the licence check: the refusing licence server stand-in
// (stubs/LicenseServer) and a lease key whose private half nobody has, so no test ever holds a valid lease.
public sealed class LicenceTests : IDisposable
{
    /// <summary>
    /// A field initializer runs once per test, because xUnit creates a fresh instance for every
    /// test, so no two tests share saved files.
    /// </summary>
    readonly string folder = Directory.CreateTempSubdirectory("licence-").FullName;
    /// <summary>
    /// Read before the constructor overwrites the shared setting, so Dispose can put the previous
    /// value back.
    /// </summary>
    readonly string sharedFolder = Settings.SharedFolder;

    public LicenceTests() => Settings.SharedFolder = folder;

    public void Dispose()
    {
        Settings.SharedFolder = sharedFolder;
        // The recursive delete also removes anything the client wrote under the redirected folder
        // during the test.
        Directory.Delete(folder, true);
    }

    /// <summary>A device key for the tests (the Windows key store is not here).</summary>
    sealed class TestSigner : IDeviceSigner
    {
        /// <summary>
        /// A fresh P-256 key per signer: PublicKey exports its SubjectPublicKeyInfo and Sign
        /// returns a SHA-256 ECDSA signature over the challenge's UTF-8 bytes, both as Base64.
        /// </summary>
        readonly ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        public string PublicKey => Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
        public string Sign(string challenge) => Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(challenge), HashAlgorithmName.SHA256));
        public void RememberProvider() { }
        public void Dispose() => key.Dispose();
    }

    /// <summary>
    /// Answers every request with 200 and "{}" while counting, so a test proves a call never
    /// reached the network by asserting Sent is still zero.
    /// </summary>
    sealed class CountingHandler : HttpMessageHandler
    {
        public int Sent;
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation)
        {
            Sent++;
            return Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new StringContent("{}") });
        }
    }

    /// <summary>
    /// The PEM embedded in the client assembly, the key LicenseClient checks lease signatures
    /// against.
    /// </summary>
    static string LeaseKey()
    {
        using var reader = new StreamReader(typeof(LicenseClient).Assembly.GetManifestResourceStream("ValviNor.desktop-public.pem")!);
        return reader.ReadToEnd();
    }

    [Fact]
    public void Start_without_the_starter_gets_the_notice()
    {
        // Environment variables are process-wide, so the current value is kept and restored in the
        // finally block.
        string? owner = Environment.GetEnvironmentVariable("ZENRAVIA_NEXT_OWNER");
        try
        {
            Environment.SetEnvironmentVariable("ZENRAVIA_NEXT_OWNER", null);
            // The notice applies only outside developer builds; checking this first keeps the test
            // from passing for the wrong reason.
            Assert.False(BuildProfile.IsDeveloper);
            Assert.Equal("Запустите программу через zenravia-next.exe.", ValviNor.Program.StarterNotice(out var link));
            Assert.Null(link);
            // With the variable set to this process's own id, no notice is returned and the link
            // is a Process for that id, which the using block disposes.
            Environment.SetEnvironmentVariable("ZENRAVIA_NEXT_OWNER", Environment.ProcessId.ToString());
            Assert.Null(ValviNor.Program.StarterNotice(out link));
            using (link) Assert.Equal(Environment.ProcessId, link!.Id);
        }
        finally { Environment.SetEnvironmentVariable("ZENRAVIA_NEXT_OWNER", owner); }
    }

    [Fact]
    public async Task Refused_login_leaves_no_session()
    {
        using var server = new RefusingLicenseServer();
        using var client = new LicenseClient(new HttpClient { BaseAddress = server.Address }, "device-1", LeaseKey(), true, new TestSigner());
        var refused = await Assert.ThrowsAsync<LicenseException>(() => client.LoginAsync("Test_Player", "wrong"));
        Assert.True(refused.Denied);
        Assert.Equal(403, refused.StatusCode);
        Assert.Equal("Неверные данные входа или аккаунт заблокирован.", refused.Message);
        Assert.False(client.IsValid);
        Assert.False(client.HasSavedActivation);
        // account-v3.bin in the shared folder is where a session would be saved; its absence shows
        // a refused login stores nothing.
        Assert.False(File.Exists(Path.Combine(folder, "account-v3.bin")));
        // Without a saved session the silent check is a denial at once, and asks nothing of the server.
        Assert.True((await Assert.ThrowsAsync<LicenseException>(() => client.CheckAsync())).Denied);
        // Only the login reached the server; the denial from CheckAsync was decided locally.
        Assert.Equal(1, server.Requests);
    }

    [Fact]
    public async Task Requests_without_a_lease_throw_before_the_network()
    {
        var handler = new CountingHandler();
        using var client = new LicenseClient(new HttpClient(handler) { BaseAddress = new Uri("http://127.0.0.1:9/api/desktop/v3/") }, "device-1", LeaseKey());
        await Assert.ThrowsAsync<LicenseException>(() => client.StatisticsRequest("runs", new { }, default));
        await Assert.ThrowsAsync<LicenseException>(() => client.PhoneBookRequest(new { }, default));
        await Assert.ThrowsAsync<LicenseException>(() => client.HarvestRequest(new { }, default));
        var chat = await Assert.ThrowsAsync<LicenseException>(() => client.ChatRequest("rooms", null, default));
        // The chat route reports 401 instead of a server refusal, since the request was never
        // authorised.
        Assert.Equal(401, chat.StatusCode);
        await Assert.ThrowsAsync<LicenseException>(() => client.ChatScreen(Guid.NewGuid().ToString(), default));
        Assert.Equal(0, handler.Sent);
        // The failed calls leave StatisticsLicenseId at 0, so no licence id was picked up.
        Assert.Equal(0, client.StatisticsLicenseId);
    }

    [Fact]
    public void A_lease_not_signed_with_the_licence_key_is_denied()
    {
        using var client = new LicenseClient(new HttpClient(), "device-1", LeaseKey());
        // The nonce and device hash match what Verify is given below, so the signature is the only
        // thing wrong with this lease.
        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(new
        {
            nonce = "n1", device_hash = "device-1", issued_at = 1000, expires_at = (long?)null, lease_seconds = 300,
            modules_allowed = true, license_id = 7, account = new { name = "Test", role = "admin" },
            module_configuration = new[] { new { id = "mining", status = "active" } }
        });
        // A well-formed RS256 signature, but by a freshly generated key instead of the embedded
        // one.
        using var other = RSA.Create(2048);
        using var lease = JsonDocument.Parse(JsonSerializer.Serialize(new
        {
            algorithm = "RS256",
            payload = Convert.ToBase64String(payload),
            signature = Convert.ToBase64String(other.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
        }));
        Assert.True(Assert.Throws<LicenseException>(() => client.Verify(lease.RootElement, "n1", Stopwatch.GetTimestamp())).Denied);
        using var empty = JsonDocument.Parse("{}");
        // An empty object, without algorithm, payload or signature, also fails as a denial instead
        // of another exception type.
        Assert.True(Assert.Throws<LicenseException>(() => client.Verify(empty.RootElement, "n1", Stopwatch.GetTimestamp())).Denied);
        Assert.False(client.IsValid);
        Assert.False(client.HasMiningAccess);
        Assert.Null(client.LeasePayload);
        // After both failures the client keeps its defaults: no lease payload, no mining access
        // and the role "user".
        Assert.Equal("user", client.AccountRole);
    }
}
