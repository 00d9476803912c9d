// Stand-in for ObneRel.exe, the 面包狗 desktop app that ObneRelLauncher supervises (current/ObneRel.exe).
// Prints its arguments; in a launcher session (BREAD_DOG_LAUNCH_TOKEN set) writes its health report and stays open
// until a line or the end of its standard input.
using System; using System.IO; using System.Reflection;
internal static class ObneRel {
 static int Main(string[] args){
  Console.WriteLine(string.Join(" ",args));
  var token=Environment.GetEnvironmentVariable("BREAD_DOG_LAUNCH_TOKEN"); if(string.IsNullOrEmpty(token)) return 0;
  var health=Path.Combine(Environment.GetEnvironmentVariable("LOCALAPPDATA") ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ObneRelClient","updates","health");
  Directory.CreateDirectory(health); File.WriteAllText(Path.Combine(health,token+".ready"),Assembly.GetExecutingAssembly().GetName().Version.ToString(3));
  Console.Out.Flush(); Console.ReadLine(); return 0; }
}
