/*
 * Checks a downloaded update archive against a signed manifest and unpacks it into a staging
 * folder. Validate compares size and SHA-256 with the manifest, rejects oversized, duplicate,
 * linked or badly named entries and checks version.json, returning the file names that
 * UpdateFiles.Apply later copies. Extract reruns Validate before writing anything, and both send
 * every path through SafeName and Within.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
namespace ValviNor.UpdateCore;
public static class UpdateArchive
{
 /// <summary>
 /// Size is compared before the whole file is hashed, and the hex comparison ignores case.
 /// 2147483648 bytes is a 2 GiB cap on the declared uncompressed total. Duplicates are found after
 /// SafeName, so "Bin\App.dll" and "bin/app.dll" collide. Mode 0xA000 under mask 0xF000 in the high
 /// 16 attribute bits marks a Unix symbolic link. Directory entries are checked but left out of the
 /// returned list.
 /// </summary>
 public static IReadOnlyList<string> Validate(string archive,UpdateManifest manifest){var info=new FileInfo(archive);if(info.Length!=manifest.Size)throw new InvalidDataException("Размер загруженного архива не совпадает.");using(var stream=File.OpenRead(archive))if(!Convert.ToHexString(SHA256.HashData(stream)).Equals(manifest.Sha256,StringComparison.OrdinalIgnoreCase))throw new CryptographicException("Контрольная сумма обновления не совпадает.");using var zip=ZipFile.OpenRead(archive);if(zip.Entries.Count>5000||zip.Entries.Sum(e=>e.Length)>2147483648L)throw new InvalidDataException("Недопустимый размер содержимого архива.");var names=new HashSet<string>(StringComparer.OrdinalIgnoreCase);var files=new List<string>();foreach(var entry in zip.Entries){var name=SafeName(entry.FullName);if(!names.Add(name))throw new InvalidDataException("В архиве повторяются пути.");if((entry.ExternalAttributes>>16&0xF000)==0xA000)throw new InvalidDataException("Ссылки в обновлении запрещены.");if(!entry.FullName.EndsWith('/')&&!entry.FullName.EndsWith('\\'))files.Add(name);}
 if(!files.Contains("Zenravia.Next.Client.exe",StringComparer.Ordinal)||!files.Contains("version.json",StringComparer.Ordinal))throw new InvalidDataException("В архиве нет клиентской программы или версии.");
 // The exact-case check above guarantees this entry exists.
 var meta=zip.GetEntry("version.json")!;
 if(meta.Length>65536)throw new InvalidDataException("Некорректный файл версии.");
 // GetProperty throws when version or channel is absent; dependencies_external counts only as the
 // JSON literal true, not the string "true".
 bool runtimeExternal=false;using(var stream=meta.Open()){using var reader=new StreamReader(stream);using var document=JsonDocument.Parse(reader.ReadToEnd());if(document.RootElement.GetProperty("version").GetString()!=manifest.Version||document.RootElement.GetProperty("channel").GetString()!="next-dev")throw new InvalidDataException("Архив содержит другую версию или Dev-сборку.");runtimeExternal=document.RootElement.TryGetProperty("dependencies_external",out var flag)&&flag.ValueKind==JsonValueKind.True;}
 if(!runtimeExternal&&!files.Contains("Runtime/python/python.exe",StringComparer.OrdinalIgnoreCase))throw new InvalidDataException("В обновлении отсутствует среда CEF.");
 return files;
 }
 public static void Extract(string archive,string target,UpdateManifest manifest)
 {
  Validate(archive,manifest);Directory.CreateDirectory(target);
  using var zip=ZipFile.OpenRead(archive);
  foreach(var entry in zip.Entries)
  {
   var relative=SafeName(entry.FullName);var full=Within(target,relative);
   if(entry.FullName.EndsWith('/')||entry.FullName.EndsWith('\\')){Directory.CreateDirectory(full);continue;}
   Directory.CreateDirectory(Path.GetDirectoryName(full)!);
   // CreateNew throws if the file already exists, so the target folder must not already hold any
   // file from the archive.
   using var source=entry.Open();using var output=new FileStream(full,FileMode.CreateNew,FileAccess.Write,FileShare.None);
   // Counting bytes against the declared Length stops an entry that inflates beyond it; the check
   // after the loop catches one that comes up short.
   var buffer=new byte[128*1024];long written=0;int read;while((read=source.Read(buffer))>0){written+=read;if(written>entry.Length)throw new InvalidDataException("Неверный размер распакованного файла.");output.Write(buffer,0,read);}
   if(written!=entry.Length)throw new InvalidDataException("Файл обновления загружен не полностью.");
  }
 }
 /// <summary>
 /// The root gets exactly one trailing separator so that a root of C:\stage cannot accept
 /// C:\stage2\x through the prefix match.
 /// </summary>
 public static string Within(string root,string relative)
 {var fullRoot=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;var full=Path.GetFullPath(Path.Combine(fullRoot,SafeName(relative)));if(!full.StartsWith(fullRoot,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Путь выходит за папку обновления.");return full;}
 static string SafeName(string value)
 {
  // Backslashes become slashes and a trailing slash is dropped, so directory and file entries
  // compare in one form.
  var name=value.Replace('\\','/').TrimEnd('/');
  if(name.Length==0||name.StartsWith('/')||name.Contains(':')||name.Contains('\0'))throw new InvalidDataException("Недопустимый путь в архиве.");
  // Rejects empty segments from doubled slashes, dot segments, names Windows would trim or refuse,
  // and device names such as CON or nul.txt.
  foreach(var part in name.Split('/')) if(part.Length==0||part is "."or".."||part.EndsWith('.')||part.EndsWith(' ')||part.IndexOfAny(['<','>','"','|','?','*'])>=0||System.Text.RegularExpressions.Regex.IsMatch(part,@"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(?:\.|$)",System.Text.RegularExpressions.RegexOptions.IgnoreCase))throw new InvalidDataException("Недопустимое имя файла в архиве.");
  return name;
 }
}
