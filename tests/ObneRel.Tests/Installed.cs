/*
 * Gives each test a fresh temporary folder, lays out an installed copy in it by running the built
 * Setup program, and starts the built programs as child processes whose LOCALAPPDATA and TMPDIR
 * point inside that folder. Tests then read their redirected output, hash files and poll for
 * results. Tests run one at a time, since installs write the same per-user uninstall key.
 */
using System; using System.Diagnostics; using System.IO; using System.Linq; using System.Security.Cryptography; using Xunit;
[assembly: CollectionBehavior(DisableTestParallelization = true)]
// A test folder with an installed copy laid out by the Setup stand-in, and the built programs run as processes with their own LOCALAPPDATA and temp folder.
sealed class Installed {
 public static readonly string Bin=AppDomain.CurrentDomain.BaseDirectory;
 /// <summary>
 /// The GUID in "N" form is 32 hex digits without dashes, so each instance gets its own folder.
 /// </summary>
 public readonly string Dir=Path.Combine(Path.GetTempPath(),"obnerel-test-"+Guid.NewGuid().ToString("N")), Root, Local, Updates;
 public Installed(){ Root=Path.Combine(Dir,"root"); Local=Path.Combine(Dir,"local"); Updates=Path.Combine(Local,"ObneRelClient","updates"); Directory.CreateDirectory(Updates); }
 public Installed Setup(){ Assert.Equal(0,Run(Path.Combine(Bin,"Setup.exe"),Root)); return this; }
 public string Current(string program){ return Path.Combine(Root,"current",program); }
 public Process Start(string exe,params string[] args){
  // Each argument is wrapped in double quotes so paths stay whole; standard input is redirected so
  // a caller can send lines or close it.
  var info=new ProcessStartInfo(exe,string.Join(" ",args.Select(a=>"\""+a+"\""))){UseShellExecute=false,RedirectStandardInput=true,RedirectStandardOutput=true};
  info.EnvironmentVariables["LOCALAPPDATA"]=Local; info.EnvironmentVariables["TMPDIR"]=Dir; return Process.Start(info); }
 public int Run(string exe,params string[] args){ string output; return Run(out output,exe,args); }
 public int Run(out string output,string exe,params string[] args){ using(var process=Start(exe,args)){ process.StandardInput.Close(); output=process.StandardOutput.ReadToEnd(); process.WaitForExit(); return process.ExitCode; } }
 public static string Sha(string path){ return Sha(File.ReadAllBytes(path)); }
 /// <summary>
 /// Gives 64 lowercase hex characters without dashes.
 /// </summary>
 public static string Sha(byte[] data){ using(var sha=SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-","").ToLowerInvariant(); }
 /// <summary>
 /// Checks every 100 ms and fails the test once 30 seconds pass.
 /// </summary>
 public static void Until(Func<bool> done){ var deadline=DateTime.UtcNow.AddSeconds(30); while(!done()){ Assert.True(DateTime.UtcNow<deadline,"timed out"); System.Threading.Thread.Sleep(100); } }
}
