/*
 * Drives the installed maintenance program with one switch per test and checks its exit codes and
 * side effects. The observed codes are 0 when accepted, 3 for a folder that isn't a valid target
 * or a request that fails checks, 4 for a downgrade and 5 for a path under /proc. Each test starts
 * from a fresh install, and Junk makes a non-empty folder that is not an install.
 */
using System; using System.Collections.Generic; using System.IO; using System.Text; using System.Web.Script.Serialization; using Microsoft.Win32; using Xunit;
public class MaintenanceTests {
 readonly Installed installed=new Installed().Setup();
 int Maintenance(params string[] args){ return installed.Run(installed.Current("ObneRelMaintenance.exe"),args); }
 string Junk(){ var junk=Path.Combine(installed.Dir,"junk"); Directory.CreateDirectory(junk); File.WriteAllText(Path.Combine(junk,"file.txt"),"x"); return junk; }

 [Fact] public void CheckPathAcceptsNewFoldersOnly(){
  Assert.Equal(0,Maintenance("--check-path",Path.Combine(installed.Dir,"new")));
  // A non-empty folder that isn't an install is refused.
  Assert.Equal(3,Maintenance("--check-path",Junk()));
  Assert.Equal(5,Maintenance("--check-path","/proc/obnerel"));
 }
 [Fact] public void CheckInstallRefusesADowngrade(){
  // The install holds 1.0.0, so 0.9.0 counts as a downgrade while the same version passes.
  Assert.Equal(4,Maintenance("--check-install",installed.Root,"0.9.0"));
  Assert.Equal(0,Maintenance("--check-install",installed.Root,"1.0.0"));
 }
 [Fact] public void CheckUninstallAcceptsAnInstalledCopyOnly(){
  Assert.Equal(0,Maintenance("--check-uninstall",installed.Root));
  Assert.Equal(3,Maintenance("--check-uninstall",Junk()));
 }
 [Fact] public void RegisterWritesTheUninstallEntry(){
  Assert.Equal(0,Maintenance("--register",installed.Root));
  // Register copies the maintenance program into the root; the uninstall command quotes both
  // paths, and the quiet form adds --quiet.
  string copy=Path.Combine(installed.Root,"ObneRelMaintenance.exe"), command="\""+copy+"\" --uninstall \""+installed.Root+"\"";
  // Equal hashes show the copy matches the current program byte for byte.
  Assert.Equal(Installed.Sha(installed.Current("ObneRelMaintenance.exe")),Installed.Sha(copy));
  using(var key=Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\ObneRel_is1")){
   Assert.Equal(command,key.GetValue("UninstallString")); Assert.Equal(command+" --quiet",key.GetValue("QuietUninstallString"));
   Assert.Equal(installed.Current("ObneRel.exe"),key.GetValue("DisplayIcon")); Assert.Equal("1.0.0",key.GetValue("DisplayVersion")); }
 }
 [Fact] public void RefreshShortcutIconsNeedsAnInstall(){
  Assert.Equal(3,Maintenance("--refresh-shortcut-icons",Junk()));
  Assert.Equal(0,Maintenance("--refresh-shortcut-icons",installed.Root));
 }
 [Fact] public void UninstallRunsTheInnoUninstallerFromAHashedCopy(){
  Assert.Equal(0,Maintenance("--uninstall",installed.Root,"--quiet"));
  // The hashed copy is named by the SHA-256 of the built program, which equals the installed one
  // since Setup copied it.
  Assert.True(File.Exists(Path.Combine(installed.Updates,"maintenance",Installed.Sha(Path.Combine(Installed.Bin,"ObneRelMaintenance.exe"))+".exe")));
  // Removal finishes after maintenance exits, so the test polls for the root to disappear.
  Installed.Until(()=>!Directory.Exists(installed.Root));
 }
 [Fact] public void PrepareUpdateChecksTheHandOffAndFollowsTheControlFile(){
  string job=Path.Combine(installed.Updates,"handoff",Guid.NewGuid().ToString("N")), request=Path.Combine(job,"request.json");
  // The packages folder is named by the SHA-256 of the lowercased root path's UTF-8 bytes.
  string packages=Path.Combine(installed.Updates,"packages",Installed.Sha(Encoding.UTF8.GetBytes(installed.Root.ToLowerInvariant()))), archive=Path.Combine(packages,"ObneRel-1.0.1-stable-full.nupkg");
  Directory.CreateDirectory(job); Directory.CreateDirectory(packages); File.WriteAllText(archive,"package"); File.WriteAllText(Path.Combine(job,"control"),"cancel");
  var fields=new Dictionary<string,object>{{"root",installed.Root},{"packages",packages},{"filename",Path.GetFileName(archive)},{"sha256",Installed.Sha(archive)},{"size",7},{"parent_pid",System.Diagnostics.Process.GetCurrentProcess().Id}};
  var json=new JavaScriptSerializer();
  File.WriteAllText(Path.Combine(installed.Dir,"request.json"),json.Serialize(fields));
  // The same fields are refused when the request file sits outside a handoff job folder.
  Assert.Equal(3,Maintenance("--prepare-update",Path.Combine(installed.Dir,"request.json")));
  fields["size"]=8; File.WriteAllText(request,json.Serialize(fields));
  // A size of 8 doesn't match the 7-byte archive, so the request is refused.
  Assert.Equal(3,Maintenance("--prepare-update",request));
  fields["size"]=7; File.WriteAllText(request,json.Serialize(fields));
  Assert.Equal(0,Maintenance("--prepare-update",request));
  // On success the program writes ready.json with ok true into the job folder.
  Assert.Equal(true,json.Deserialize<Dictionary<string,object>>(File.ReadAllText(Path.Combine(job,"ready.json")))["ok"]);
 }
}
