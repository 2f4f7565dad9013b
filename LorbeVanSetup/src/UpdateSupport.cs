/*
 * Applies a staged update to an installed tree, guarded by a SHA-256 manifest and a backup that
 * can be rolled back. Safe resolves each relative path under a root and rejects rooted paths,
 * colons, escapes from the root and reparse points along the way. Apply first checks that both
 * trees are distribution builds of the same product and verifies the stage. It then backs up every
 * file it will touch, together with a rollback-files.json list, before copying the stage in,
 * verifying it and calling register. Restore uses that list to put old files back and delete the
 * ones the update added.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
internal static class UpdateSupport
{
 private static string Safe(string root,string rel)
 {
  // The colon test also rejects names such as file.txt:stream.
  if(Path.IsPathRooted(rel) || rel.IndexOf(':')>=0) throw new IOException("Chemin invalide.");
  // GetFullPath collapses any '..' segments before the prefix test, so a relative path like ..\x
  // resolves outside root and is refused.
  string full=Path.GetFullPath(Path.Combine(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+
    Path.DirectorySeparatorChar,rel)), prefix=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+
    Path.DirectorySeparatorChar;
  if(!full.StartsWith(prefix,StringComparison.OrdinalIgnoreCase)) throw new IOException("Chemin invalide.");
  // The loop stops at length prefix minus one, so the root itself is checked too; a junction
  // anywhere from root down to the file is refused.
  for(string p=Path.GetDirectoryName(full); p!=null && p.Length>=prefix.Length-1; p=Path.GetDirectoryName(p))
   if(Directory.Exists(p) && (File.GetAttributes(p) & FileAttributes.ReparsePoint)!=0)
    throw new IOException("Lien de dossier interdit.");
  if(File.Exists(full) && (File.GetAttributes(full) & FileAttributes.ReparsePoint)!=0)
   throw new IOException("Lien de fichier interdit.");
  return full;
 }
 private static Dictionary<string,string> Manifest(string root)
 { var raw=new JavaScriptSerializer().Deserialize<Dictionary<string,string>>(File.ReadAllText(Safe(root,"manifest.json")));
   var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
   // All keys are validated before any file is opened; because the set ignores case, keys like
   // a.dll and A.dll count as duplicates.
   foreach(var entry in raw){ Safe(root,entry.Key); if(!seen.Add(entry.Key))throw new IOException("Chemin duplique."); }
   return raw; }
 public static void Verify(string root)
 {
  using(var sha=SHA256.Create())
  foreach(var entry in Manifest(root))
  using(var fs=File.OpenRead(Safe(root,entry.Key)))
  {
   // Lowercase hex without dashes, 64 characters, compared with the manifest value regardless of
   // case.
   string h=BitConverter.ToString(sha.ComputeHash(fs)).Replace("-","").ToLowerInvariant();
   if(!string.Equals(h,entry.Value,StringComparison.OrdinalIgnoreCase))
    throw new IOException("Integrite invalide : "+entry.Key);
  }
 }
 public static string Apply(string root,string stage,Action register)
 {
  if(!File.Exists(Safe(root,"distribution.json")))
   throw new IOException("Installation de developpement : mise a jour automatique refusee.");
  var current=Manifest(root);
  var incoming=Manifest(stage);
  var s=new JavaScriptSerializer();
  var o=s.Deserialize<Dictionary<string,object>>(File.ReadAllText(Safe(root,"distribution.json")));
  var n=s.Deserialize<Dictionary<string,object>>(File.ReadAllText(Safe(stage,"distribution.json")));
  if(Convert.ToString(o["product"])!="LorbeVan Messenger"
     || Convert.ToString(n["product"])!="LorbeVan Messenger")
   throw new IOException("Produit incompatible.");
  Verify(stage);
  var newFiles=new HashSet<string>(incoming.Keys,StringComparer.OrdinalIgnoreCase);
  newFiles.Add("manifest.json");
  // A stage file already in root but absent from the current manifest is treated as a user's file,
  // so the update is refused rather than overwriting it.
  foreach(string rel in newFiles)
   if(rel!="manifest.json" && !current.ContainsKey(rel) && File.Exists(Safe(root,rel)))
    throw new IOException("Fichier personnel conserve : "+rel);
  // Local timestamp plus eight hex characters of a GUID, so two updates in the same second get
  // different sibling folders.
  string backup=root+".backup-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")
    +"-"+Guid.NewGuid().ToString("N").Substring(0,8);
  Directory.CreateDirectory(backup);
  var existed=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
  var all=new HashSet<string>(current.Keys,StringComparer.OrdinalIgnoreCase);
  all.UnionWith(newFiles); all.Add("manifest.json");
  // Every path in either manifest is backed up if present; existed records which were there so
  // Restore knows what to delete.
  foreach(string rel in all)
  { string src=Safe(root,rel);
    if(File.Exists(src)){ string dst=Safe(backup,rel); Directory.CreateDirectory(Path.GetDirectoryName(dst));
      File.Copy(src,dst,false); existed.Add(rel); }
  }
  // Written before any root file changes, so a rollback list exists as soon as replacement starts.
  File.WriteAllText(Path.Combine(backup,"rollback-files.json"),s
    .Serialize(new {all=all,existed=existed}));
  try
  {
   foreach(string rel in newFiles)
   { string dst=Safe(root,rel); Directory.CreateDirectory(Path.GetDirectoryName(dst));
     File.Copy(Safe(stage,rel),dst,true); }
   // Checks root against the manifest.json just copied from the stage.
   Verify(root);
   register();
   File.WriteAllText(Path.Combine(backup,"update-complete.txt"),DateTime.UtcNow.ToString("o"));
   return backup;
  }
  catch(Exception ex)
  {
   // Re-running register after Restore makes registrations point at the restored files; ex stays
   // the inner exception on both paths.
   try { Restore(root,backup); register(); }
   catch(Exception restore) { throw new IOException("Echec de mise a jour. "+
     "Sauvegarde : "+backup+" ; restauration : "+restore.Message,ex); }
   throw new IOException("Mise a jour annulee, version precedente restauree. Sauvegarde : "+backup,ex);
  }
 }
 public static void Restore(string root,string backup)
 {
  var saved=new JavaScriptSerializer().Deserialize<Dictionary<string,string[]>>(File.ReadAllText(Path.Combine(backup,"rollback-files.json")));
  var existed=new HashSet<string>(saved["existed"],StringComparer.OrdinalIgnoreCase);
  // For each path, a file that existed is copied back and any other file is deleted.
  foreach(string rel in saved["all"])
  { string target=Safe(root,rel);
    if(existed.Contains(rel)){Directory.CreateDirectory(Path.GetDirectoryName(target));File.Copy(Safe(backup,rel),target,true);}
    else if(File.Exists(target))File.Delete(target); }
 }
}
