using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;

/// <summary>
/// Fixed words and paths. Safety rules live here, not in the UI.
/// </summary>
static class Swing
{
    public const string RegKey = @"Software\ElvoNix\SWING";
    public const string RegParent = @"Software\ElvoNix";
    public const string RegLowKey = @"Software\AppDataLow\Software\ElvoNix\SWING";
    public const string RegLowParent = @"Software\AppDataLow\Software\ElvoNix";
    public const string AppsKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\SWING";
    public const string UninstallerExe = "UninstallSWING.exe";

    /// <summary>Never touched, alone or inside a bigger folder.</summary>
    public static string Home, Desktop, Documents, Downloads, LocalAppData,
        LocalLow, Temp, StartMenu, ProgramFiles, ProgramFilesX86;

    /// <summary>Set only when run from the tests.</summary>
    public static string TestRoot;

    const RegexOptions Rx = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

    /// <summary>
    /// This is the folder where the installer puts the game.
    /// </summary>
    public static string InstallDir { get { return Path.Combine(LocalAppData, "Programs", "SWING"); } }
    /// <summary>
    /// This folder is never searched or deleted, even though it carries the game's name.
    /// </summary>
    static string VideosDir { get { return Path.Combine(Documents, "Movies", "SWING"); } }
    public static List<string> Drives = new List<string>();
    public static string ExeDir = AppDomain.CurrentDomain.BaseDirectory;

