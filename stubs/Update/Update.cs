// Stand-in for Update.exe, Velopack's updater: `apply ... --package FILE ...` prints its arguments and exits 0 when FILE exists.
using System; using System.IO;
internal static class Update {
 static int Main(string[] args){
  Console.WriteLine(string.Join(" ",args));
  int package=Array.IndexOf(args,"--package");
  // Applies nothing, unlike Velopack's Update.exe; only checks the package file exists.
  return args.Length>0 && args[0]=="apply" && package>=0 && package+1<args.Length && File.Exists(args[package+1]) ? 0 : 1; }
}
