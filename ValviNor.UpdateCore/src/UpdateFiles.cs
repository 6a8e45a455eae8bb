/*
 * Copies staged update files into an installation, keeping a backup and journal so the change can
 * be undone. Apply replaces files one at a time, saving any existing file to the backup folder
 * first and rewriting journal.json after each replacement; on any exception it rolls back the
 * recorded changes and rethrows. Rollback can also run later from the journal alone.
 */
using System.Text.Json;
namespace ValviNor.UpdateCore;
public static class UpdateFiles
{
 /// <summary>
 /// Existed tells Rollback whether to restore a backed-up copy or delete a newly added file.
 /// </summary>
 public sealed record Change(string Name,bool Existed);
 public static void Apply(string stage,string installation,string backup,IReadOnlyList<string> files)
 {
  if(File.Exists(Path.Combine(installation,"amazing.exe"))||Directory.Exists(Path.Combine(installation,"amazing_cef")))throw new IOException("Клиент необходимо размещать отдельно от папки игры.");
  var changes=new List<Change>();
  try
  {
   // OrderBy is stable, so ValviNor.exe is replaced last and every other file keeps its order.
   foreach(var name in files.OrderBy(n=>n.Equals("ValviNor.exe",StringComparison.OrdinalIgnoreCase)?1:0))
   {
    var source=UpdateArchive.Within(stage,name);var destination=UpdateArchive.Within(installation,name);var saved=UpdateArchive.Within(backup,name);
    EnsureNoLinks(installation,destination);Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
    // With overwrite:false, a backup already holding this file aborts the update instead of being
    // replaced.
    bool existed=File.Exists(destination);if(existed){Directory.CreateDirectory(Path.GetDirectoryName(saved)!);File.Copy(destination,saved,overwrite:false);}
    AtomicCopy(source,destination);changes.Add(new(name,existed));
    // The journal is rewritten in full after each file, so it lists every change completed so far.
    Directory.CreateDirectory(backup);File.WriteAllText(Path.Combine(backup,"journal.json"),JsonSerializer.Serialize(changes.Select(x=>new{x.Name,x.Existed})));
   }
  }catch{Rollback(installation,backup,changes.ToArray());throw;}
 }
 public static void Rollback(string installation,string backup,IReadOnlyList<Change>? changes=null)
 {
  // Without an in-memory list the journal is read; undoing in reverse order unwinds the changes
  // one by one.
  changes??=JsonSerializer.Deserialize<Change[]>(File.ReadAllText(Path.Combine(backup,"journal.json")))??[];
  foreach(var c in changes.Reverse())
  {
   var destination=UpdateArchive.Within(installation,c.Name);
   if(c.Existed)AtomicCopy(UpdateArchive.Within(backup,c.Name),destination);else File.Delete(destination);
  }
 }
 static void EnsureNoLinks(string root,string target)
 {
  if((File.GetAttributes(root)&FileAttributes.ReparsePoint)!=0)throw new IOException("Папка программы является ссылкой.");
  // Walks from the target's folder up to the root, rejecting any existing ancestor that is a
  // reparse point.
  for(var parent=Path.GetDirectoryName(target);parent!=null&&!parent.Equals(Path.GetFullPath(root),StringComparison.OrdinalIgnoreCase);parent=Path.GetDirectoryName(parent))if(Directory.Exists(parent)&&(File.GetAttributes(parent)&FileAttributes.ReparsePoint)!=0)throw new IOException("Обновление не может записывать через ссылки на другие папки.");
  if(File.Exists(target)&&(File.GetAttributes(target)&FileAttributes.ReparsePoint)!=0)throw new IOException("Файл назначения является ссылкой.");
 }
 static void AtomicCopy(string source,string target)
 {
  // Copying to a unique sibling temp file first means the target is only replaced once a full copy
  // exists; finally removes the temp if the Move fails.
  var temp=target+".update-"+Guid.NewGuid().ToString("N");
  try{File.Copy(source,temp,false);File.Move(temp,target,true);}
  finally{if(File.Exists(temp))File.Delete(temp);}
 }
}