    static readonly Regex Download = new Regex(
        @"^(SWING-windows( ?\(\d+\))?\.zip|SWING-Setup.*\.exe)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    static readonly Regex ZipCopy = new Regex(
        @"^Temp\d+_SWING-windows.*\.zip$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    static readonly Regex Unzipped = new Regex(
        @"^SWING-windows( ?\(\d+\))?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    static readonly Regex Report = new Regex(
        @"^App(Crash|Hang)_SWING\.exe_", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    static readonly Regex Dump = new Regex(
        @"^SWING\.exe\.\d+\.dmp$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    // What the uninstaller renames itself to so Windows can delete the
    // first place. Only ever our own name, nobody else's.
    static readonly Regex Hop = new Regex(
        @"^SWING-Uninstall-[0-9a-f]{8}$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    static readonly HashSet<string> NotAtDriveRoot = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "Windows", "Users", "Documents and Settings", "ProgramData", "$Recycle.Bin", "$WinREAgent",
        "System Volume Information", "Recovery", "PerfLogs",
    };
    static readonly string[] GameLibraries =
    {
        "Games", "Program Files", "Program Files (x86)", "Epic Games", "GOG Games", "XboxGames",
        "Steam", "SteamLibrary",
        "Steam/steamapps/common", "SteamLibrary/steamapps/common",
        "Games/Steam/steamapps/common", "Games/SteamLibrary/steamapps/common",
        "Program Files/Steam/steamapps/common", "Program Files (x86)/Steam/steamapps/common",
    };

    /// <summary>
    /// Asks Windows where the real places are.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid id, uint flags, IntPtr token, [MarshalAs(UnmanagedType.LPWStr)] out string path);

    static string Folder(Environment.SpecialFolder f)
    {
        return Environment.GetFolderPath(f);
    }

    static string KnownFolder(string guid, string fallback)
    {
        try
        {
            string path;
            // A nonzero result or an empty path falls back to the given path. An exception from
            // the call does the same.
            if (SHGetKnownFolderPath(new Guid(guid), 0, IntPtr.Zero, out path) == 0 && !string.IsNullOrEmpty(path))
                return path;
        }
        catch { }
        return fallback;
    }

    public static void UseRealPlaces()
    {
        Home = Folder(Environment.SpecialFolder.UserProfile);
        Desktop = Folder(Environment.SpecialFolder.DesktopDirectory);
        Documents = Folder(Environment.SpecialFolder.Personal);
        // The shell is asked first because this folder can be moved away from Home.
        Downloads = KnownFolder("374DE290-123F-4565-9164-39C4925E467B", Path.Combine(Home, "Downloads"));
        LocalAppData = Folder(Environment.SpecialFolder.LocalApplicationData);
        LocalLow = KnownFolder("A520A1A4-1780-4FF6-BD18-167343C5AF16", Path.Combine(Home, "AppData", "LocalLow"));
        Temp = Path.GetTempPath();
        StartMenu = Folder(Environment.SpecialFolder.Programs);
        ProgramFiles = Folder(Environment.SpecialFolder.ProgramFiles);
        ProgramFilesX86 = Folder(Environment.SpecialFolder.ProgramFilesX86);
        Drives.Clear();
        foreach (DriveInfo d in DriveInfo.GetDrives())
        {
            // Only fixed, ready drives are scanned. A drive that throws while being queried is
            // left out.
            try { if (d.DriveType == DriveType.Fixed && d.IsReady) Drives.Add(d.RootDirectory.FullName); }
            catch { }
        }
    }

    /// <summary>
    /// Aims everything at a made-up folder. Only under Mono, and only when
    /// the test put its mark in it. The whole point is that no real path
    /// can ever be what the code ends up reading.
    /// </summary>
    public static bool EnterTest(string root)
    {
        // Both conditions are needed: outside Mono, or without the marker file, the real places
        // stay in use.
        if (Type.GetType("Mono.Runtime") == null
            || !File.Exists(Path.Combine(root, ".swing-selftest")))
            return false;
        TestRoot = Path.GetFullPath(root);
        string d = Path.Combine(TestRoot, "drive_c");
        string d2 = Path.Combine(TestRoot, "drive_d");
        Home = Path.Combine(d, "Users", "Test User");
        Desktop = Path.Combine(Home, "Desktop");
        Documents = Path.Combine(Home, "Documents");
        Downloads = Path.Combine(Home, "Downloads");
        LocalAppData = Path.Combine(Home, "AppData", "Local");
        LocalLow = Path.Combine(Home, "AppData", "LocalLow");
        Temp = Path.Combine(LocalAppData, "Temp");
        StartMenu = Path.Combine(Home, "AppData", "Roaming", "Microsoft", "Windows", "Start Menu", "Programs");
        ProgramFiles = Path.Combine(d, "Program Files");
        ProgramFilesX86 = Path.Combine(d, "Program Files (x86)");
        // Assigning a new list, not clearing the old one, replaces whatever drives UseRealPlaces
        // found.
        Drives = new List<string> { d, d2 };
        return true;
    }

    public static bool IsGame(string dir)
    {
        // app.info is SWING's own file, two lines: company, product.
        try
        {
            string info = Path.Combine(dir, "SWING_Data", "app.info");
            // The exe must sit next to SWING_Data as well, so a folder holding only the data files
            // is not taken as a copy.
            if (!File.Exists(info) || !File.Exists(Path.Combine(dir, "SWING.exe"))) return false;
            string[] l = File.ReadAllLines(info);
            // Trim allows trailing spaces or a CR left on either line; further lines are ignored.
            return l.Length >= 2 && l[0].Trim() == "ElvoNix" && l[1].Trim() == "SWING";
        }
        catch { return false; }
    }

    public static bool IsDownload(string name)
    {
        return Download.IsMatch(name);
    }

    public static bool IsTempZipCopy(string name)
    {
        return ZipCopy.IsMatch(name);
    }

    public static bool IsCrashReport(string name)
    {
        return Report.IsMatch(name);
    }

    public static bool IsCrashDump(string name)
    {
        return Dump.IsMatch(name);
    }

    public static bool IsHopFolder(string name)
    {
        return Hop.IsMatch(name);
    }

    public static string[] ShortcutPaths
    {
        get { return new[] { Path.Combine(StartMenu, "SWING.lnk"), Path.Combine(Desktop, "SWING.lnk") }; }
    }

    /// <summary>
    /// The shortcuts are binary .lnk files with a known target inside, so
    /// look for it in the bytes: ANSI and UTF-16 both. Not a shell API.
    /// </summary>
    public static bool ShortcutIsOurs(string lnk)
    {
        try
        {
            byte[] b = File.ReadAllBytes(lnk);
            return Contains(b, Encoding.ASCII.GetBytes("SWING.exe"))
                || Contains(b, Encoding.Unicode.GetBytes("SWING.exe"));
        }
        catch { return false; }
    }

    static bool Contains(byte[] hay, byte[] needle)
    {
        // The needle is tried at every offset; an empty or shorter file simply gives no match.
        for (int i = 0; i + needle.Length <= hay.Length; i++)
        {
            int j = 0;
            while (j < needle.Length && (hay[i + j] | 32) == (needle[j] | 32)) j++;
            if (j == needle.Length) return true;
        }
        return false;
    }

    static readonly char Sep = Path.DirectorySeparatorChar;

    /// <summary>Normalized, no trailing slash except a bare root.</summary>
    public static string Full(string path)
    {
        string full = Path.GetFullPath(path);
        // A bare root keeps its separator, because C: without it means the current folder on that
        // drive.
        if (full.Length <= Path.GetPathRoot(full).Length) return full;
        return full.TrimEnd(Sep);
    }

    public static bool IsUnder(string path, string root)
    {
        string a = Full(path), r = Full(root);
        if (a.Equals(r, StringComparison.OrdinalIgnoreCase)) return true;
        // The separator is appended so that C:\GamesX is not taken as under C:\Games. A bare root
        // such as C:\ already ends in one and is used as it is.
        return a.StartsWith(r[r.Length - 1] == Sep ? r : r + Sep, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Never the test root itself, nothing under Movies\SWING, and nothing
    /// that holds a protected folder or a drive root.
    /// </summary>
    public static bool MayDelete(string path)
    {
        if (string.IsNullOrEmpty(path)) return false;
        // In test mode only strict descendants of the test root qualify, so nothing outside the
        // made-up tree can ever pass.
        if (TestRoot != null && (!IsUnder(path, TestRoot) || Full(path).Equals(Full(TestRoot), StringComparison.OrdinalIgnoreCase)))
            return false;
        if (IsUnder(path, VideosDir)) return false;
        var keep = new List<string> { Home, Desktop, Documents, Downloads, LocalAppData, LocalLow,
            Temp, StartMenu, ProgramFiles, ProgramFilesX86, VideosDir,
            Path.Combine(LocalAppData, "Programs") };
        keep.AddRange(Drives);
        // A path is refused when any kept folder lies at or under it. For example, Home\AppData
        // holds LocalAppData, and a drive root holds everything, so both are refused. Empty
        // entries are skipped, because an empty kept path would not resolve to a folder.
        return !keep.Any(p => !string.IsNullOrEmpty(p) && IsUnder(p, path));
    }

    public static string[] Dirs(string parent)
    {
        try { return Directory.Exists(parent) ? Directory.GetDirectories(parent) : new string[0]; }
        catch { return new string[0]; }
    }

    public static string[] Files(string parent)
    {
        try { return Directory.Exists(parent) ? Directory.GetFiles(parent) : new string[0]; }
        catch { return new string[0]; }
    }

    static void Look(string dir, int depth, HashSet<string> found)
    {
        try
        {
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;
            if (IsUnder(dir, VideosDir)) return;
            // Reparse points are not followed, so a link can't lead the search, and from it a
            // delete, into another tree.
            if ((File.GetAttributes(dir) & FileAttributes.ReparsePoint) != 0) return;
            // A match is not searched further, so a copy nested inside another copy is not listed
            // on its own.
            if (IsGame(dir)) { found.Add(Full(dir)); return; }
            // A depth of 1 checks the folder and its direct children; 0 checks only the folder.
            if (depth <= 0) return;
            foreach (string sub in Directory.GetDirectories(dir)) Look(sub, depth - 1, found);
        }
        catch { }
    }

    static void LookOnDrive(string root, HashSet<string> found)
    {
        foreach (string top in Dirs(root))
        {
            // System folders at the drive root are skipped here. Program Files is still reached
            // through GameLibraries.
            if (NotAtDriveRoot.Contains(Path.GetFileName(top))) continue;
            Look(top, 2, found);
        }
        // The library paths are written with '/' and converted to the platform separator, so the
        // same list serves the Mono tests.
        foreach (string lib in GameLibraries) Look(Path.Combine(root, lib.Replace('/', Sep)), 3, found);
    }

    /// <summary>
    /// Every copy found on the machine, sorted by path.
    /// </summary>
    public static List<string> Games(string also)
    {
        // Overlapping scans find the same folder more than once. Full paths in a case-insensitive
        // set keep one entry each.
        var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        Look(also, 1, found);
        Look(ExeDir, 1, found);
        Look(Desktop, 4, found);
        Look(Documents, 4, found);
        Look(Downloads, 4, found);
        Look(Home, 2, found);
        Look(Path.Combine(Home, "Games"), 3, found);
        Look(LocalAppData, 2, found);
        Look(ProgramFiles, 2, found);
        Look(ProgramFilesX86, 2, found);
        foreach (string root in Drives) LookOnDrive(root, found);
        return found.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
    }

    static void EachRunning(IEnumerable<string> dirs, Action<Process, string> act)
    {
        var all = dirs.ToList();
        // The crash handler counts too: left running it keeps files open,
        // which wedges the delete.
        foreach (string name in new[] { "SWING", "UnityCrashHandler64" })
            foreach (Process p in Process.GetProcessesByName(name))
                try
                {
                    // MainModule throws for processes this one can't inspect, for example
                    // other-bitness or elevated ones. Those are skipped, not matched.
                    string exe = p.MainModule.FileName;
                    if (all.Any(d => IsUnder(exe, d))) act(p, name);
                }
                catch { }
                finally { p.Dispose(); }
    }

    /// <summary>Whether the game or its crash handler runs from one of these folders.</summary>
    public static bool IsRunning(IEnumerable<string> dirs)
    {
        bool any = false;
        EachRunning(dirs, (p, n) => any = true);
        return any;
    }

    /// <summary>
    /// Ask the window to close first, so the game writes its settings on
    /// the way out. Only when there is a window to ask.
    /// </summary>
    public static void StopGame(IEnumerable<string> dirs)
    {
        EachRunning(dirs, (p, n) =>
        {
            // CloseMainWindow returns false when there is no window, and the crash handler is
            // never asked. In both cases the process goes straight to Kill.
            try { if (n == "SWING" && p.CloseMainWindow()) p.WaitForExit(3000); } catch { }
            // The kill also covers a game that ignored the close request for 3 s.
            if (!p.HasExited) { p.Kill(); p.WaitForExit(5000); }
        });
    }

    static void ClearReadOnly(string dir)
    {
        // Never clear a reparse point: it may be a link into somewhere
        // else, and stripping the flag first is what makes a linked
        // folder tempting to follow.
        FileAttributes da = File.GetAttributes(dir);
        // The flag is left as it is on a reparse point, and nothing under it is visited.
        if ((da & FileAttributes.ReparsePoint) != 0) return;
        if ((da & FileAttributes.ReadOnly) != 0)
            File.SetAttributes(dir, da & ~FileAttributes.ReadOnly);
        // Files are set to Normal, which drops every other attribute too; only the folder keeps
        // its other flags.
        foreach (string f in Directory.GetFiles(dir))
            if ((File.GetAttributes(f) & FileAttributes.ReadOnly) != 0)
                File.SetAttributes(f, FileAttributes.Normal);
        foreach (string d in Directory.GetDirectories(dir)) ClearReadOnly(d);
    }

    public static void ForceDelete(string dir)
    {
        // The check runs before any retry, so a refused path is never touched and the IOException
        // names it.
        if (!MayDelete(dir)) throw new IOException("Won't delete " + dir);
        // A folder may still be held open for a moment; retry a few times,
        // waiting a little longer each time.
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                if (!Directory.Exists(dir)) return;
                ClearReadOnly(dir);
                Directory.Delete(dir, true);
                return;
            }
            catch (Exception ex)
            {
                if (attempt >= 4 || !(ex is IOException || ex is UnauthorizedAccessException)) throw;
                Thread.Sleep(300 * (attempt + 1));
            }
        }
    }

    /// <summary>
    /// Everything but the exe and app.info first, so a copy that won't go
    /// is still found next time; then the rest. A leftover is an error.
    /// </summary>
    public static void DeleteGame(string dir)
    {
        if (!MayDelete(dir)) throw new IOException("Won't delete " + dir);
        string exe = Full(Path.Combine(dir, "SWING.exe"));
        string data = Full(Path.Combine(dir, "SWING_Data"));
        string info = Full(Path.Combine(data, "app.info"));
        bool stuck = false;
        // Only SWING_Data is walked into, so app.info stays until the end.
        Action<string> strip = null;
        strip = folder =>
        {
            foreach (string f in Directory.GetFiles(folder))
            {
                // Both comparisons go through Full, so a different spelling or case of the same
                // path still matches.
                if (Full(f).Equals(exe, StringComparison.OrdinalIgnoreCase)
                    || Full(f).Equals(info, StringComparison.OrdinalIgnoreCase)) continue;
                try { File.SetAttributes(f, FileAttributes.Normal); File.Delete(f); }
                catch { stuck = true; }
            }
            foreach (string d in Directory.GetDirectories(folder))
            {
                if (Full(d).Equals(data, StringComparison.OrdinalIgnoreCase)) { strip(d); continue; }
                try { ForceDelete(d); }
                catch { stuck = true; }
            }
        };
        strip(dir);
        // Throwing before the final ForceDelete leaves the exe and app.info in place, so a later
        // run finds this copy again.
        if (stuck) throw new IOException("Part of " + dir + " wouldn't go");
        ForceDelete(dir);
    }

    /// <summary>
    /// Under the installer's zip, the game lives one level down, in the
    /// folder the zip always unpacks. If that folder is left empty, take
    /// it too; if anything else is in it, leave it.
    /// </summary>
    public static void RemoveEmptyParent(string dir)
    {
        try
        {
            string parent = Path.GetDirectoryName(Full(dir));
            // Only a folder named like the zip's unpack folder is considered, e.g. SWING-windows
            // or SWING-windows (2).
            if (parent == null || !Unzipped.IsMatch(Path.GetFileName(parent))) return;
            if (!MayDelete(parent) || !Directory.Exists(parent)) return;
            // The delete is not recursive, so a parent that still holds anything stays.
            if (!Directory.EnumerateFileSystemEntries(parent).Any()) Directory.Delete(parent);
        }
        catch { }
    }

    public static bool HasKey(string key)
    {
        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(key)) return k != null;
    }

    /// <summary>
    /// The subtree, then the parent only if it is left holding nothing.
    /// </summary>
    public static void DeleteKey(string key, string parent)
    {
        // The false argument makes a missing key a no-op rather than an error.
        Registry.CurrentUser.DeleteSubKeyTree(key, false);
        if (parent == null) return;
        bool empty;
        using (RegistryKey p = Registry.CurrentUser.OpenSubKey(parent))
        {
            if (p == null) return;
            // The parent stays if any other subkey or value remains in it.
            empty = p.SubKeyCount == 0 && p.ValueCount == 0;
        }
        // Again false: a parent removed in the meantime is not an error.
        if (empty) Registry.CurrentUser.DeleteSubKey(parent, false);
    }

    /// <summary>
    /// Recorded missions live inside the game's own folder. They are copied
    /// to the same place in another copy, never over a file already there.
    /// </summary>
    public static void CarryScenes(string fromGame, string toGame)
    {
        string rel = Path.Combine("SWING_Data", "SWING", "Missions", "Recorded");
        CopyFiles(Path.Combine(fromGame, rel), Path.Combine(toGame, rel));
    }

    static void CopyFiles(string from, string to)
    {
        // A linked source folder is not copied from, at any depth.
        if (!Directory.Exists(from) || (File.GetAttributes(from) & FileAttributes.ReparsePoint) != 0) return;
        Directory.CreateDirectory(to);
        foreach (string f in Directory.GetFiles(from))
        {
            string dest = Path.Combine(to, Path.GetFileName(f));
            // An existing file at the destination is kept, never overwritten.
            if (File.Exists(dest)) continue;
            File.Copy(f, dest);
            // A size mismatch after the copy stops the carry with an error. Files already copied
            // stay where they are.
            if (new FileInfo(dest).Length != new FileInfo(f).Length)
                throw new IOException("Couldn't copy " + f);
        }
        foreach (string d in Directory.GetDirectories(from))
            CopyFiles(d, Path.Combine(to, Path.GetFileName(d)));
    }
}
