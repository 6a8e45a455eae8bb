/*
 * Parses a signed update envelope into a manifest and compares versions. Verify checks the
 * envelope's algorithm and key id, verifies an RSA PKCS#1 v1.5 SHA-256 signature over the
 * base64-decoded payload, and only then parses the payload and range-checks its fields.
 * IsNewerThan decides whether the manifest's version is above the running one.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace ValviNor.UpdateCore;
public sealed record UpdateManifest(string Version,string Sha256,long Size,string DownloadPath,string Notes,bool Mandatory)
{
 public static UpdateManifest Verify(string envelopeJson,string publicKey)
 {
  if(envelopeJson.Length>65536)throw new InvalidDataException("Слишком большой ответ сервера обновлений.");
  using var envelope=JsonDocument.Parse(envelopeJson);
  var root=envelope.RootElement;
  if(root.GetProperty("algorithm").GetString()!="RS256"||root.GetProperty("key_id").GetString()!="zenravia-next-dev-1")throw new CryptographicException("Неизвестная подпись обновления.");
  var payload=Convert.FromBase64String(root.GetProperty("payload").GetString()!);var signature=Convert.FromBase64String(root.GetProperty("signature").GetString()!);
  using var rsa=RSA.Create();rsa.ImportFromPem(publicKey);
  if(!rsa.VerifyData(payload,signature,HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1))throw new CryptographicException("Подпись обновления не подтверждена.");
  using var body=JsonDocument.Parse(payload);
  var b=body.RootElement;
  var manifest=new UpdateManifest(b.GetProperty("version").GetString()!,b.GetProperty("sha256").GetString()!,b.GetProperty("size").GetInt64(),b.GetProperty("download_path").GetString()!,b.GetProperty("notes").GetString()??"",b.GetProperty("mandatory").GetBoolean());
  // Size must lie between 1 byte and 512 MiB (536870912 bytes); the version needs three numeric
  // parts.
  if(!Regex.IsMatch(manifest.Version,@"^\d{1,5}\.\d{1,5}\.\d{1,5}$")||!System.Version.TryParse(manifest.Version,out _)||!Regex.IsMatch(manifest.Sha256,"^[a-fA-F0-9]{64}$")||manifest.Size is <1 or >512L*1024*1024||!Regex.IsMatch(manifest.DownloadPath,@"^/api/desktop/v2/updates/\d+/download$"))throw new InvalidDataException("Некорректные сведения об обновлении.");
  return manifest;
 }
 /// <summary>
 /// Build and prerelease suffixes are cut first, so "1.2.3-beta+5" compares as 1.2.3; Version
 /// compares numerically, making 1.10.0 newer than 1.9.0.
 /// </summary>
 public bool IsNewerThan(string current)=>System.Version.Parse(Version)>System.Version.Parse(current.Split('-')[0].Split('+')[0]);
}
