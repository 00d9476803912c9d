/*
 * Starts the input host with the built data folder and an empty user folder, then talks to it line
 * by line: it prints ready, answers each key command with one JSON snapshot line and each pick
 * with a line holding the commit. Typing "mianshi" must offer 面试, and picking candidate 0 must
 * commit it.
 */
using System.Collections.Generic; using System.Linq; using System.IO; using System.Web.Script.Serialization; using Xunit;
public class RimeHostTests {
 [Fact] public void TypingAWordOffersItAndPickCommitsIt(){
  var installed=new Installed(); var json=new JavaScriptSerializer(); var user=Path.Combine(installed.Dir,"user"); Directory.CreateDirectory(user);
  using(var rime=installed.Start(Path.Combine(Installed.Bin,"RimeHost.exe"),Path.Combine(Installed.Bin,"data"),user)){
   Assert.Equal("ready",rime.StandardOutput.ReadLine());
   Dictionary<string,object> snapshot=null;
   // Each key is sent as its character code, so m is sent as key 109.
   foreach(var key in "mianshi"){ rime.StandardInput.WriteLine("key "+(int)key); snapshot=json.Deserialize<Dictionary<string,object>>(rime.StandardOutput.ReadLine()); }
   Assert.Equal("mian shi",snapshot["preedit"]); Assert.Contains("面试",((System.Collections.ArrayList)snapshot["candidates"]).Cast<string>());
   rime.StandardInput.WriteLine("pick 0");
   Assert.Equal("面试",json.Deserialize<Dictionary<string,object>>(rime.StandardOutput.ReadLine())["commit"]);
   // The type command makes the host exit with code 2.
   rime.StandardInput.WriteLine("type mianshi"); rime.WaitForExit(); Assert.Equal(2,rime.ExitCode);
  }
 }
}
