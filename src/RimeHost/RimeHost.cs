/*
 * Hosts the Rime input engine from rime.dll as a line-oriented console process, with the shared
 * and user data directories passed as the two arguments. Main sets up and initializes the engine,
 * waits for any maintenance, opens one session on the "obnerel_pinyin" schema, prints "ready", and
 * then handles "reset", "key N" and "pick N" commands from standard input. Each command is
 * answered with one JSON line built by Snapshot from the pending commit and the current
 * composition and menu. Native strings made by Utf8 stay allocated until Main's finally block,
 * which frees them after the session is destroyed and the engine finalized.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

internal static class RimeHost {
  /// <summary>
  /// Fields are marshalled by position, so their order must not change; Size is filled by DataSize
  /// before the struct is passed to the native calls.
  /// </summary>
  private struct Traits {
    public int Size;
    public IntPtr SharedDir, UserDir, Name, Code, Version, App, Modules;
    public int LogLevel;
    public IntPtr LogDir, PrebuiltDir, StagingDir;
  }
  private struct Commit {
    public int Size; public IntPtr Text;
  }
  private struct Composition {
    public int Length, Cursor, SelectionStart, SelectionEnd;
    public IntPtr Preedit;
  }
  private struct Menu {
    public int PageSize, Page, LastPage, Highlighted, Count;
    public IntPtr Candidates, SelectKeys;
  }
  private struct Candidate {
    public IntPtr Text, Comment, Reserved;
  }
  private struct Context {
    public int Size;
    public Composition Composition;
    public Menu Menu;
    public IntPtr CommitPreview, SelectLabels;
  }

  private const string Dll = "rime.dll";
  private const CallingConvention C = CallingConvention.Cdecl;
  [DllImport(Dll, CallingConvention = C)] private static extern void RimeSetup(ref Traits traits);
  [DllImport(Dll, CallingConvention = C)] private static extern void RimeInitialize(ref Traits traits);
  [DllImport(Dll, CallingConvention = C)] private static extern int RimeStartMaintenance(int fullCheck);
  [DllImport(Dll, CallingConvention = C)] private static extern void RimeJoinMaintenanceThread();
  [DllImport(Dll, CallingConvention = C)] private static extern void RimeFinalize();
  [DllImport(Dll, CallingConvention = C)] private static extern UIntPtr RimeCreateSession();
  [DllImport(Dll, CallingConvention = C)] private static extern int RimeDestroySession(UIntPtr session);
  [DllImport(Dll, CallingConvention = C)] private static extern int RimeSelectSchema(UIntPtr session, string schema);
  [DllImport(Dll, CallingConvention = C)] private static extern int RimeProcessKey(UIntPtr session, int key, int modifiers);
  [DllImport(Dll, CallingConvention = C)] private static extern int RimeSelectCandidateOnCurrentPage(UIntPtr session, UIntPtr index);
  [DllImport(Dll, CallingConvention = C)] private static extern void RimeClearComposition(UIntPtr session);
  [DllImport(Dll, CallingConvention = C)] private static extern int RimeGetContext(UIntPtr session, ref Context context);
  [DllImport(Dll, CallingConvention = C)] private static extern int RimeFreeContext(ref Context context);
  [DllImport(Dll, CallingConvention = C)] private static extern int RimeGetCommit(UIntPtr session, ref Commit commit);
  [DllImport(Dll, CallingConvention = C)] private static extern int RimeFreeCommit(ref Commit commit);

  /// <summary>
  /// Subtracts the 4 bytes of the leading int Size field. For example, a 64-bit Commit is 16 bytes
  /// (int, padding, pointer), so its Size becomes 12.
  /// </summary>
  private static int DataSize<T>() { return Marshal.SizeOf(typeof(T)) - 4; }
  /// <summary>
  /// Adds a terminating zero, copies the bytes to unmanaged memory and records the pointer, so the
  /// caller owns the list and must free every entry.
  /// </summary>
  private static IntPtr Utf8(string value, List<IntPtr> allocations) {
    var bytes = Encoding.UTF8.GetBytes(value + "\0");
    var pointer = Marshal.AllocHGlobal(bytes.Length);
    Marshal.Copy(bytes, 0, pointer, bytes.Length); allocations.Add(pointer); return pointer; }
  private static string ReadUtf8(IntPtr value) {
    if (value == IntPtr.Zero) return "";
    var length = 0;
    while (length < 4096 && Marshal.ReadByte(value, length) != 0) length++;
    byte[] bytes = new byte[length]; Marshal.Copy(value, bytes, 0, length);
    return Encoding.UTF8.GetString(bytes); }
  private static object Snapshot(UIntPtr session, bool handled) {
    var commit = new Commit { Size = DataSize<Commit>() };
    string text = "";
    // The commit is read only when RimeGetCommit returns nonzero, and the finally block frees it
    // even if reading throws.
    if (RimeGetCommit(session, ref commit) != 0) {
      try { text = ReadUtf8(commit.Text); } finally { RimeFreeCommit(ref commit); } }
    var context = new Context { Size = DataSize<Context>() };
    List<string> candidates = new List<string>();
    string preedit = ""; int highlighted = 0, page = 0; bool lastPage = true;
    if (RimeGetContext(session, ref context) != 0) {
      try {
        preedit = ReadUtf8(context.Composition.Preedit);
        highlighted = context.Menu.Highlighted; page = context.Menu.Page; lastPage = context.Menu.LastPage != 0;
        int stride = Marshal.SizeOf(typeof(Candidate));
        // Reads at most nine candidates, the same range that pick accepts. Each candidate is three
        // pointers, so on 64-bit candidate i is read from Candidates + i * 24.
        for (int i = 0; i < Math.Min(context.Menu.Count, 9); i++) {
          var item = (Candidate)Marshal.PtrToStructure(IntPtr.Add(context.Menu.Candidates, i * stride), typeof(Candidate));
          candidates.Add(ReadUtf8(item.Text)); }
      } finally { RimeFreeContext(ref context); } }
    // JavaScriptSerializer uses these property names as JSON keys. Without a context, the defaults
    // are an empty preedit, page 0, highlighted 0 and lastPage true.
    return new { handled, commit = text, preedit, highlighted, page, lastPage, candidates };
  }
  private static int Main(string[] args) {
    // Exit code 2 means bad arguments or commands, 3 means the session or schema failed, and 0
    // means input ended normally.
    if (args.Length != 2 || !System.IO.Directory.Exists(args[0]) || !System.IO.Directory.Exists(args[1])) return 2;
    var allocations = new List<IntPtr>(); UIntPtr session = UIntPtr.Zero; bool initialized = false;
    try {
      // Passing false writes no byte order mark before "ready" or the JSON lines.
      var encoding = new UTF8Encoding(false); Console.OutputEncoding = encoding; Console.InputEncoding = encoding;
      var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
      var traits = new Traits { Size = DataSize<Traits>(), SharedDir = Utf8(args[0], allocations), UserDir = Utf8(args[1], allocations),
        App = Utf8("rime.obnerel", allocations), LogLevel = 3, LogDir = Utf8("", allocations) };
      // initialized is set only after RimeInitialize, so the finally block calls RimeFinalize only
      // for an engine that was started.
      RimeSetup(ref traits); RimeInitialize(ref traits); initialized = true;
      // When maintenance starts, the host waits for it to finish before creating the session.
      if (RimeStartMaintenance(0) != 0) RimeJoinMaintenanceThread();
      session = RimeCreateSession(); if (session == UIntPtr.Zero || RimeSelectSchema(session, "obnerel_pinyin") == 0) return 3;
      Console.WriteLine("ready");
      string line;
      while ((line = Console.ReadLine()) != null) {
        // An empty line, more than one argument or a non-integer argument ends the process with
        // code 2.
        string[] parts = line.Split(' '); int value = 0; if (parts.Length > 2 || (parts.Length == 2 && !int.TryParse(parts[1], out value))) return 2;
        bool handled;
        // reset always reports handled. key takes codes 32 to 65535 with no modifiers, and pick
        // takes indexes 0 to 8 on the current page.
        if (parts[0] == "reset" && parts.Length == 1) { RimeClearComposition(session); handled = true; }
        else if (parts[0] == "key" && parts.Length == 2 && value >= 32 && value <= 65535) handled = RimeProcessKey(session, value, 0) != 0;
        else if (parts[0] == "pick" && parts.Length == 2 && value >= 0 && value < 9) handled = RimeSelectCandidateOnCurrentPage(session, (UIntPtr)(uint)value) != 0;
        else return 2;
        // Exactly one JSON line is written per accepted command.
        Console.WriteLine(serializer.Serialize(Snapshot(session, handled)));
      } return 0;
    } catch { return 2; } finally {
      // The session is destroyed before the engine is finalized, and the strings are freed last
      // because the engine was given pointers to them.
      if (session != UIntPtr.Zero) RimeDestroySession(session);
      if (initialized) RimeFinalize(); foreach (var item in allocations) Marshal.FreeHGlobal(item); }
  }
}
