using System.Security.Cryptography;
using System.Text;

namespace ValviNor;

/// <summary>The device key that signs the licence server's login challenges.</summary>
internal interface IDeviceSigner : IDisposable
{
    /// <summary>SubjectPublicKeyInfo, base64.</summary>
    string PublicKey { get; }
    /// <summary>ECDSA P-256 over the challenge's UTF-8 bytes, base64.</summary>
    string Sign(string challenge);
    /// <summary>Keeps the key store that holds the key for the next starts; called once a session is stored.</summary>
    void RememberProvider();
}

/// <summary>
/// A non-exportable key in the Windows key store (CNG), kept under one name per user. The TPM
/// (Microsoft Platform Crypto Provider) is tried first; where it is missing or refuses, the software
/// key store is the fallback. The store that worked is remembered, so later starts try it first.
/// </summary>
internal sealed class HardwareKey : IDeviceSigner
{
    private const string KeyName = "Zenravia.Next.Device.v3";
    private static readonly CngProvider Platform = new("Microsoft Platform Crypto Provider");
    private static string ProviderFile => Path.Combine(Settings.SharedFolder, "device-key-provider.txt");
    private readonly CngKey key;
    private readonly ECDsaCng signer;

    internal HardwareKey()
    {
        string? remembered = null;
        try { remembered = File.ReadAllText(ProviderFile).Trim(); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        // The remembered store first; if it no longer opens, the usual order again.
        CngProvider[] providers = [.. remembered is { Length: > 0 } ? [new CngProvider(remembered)] : Array.Empty<CngProvider>(),
            Platform, CngProvider.MicrosoftSoftwareKeyStorageProvider];
        CryptographicException? failure = null;
        foreach (CngProvider provider in providers)
            try { key = Open(provider); signer = new ECDsaCng(key); return; }
            catch (CryptographicException error) { failure = error; }
        throw new LicenseException("Не удалось создать ключ устройства в хранилище Windows: " + failure?.Message, false);
    }

    private static CngKey Open(CngProvider provider) => CngKey.Exists(KeyName, provider)
        ? CngKey.Open(KeyName, provider)
        : CngKey.Create(CngAlgorithm.ECDsaP256, KeyName, new CngKeyCreationParameters
        {
            Provider = provider,
            ExportPolicy = CngExportPolicies.None,
            KeyUsage = CngKeyUsages.Signing
        });

    public string PublicKey => Convert.ToBase64String(signer.ExportSubjectPublicKeyInfo());

    public string Sign(string challenge) => Convert.ToBase64String(signer.SignData(Encoding.UTF8.GetBytes(challenge), HashAlgorithmName.SHA256));

    public void RememberProvider()
    {
        try
        {
            Directory.CreateDirectory(Settings.SharedFolder);
            File.WriteAllText(ProviderFile, key.Provider!.Provider);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }

    public void Dispose()
    {
        signer.Dispose();
        key.Dispose();
    }
}
