using System; using System.Collections.Generic; using System.IO; using System.Linq; using System.Web.Script.Serialization; using Xunit;
public class LauncherTests {
 readonly Installed installed=new Installed().Setup();
 readonly JavaScriptSerializer json=new JavaScriptSerializer();
 string Health { get { return Path.Combine(installed.Updates,"health"); } }
 string PlanFile { get { return Path.Combine(installed.Updates,"install-plan.json"); } }
 Dictionary<string,object> Plan(){ return json.Deserialize<Dictionary<string,object>>(File.ReadAllText(PlanFile)); }
 /// <summary>
 /// The plan asks for an install with a new health token, target 1.0.0 and minimum 0.9.0; rollback
 /// is added only when given.
 /// </summary>
 Dictionary<string,object> WritePlan(Dictionary<string,object> rollback=null){
  var plan=new Dictionary<string,object>{{"root",installed.Root},{"requested",true},{"health_token",Guid.NewGuid().ToString("N")},{"target_version","1.0.0"},{"minimum_version","0.9.0"}};
  if(rollback!=null) plan["rollback"]=rollback;
  File.WriteAllText(PlanFile,json.Serialize(plan)); return plan; }
 string Supervised(Func<bool> healthy,params string[] args){
  using(var launcher=installed.Start(installed.Current("ObneRelLauncher.exe"),args)){
   launcher.WaitForExit(); Assert.Equal(0,launcher.ExitCode);
   Installed.Until(healthy); launcher.StandardInput.WriteLine(); launcher.StandardInput.Close();
   return launcher.StandardOutput.ReadToEnd(); }
 }

 [Fact] public void StartSupervisesTheAppFromACachedCopy(){
  Assert.Equal("open interview\n",Supervised(()=>Directory.Exists(Health) && Directory.GetFiles(Health,"*.ready").Any(),"open","interview"));
  // The launcher runs from one copied executable under TMPDIR/ObneRel/launcher, not from current.
  Assert.Single(Directory.GetFiles(Path.Combine(installed.Dir,"ObneRel","launcher"),"*.exe"));
 }
 [Fact] public void InstallPlanIsCompletedOnceTheAppIsHealthy(){
  var token=Convert.ToString(WritePlan()["health_token"]);
  // Waits until the launcher marks the plan no longer requested.
  Supervised(()=>!Convert.ToBoolean(Plan()["requested"]));
  Assert.Equal("1.0.0",File.ReadAllText(Path.Combine(Health,token+".ready")));
 }
 [Fact] public void RecoverRollsBackWhenTheAppNeverReportsHealthy(){
  File.Copy(Path.Combine(installed.Root,"Update.exe"),installed.Current("ObneRel.exe"),true);
  string downloads=Path.Combine(installed.Updates,"downloads"), recovery=Path.Combine(installed.Updates,"recovery");
  Directory.CreateDirectory(downloads); Directory.CreateDirectory(recovery);
  string package=Path.Combine(downloads,"ObneRel-0.9.0-stable-full.nupkg"), engine=Path.Combine(recovery,"Update.exe"), manifest=Path.Combine(recovery,"sq.version");
  File.WriteAllText(package,"package"); File.Copy(Path.Combine(installed.Root,"Update.exe"),engine); File.WriteAllText(manifest,"manifest");
  // Size 7 is the byte length of "package" as written by WriteAllText; each hash is taken from the
  // file just written.
  WritePlan(new Dictionary<string,object>{{"version","0.9.0"},{"path",package},{"size",7},{"sha256",Installed.Sha(package)},{"engine_path",engine},{"engine_sha256",Installed.Sha(engine)},{"manifest_path",manifest},{"manifest_sha256",Installed.Sha(manifest)}});
  var output=Supervised(()=>true);
  Assert.Contains("apply --package "+package+" --rootDir "+installed.Root,output);
  Assert.True(File.Exists(Path.Combine(installed.Updates,"rollback-notice.txt")));
  // The recovery manifest is copied into current as sq.version.
  Assert.Equal("manifest",File.ReadAllText(installed.Current("sq.version")));
  Assert.False(Convert.ToBoolean(Plan()["requested"]));
 }
 [Fact] public void VelopackHooksGoToTheApp(){
  string output;
  Assert.Equal(0,installed.Run(out output,installed.Current("ObneRelLauncher.exe"),"--veloapp-install","1.0.0"));
  Assert.Equal("--veloapp-install 1.0.0\n",output);
 }
}
