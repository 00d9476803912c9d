// Stand-in for the Inno Setup installer. `Setup.exe ROOT` lays out an installed copy from the programs built beside it and
// writes the per-user uninstall key ObneRel_is1; run as ROOT/uninstall/unins000.exe it deletes that key and ROOT.
using System; using System.IO; using System.Reflection; using Microsoft.Win32;
internal static class Setup {
 const string Key=@"Software\Microsoft\Windows\CurrentVersion\Uninstall\ObneRel_is1";
 static int Main(string[] args){
  string self=Assembly.GetExecutingAssembly().Location, here=Path.GetDirectoryName(self);
  if(string.Equals(Path.GetFileName(self),"unins000.exe",StringComparison.OrdinalIgnoreCase)){
   Registry.CurrentUser.DeleteSubKeyTree(Key,false); Directory.Delete(Path.GetDirectoryName(here),true); return 0; }
  if(args.Length!=1) return 1;
  string root=Path.GetFullPath(args[0]), current=Path.Combine(root,"current"), uninstall=Path.Combine(root,"uninstall");
  Directory.CreateDirectory(current); Directory.CreateDirectory(uninstall);
  File.Copy(Path.Combine(here,"Update.exe"),Path.Combine(root,"Update.exe"),true);
  foreach(var program in new[]{"ObneRelLauncher.exe","ObneRelMaintenance.exe","ObneRel.exe"}) File.Copy(Path.Combine(here,program),Path.Combine(current,program),true);
  File.Copy(self,Path.Combine(uninstall,"unins000.exe"),true);
  File.WriteAllText(Path.Combine(root,"bread-dog-install.json"),"{\"schema_version\":1,\"product\":\"ObneRel\",\"installer\":\"inno\"}");
  // Writes only the per-user key; Inno Setup uses the machine hive for administrative installs.
  using(var key=Registry.CurrentUser.CreateSubKey(Key)) key.SetValue("InstallLocation",root);
  return 0; }
}
