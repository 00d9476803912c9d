/*
 * Maintenance helper for an installed ObneRel copy, driven by command-line switches and reporting
 * through numeric exit codes. Main checks the arguments and picks a mode: checking a folder before
 * install or uninstall, registering the uninstall entry, refreshing shortcut icons, uninstalling,
 * or applying a staged update package. InstallGuard does the work. SafeRoot gates almost every
 * mode. MayProceed coordinates with a running app through named events and a mutex whose names
 * come from a hash of the install root. Updates go through a handoff folder: a request file is
 * validated, ready.json is written, and the helper waits for "commit" in a control file and for
 * the requesting process to exit before running Update.exe.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Reflection;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class ObneRelMaintenance
{
    [STAThread] private static int Main(string[] args)
    {
        try
        {
            // The update handoff takes exactly one argument, the path of request.json, and returns
            // whatever PrepareUpdate returns.
            if (args.Length == 2 && args[0] == "--prepare-update") return InstallGuard.PrepareUpdate(args[1]);
            // The three check modes share the root checks. --check-path stops after the safety and
            // write checks, --check-uninstall skips the write probe, and --check-install also
            // refuses to install an older version over a newer one.
            if (args.Length >= 2 && (args[0] == "--check-path" || args[0] == "--check-install" || args[0] == "--check-uninstall"))
            {
                string candidateRoot = Path.GetFullPath(args[1]),
                    candidateReason = "";
                if (!InstallGuard.SafeRoot(candidateRoot)) return 3;
                // The write probe creates its folder under the nearest existing ancestor, so the
                // check works for a root that does not exist yet; 5 means that probe failed.
                if (args[0] != "--check-uninstall" && !InstallGuard.WritableRoot(candidateRoot)) return 5;
                if (args[0] == "--check-path") return 0;
                if (args[0] == "--check-install" && args.Length >= 3)
                {
                    string installedExe = Path.Combine(candidateRoot, "current", "ObneRel.exe");
                    Version installed,
                        offered;
                    // Returns 4 only when both versions parse and the installed one is newer, for
                    // example installed 2.1.0 against offered 2.0.5. Equal versions, a missing exe
                    // or an unparsable version fall through to MayProceed.
                    if (File.Exists(installedExe) && Version.TryParse(FileVersionInfo.GetVersionInfo(installedExe).ProductVersion,
                        out installed) && Version.TryParse(args[2], out offered) && installed > offered) return 4;
                }

                // The reason text is dropped here; callers see only 0, or 2 when the app is busy
                // or did not close.
                return InstallGuard.MayProceed(candidateRoot, out candidateReason) ? 0 : 2;
            }

            // SafeRoot runs on the raw argument; registration then receives the normalized full
            // path.
            if (args.Length == 2 && args[0] == "--register") { if (!InstallGuard.SafeRoot(args[1])) return 3; InstallGuard.RegisterUninstall(Path.GetFullPath(args[1])); return 0; }
            if (args.Length == 2 && args[0] == "--refresh-shortcut-icons")
            { string installRoot = Path.GetFullPath(args[1]);
                // Refreshing icons requires the install marker file in addition to a safe root.
                if (!InstallGuard.SafeRoot(installRoot) ||
                !File.Exists(Path.Combine(installRoot, "bread-dog-install.json"))) return 3;
                InstallGuard.RefreshShortcutIcons(installRoot); return 0; }
            // Any other switch, or too few arguments, ends with 1.
            if (args.Length < 2 || args[0] != "--uninstall") return 1;
            string root = Path.GetFullPath(args[1]);
            if (!InstallGuard.SafeRoot(root)) return 1;
            string innoUninstaller = Path.Combine(root, "uninstall", "unins000.exe");
            // Uninstall needs both the Inno uninstaller and the marker file in the root.
            if (!File.Exists(innoUninstaller) || !File.Exists(Path.Combine(root, "bread-dog-install.json"))) return 1;
            string reason;
            if (!InstallGuard.MayProceed(root, out reason))
            {
                // With --quiet the refusal is silent, but the exit code is still 2.
                if (!args.Contains("--quiet")) MessageBox.Show(reason, "面包狗");
                return 2;
            }
            var exe = Assembly.GetExecutingAssembly().Location;
            string maintenanceDir = Path.Combine(InstallGuard.LocalData, "ObneRelClient", "updates", "maintenance");
            Directory.CreateDirectory(maintenanceDir);
            // The relaunch copy is named by the SHA-256 of this executable, so repeated runs reuse
            // the same file. If a file with that name exists but its content hash differs, the run
            // stops with 1.
            string hash = InstallGuard.Hash(exe), uninstaller = Path.Combine(maintenanceDir, hash + ".exe");
            // When running from anywhere other than that copy, the copy is started with the same
            // root and --quiet flag and this process returns 0 without waiting. The copy's own run
            // then reaches the Inno branch below.
            if (!string.Equals(exe, uninstaller, StringComparison.OrdinalIgnoreCase))
            {
                if (!File.Exists(uninstaller)) File.Copy(exe, uninstaller, false);
                if (InstallGuard.Hash(uninstaller) != hash) return 1;
                InstallGuard.Run(uninstaller, "--uninstall " + InstallGuard.Quote(root) + (args.Contains("--quiet") ? " --quiet" : ""), maintenanceDir);
                return 0;
            }
            var innoArgs = "/NORESTART" + (args.Contains("--quiet") ? " /VERYSILENT /SUPPRESSMSGBOXES" : "");
            // A machine-wide install is one whose HKLM uninstall entry matches this root; it runs
            // the uninstaller elevated through the shell. A per-user or unmatched root runs it
            // hidden without the shell.
            var machine = InstallGuard.InstallationHive(root) == Registry.LocalMachine;
            var startInfo = new ProcessStartInfo(innoUninstaller, innoArgs) { UseShellExecute = machine, WorkingDirectory = maintenanceDir };
            if (machine) startInfo.Verb = "runas";
            else { startInfo.CreateNoWindow = true; startInfo.WindowStyle = ProcessWindowStyle.Hidden; }
            using (var process = Process.Start(startInfo))
            {
                process.WaitForExit();
                // The Inno uninstaller's exit code becomes this process's exit code.
                return process.ExitCode;
            }
        }
        catch (UnauthorizedAccessException) { return 5; }
        catch { return 1; }
    }
}

/// <summary>
/// Checks and actions shared by the maintenance modes: path safety, locking against the running
/// app, hashing, quoting, registry and shortcut updates.
/// </summary>
internal static class InstallGuard
{
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern void SHChangeNotify(uint eventId, uint flags, string item, IntPtr unused);
    /// <summary>
    /// LOCALAPPDATA from the environment wins; the known-folder lookup is used only when the
    /// variable is unset.
    /// </summary>
    public static string LocalData { get { return Environment.GetEnvironmentVariable("LOCALAPPDATA") ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData); } }
    /// <summary>
    /// Quotes one argument by the usual Windows command-line rules. Backslashes before a quote are
    /// doubled plus one, and trailing backslashes are doubled before the closing quote. For
    /// example, `a\"b` becomes `"a\\\"b"` and `C:\dir\` becomes `"C:\dir\\"`.
    /// </summary>
    public static string Quote(string text)
    {
        var builder = new StringBuilder("\"");
        int slashes = 0;
        foreach (var character in text)
        {
            if (character == '\\') slashes++; else { builder.Append('\\', character == '"' ? slashes * 2 + 1 : slashes); builder.Append(character); slashes = 0; }
        }
        builder.Append('\\', slashes * 2);
        builder.Append('"');
        return builder.ToString();
    }
    /// <summary>
    /// Lowercase hex SHA-256 of the file's bytes, always 64 characters; PrepareUpdate compares
    /// digests against this form exactly.
    /// </summary>
    public static string Hash(string path)
     { using (var h = SHA256.Create()) using (var s = File.OpenRead(path)) return BitConverter.ToString(h.ComputeHash(s)).Replace("-", "").ToLowerInvariant(); }
    /// <summary>
    /// The root is made a full path and lowercased before hashing, so case variants of one folder
    /// map to the same names. PrepareUpdate strips the prefix to reuse the hex part as a package
    /// folder name.
    /// </summary>
    public static string Prefix(string root)
    {
        using (var hash = SHA256.Create()) return "Local\\ObneRel-" + BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFullPath(root).ToLowerInvariant()))).Replace("-", "").ToLowerInvariant();
    }
    [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "Installer trust policy")]
    public static bool SafeRoot(string root)
    {
        root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        // A drive root is refused: for `C:\`, the trimmed path `C:` equals its trimmed path root.
        if (string.Equals(root, Path.GetPathRoot(root).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) return false;
        // The root and every existing ancestor are checked, and any reparse point, such as a
        // junction or symlink, rejects the path.
        for (var directory = new DirectoryInfo(root); directory != null; directory = directory.Parent)
            if (directory.Exists && (directory.Attributes & FileAttributes.ReparsePoint) != 0) return false;
        // Only exact matches with these special folders are refused; folders beneath them can
        // pass.
        foreach (var protectedPath in new[] { Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), LocalData,
            Environment.GetFolderPath(Environment.SpecialFolder.Personal), Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            Environment.GetFolderPath(Environment.SpecialFolder.Windows), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFilesX86) })
            if (string.Equals(root, protectedPath.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)) return false;
        if (File.Exists(root)) return false;
        // A missing or empty folder is acceptable. A non-empty one must already hold a valid
        // marker and the Inno uninstaller.
        if (!Directory.Exists(root) || !Directory.EnumerateFileSystemEntries(root).Any()) return true;
        return ValidMarker(root) && File.Exists(Path.Combine(root, "uninstall", "unins000.exe"));
    }
    [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Malformed markers fail closed.")]
    private static bool ValidMarker(string root)
    {
        try
        {
            string file = Path.Combine(root, "bread-dog-install.json");
            if (new FileInfo(file).Length > 4096) return false;
            var serializer = new JavaScriptSerializer();
            var fields = serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(file));
            return fields.Count == 3 && Convert.ToInt32(fields["schema_version"], CultureInfo.InvariantCulture) == 1
                && Convert.ToString(fields["product"]) == "ObneRel" && Convert.ToString(fields["installer"]) == "inno";
        }
        catch { return false; }
    }
    /// <returns>True if the installer account can create this directory.</returns>
    [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Write-probe outcome is the result")]
    public static bool WritableRoot(string root)
    {
        string probe = null;
        try
        {
            var existing = new DirectoryInfo(Path.GetFullPath(root));
            // Walks up to the nearest existing ancestor. If none exists, for example on an absent
            // drive, the walk hits null and the exception becomes false.
            for (; !existing.Exists; existing = existing.Parent) { }
            // A random probe folder name avoids clashing with existing entries. CreateNew and
            // writing a byte confirm that files, not only folders, can be created.
            probe = Path.Combine(existing.FullName, ".bread-dog-write-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(probe);
            using (var stream = new FileStream(Path.Combine(probe, "probe"), FileMode.CreateNew, FileAccess.Write, FileShare.None)) stream.WriteByte(0);
            File.Delete(Path.Combine(probe, "probe"));
            Directory.Delete(probe);
            // Clearing probe after the clean deletes stops the finally block from trying again;
            // after a failure it makes a best-effort cleanup.
            probe = null;
            return true;
        }
        catch { return false; }
        finally { if (probe != null) { try { File.Delete(Path.Combine(probe, "probe")); Directory.Delete(probe); } catch { } } }
    }
    /// <summary>
    /// HKLM is checked before HKCU. The hive is returned only when its ObneRel_is1 InstallLocation
    /// matches the root, ignoring case and trailing backslashes; otherwise the result is null.
    /// </summary>
    public static RegistryKey InstallationHive(string root)
    {
        foreach (var hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
        using (var key = hive.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\ObneRel_is1"))
        if (key != null && string.Equals(Convert.ToString(key.GetValue("InstallLocation")).TrimEnd('\\'), root.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) return hive;
        return null;
    }
    public static bool MayProceed(string root, out string reason)
    {
        reason = "";
        // The busy and close events and the main mutex are all named from the root hash.
        var prefix = Prefix(root);
        try
        {
            // A signalled busy event refuses at once. A missing event means nothing is running for
            // this root.
            using (EventWaitHandle busy = EventWaitHandle.OpenExisting(prefix + "-busy")) if (busy.WaitOne(0)) { reason = "请先结束面试或生成任务，再安装或卸载。"; return false; }
        }
        catch (WaitHandleCannotBeOpenedException) { }
        // Signals the close event if it exists; a missing event is ignored.
        try { using (var close = EventWaitHandle.OpenExisting(prefix + "-close")) close.Set(); } catch (WaitHandleCannotBeOpenedException) { }
        var deadline = DateTime.UtcNow.AddSeconds(10);
        {
            // Polls every 100 ms for up to 10 seconds. A missing mutex, or one acquired (abandoned
            // included), allows the action; the mutex is released at once.
            while (DateTime.UtcNow < deadline)
            {
                try { using (var main = Mutex.OpenExisting(prefix + "-main")) { bool owner = false; try { owner = main.WaitOne(0); } catch (AbandonedMutexException) { owner = true; } if (owner) { main.ReleaseMutex(); return true; } } }
                catch (WaitHandleCannotBeOpenedException) { return true; }
                Thread.Sleep(100);
            }
            reason = "软件尚未退出，请保存资料后重试。"; return false;
        }
    }
    /// <summary>
    /// Starts the process hidden, without the shell, and returns it without waiting.
    /// </summary>
    public static Process Run(string exe, string args, string cwd) { return Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden, WorkingDirectory = cwd }); }
    /// <summary>
    /// Writes ready.json at most once, through a temp file and a move, so readers never see a
    /// half-written file. An existing file is left untouched, so a later failure cannot turn an
    /// earlier ok=true into false.
    /// </summary>
    private static void UpdateReady(string job, bool ok)
    {
        var path = Path.Combine(job, "ready.json");
        if (File.Exists(path)) return;
        var temp = path + ".tmp";
        File.WriteAllText(temp, new JavaScriptSerializer().Serialize(new { ok, parentPid = Process.GetCurrentProcess().Id }), new UTF8Encoding(false));
        File.Move(temp, path);
    }
    /// <summary>
    /// Validates an update request and then waits for the requesting process to commit and exit. It
    /// applies the package with Update.exe and records the result.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Top-level helper must return explicit code.")]
    public static int PrepareUpdate(string request)
    {
        string jobDirectory = Path.GetDirectoryName(Path.GetFullPath(request));
        var job = new DirectoryInfo(jobDirectory);
        if (job.Name.Length != 32 || job.Name.Any(c => !"0123456789abcdef".Contains(c)) || job.Parent == null || job.Parent.Name != "handoff" ||
            job.Parent.Parent == null || job.Parent.Parent.Name != "updates" || job.Parent.Parent.Parent == null || job.Parent.Parent.Parent.Name != "ObneRelClient")
            return 3;
        for (var current = job; current != null; current = current.Parent)
            if (current.Exists && (current.Attributes & FileAttributes.ReparsePoint) != 0) return 3;
        try
        {
            if (Path.GetFileName(request) != "request.json" ||
                new FileInfo(request).Length > 8192 ||
                Path.GetFileName(Path.GetDirectoryName(jobDirectory)) != "handoff") return 3;
            var fields = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(request));
            // Exactly six fields are accepted; the six read below must all be present, or the
            // lookup throws into the catch.
            if (fields.Count != 6) return 3;
            string root = Path.GetFullPath(Convert.ToString(fields["root"]));
            if (!SafeRoot(root) || !File.Exists(Path.Combine(root, "bread-dog-install.json"))) return 3;
            if (!File.Exists(Path.Combine(root, "Update.exe"))) return 3;
            // The only acceptable package folder is updates\packages\<root hash hex>, next to
            // handoff. Each install root therefore gets its own folder.
            var expectedPackages = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(jobDirectory)), "packages",
                Prefix(root).Substring("Local\\ObneRel-".Length));
            string packages = Path.GetFullPath(Convert.ToString(fields["packages"]));
            if (!string.Equals(packages, expectedPackages, StringComparison.OrdinalIgnoreCase)) return 3;
            string filename = Convert.ToString(fields["filename"]);
            // The filename must be a bare name, with no folder part, matching the
            // ObneRel-…-stable-full.nupkg pattern.
            if (Path.GetFileName(filename) != filename || !filename.StartsWith("ObneRel-") || !filename.EndsWith("-stable-full.nupkg")) return 3;
            string archive = Path.Combine(packages, filename);
            string digest = Convert.ToString(fields["sha256"]);
            // The digest must match Hash's lowercase form exactly, so an uppercase digest fails
            // even if it is otherwise correct.
            if (digest.Length != 64 || new FileInfo(archive).Length != Convert.ToInt64(fields["size"]) || Hash(archive) != digest) return 3;
            int parentPid = Convert.ToInt32(fields["parent_pid"]);
            if (parentPid == Process.GetCurrentProcess().Id) return 3;
            // GetProcessById throws for an unknown pid, which ends in the catch with exit code 1.
            using (var parent = Process.GetProcessById(parentPid))
            {
                _ = parent.Handle;
                // ok=true tells the requester validation passed and it may write "cancel" or
                // "commit" to the control file.
                UpdateReady(jobDirectory, true);
                string control = Path.Combine(jobDirectory, "control");
                var commitWait = DateTime.UtcNow.AddSeconds(90);
                // Polls the control file every 50 ms for up to 90 seconds. If the file is missing,
                // the read throws; ready.json already exists, so the catch leaves it and returns
                // 1.
                while (!parent.HasExited && DateTime.UtcNow < commitWait)
                {
                    var action = File.ReadAllText(control).Trim();
                    if (action == "cancel") return 0;
                    if (action == "commit") break;
                    Thread.Sleep(50);
                }
                // Nothing is applied if the parent exited before committing or the wait ran out
                // without "commit"; both return 0.
                if (parent.HasExited || File.ReadAllText(control).Trim() != "commit") return 0;
                // After a commit, the parent gets 300000 ms (5 minutes) to exit; otherwise the
                // result is 2.
                if (!parent.WaitForExit(300000)) return 2;
            }
            // Re-verify immediately before handing the archive to Velopack.
            if (Hash(archive) != digest) return 3;
            string args = "apply --silent --norestart --rootDir " + Quote(root) + " --packageDir " + Quote(packages)
                + " --package " + Quote(archive);
            using (var update = Run(Path.Combine(root, "Update.exe"), args, root))
            {
                update.WaitForExit();
                // result.json records Update.exe's exit code before that code is returned.
                File.WriteAllText(Path.Combine(jobDirectory, "result.json"), new JavaScriptSerializer().Serialize(new { code = update.ExitCode }), new UTF8Encoding(false));
                return update.ExitCode;
            }
        }
        catch
        {
            try { UpdateReady(jobDirectory, false); } catch { }
            return 1;
        }
    }
    /// <summary>
    /// Points one shortcut at the bundled brand icon through the WScript.Shell COM object. Only
    /// shortcuts whose target is 面包狗.exe in the root are changed, and errors are swallowed.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "COM limited best-effort path.")]
    public static void RefreshShortcutIcon(string root, string shortcut)
    {
        string brand = Path.Combine(root, "current", "resources", "app", "public", "brand.ico");
        if (!File.Exists(brand) || !File.Exists(shortcut)) return;
        object shell = null;
        object link = null;
        try
        {
            Type type = Type.GetTypeFromProgID("WScript.Shell");
            shell = Activator.CreateInstance(type);
            link = type.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { shortcut });
            var linkType = link.GetType();
            string target = Convert.ToString(linkType.InvokeMember("TargetPath", BindingFlags.GetProperty, null, link, null));
            if (!string.Equals(Path.GetFullPath(target), Path.Combine(root, "面包狗.exe"), StringComparison.OrdinalIgnoreCase)) return;
            string desired = brand + ",0";
            // An icon that already matches skips the save and the shell notification.
            if (Convert.ToString(linkType.InvokeMember("IconLocation", BindingFlags.GetProperty, null, link, null)) == desired) return;
            linkType.InvokeMember("IconLocation", BindingFlags.SetProperty, null, link, new object[] { desired });
            linkType.InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
            SHChangeNotify(0x00002000, 0x0005, shortcut, IntPtr.Zero);
        }
        catch { }
        finally { if (link != null) Marshal.FinalReleaseComObject(link); if (shell != null) Marshal.FinalReleaseComObject(shell); }
    }

    public static void RefreshShortcutIcons(string root)
    {
        // Covers the per-user and all-users desktops and Start menu program folders; a folder with
        // an empty path is skipped.
        foreach (var location in new[] { Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.CommonDesktopDirectory,
            Environment.SpecialFolder.Programs, Environment.SpecialFolder.CommonPrograms })
        {
            var directory = Environment.GetFolderPath(location);
            if (directory.Length > 0) RefreshShortcutIcon(root, Path.Combine(directory, "面包狗.lnk"));
        }
    }

    /// <summary>
    /// Copies the maintenance exe from current into the root, then points the Inno uninstall entry
    /// at that copy. Any failed precondition throws, which Main reports as 1.
    /// </summary>
    public static void RegisterUninstall(string root)
    {
        RefreshShortcutIcons(root);
        string current = Path.Combine(root, "current");
        string copy = Path.Combine(root, "ObneRelMaintenance.exe");
        string origin = Path.Combine(current, "ObneRelMaintenance.exe");
        // The root copy is replaced only when missing or when its hash differs from the one in
        // current.
        if (!File.Exists(copy) || Hash(origin) != Hash(copy)) File.Copy(origin, copy, true);
        if (!File.Exists(Path.Combine(root, "bread-dog-install.json")) || !File.Exists(Path.Combine(root, "uninstall", "unins000.exe"))) throw new InvalidOperationException();
        string baseKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";
        // Only an existing ObneRel_is1 entry for this exact root is rewritten; no new entry is
        // created.
        var hive = InstallationHive(root); if (hive == null) throw new InvalidOperationException();
        using (var key = hive.OpenSubKey(baseKey + "ObneRel_is1", true))
        {
            if (key == null) throw new InvalidOperationException();
            string command = Quote(copy) + " --uninstall " + Quote(root);
            key.SetValue("UninstallString", command); key.SetValue("QuietUninstallString", command + " --quiet");
            key.SetValue("DisplayIcon", Path.Combine(current, "ObneRel.exe"));
            key.SetValue("DisplayVersion", FileVersionInfo.GetVersionInfo(Path.Combine(current, "ObneRel.exe")).ProductVersion);
        }
        // A per-user ObneRel entry, without the _is1 suffix, is deleted only when its
        // InstallLocation matches this root. It is closed before the tree is deleted.
        using (var userKey = Registry.CurrentUser.OpenSubKey(baseKey + "ObneRel"))
        { if (userKey != null && string.Equals(Convert.ToString(userKey.GetValue("InstallLocation")).TrimEnd('\\'), root.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) { userKey.Close(); Registry.CurrentUser.DeleteSubKeyTree(baseKey + "ObneRel", false); } }
    }
}
