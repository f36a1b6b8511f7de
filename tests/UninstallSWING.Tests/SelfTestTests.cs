/*
 * Runs the uninstaller in its list, run and auto modes against a Sandbox and reads its output line
 * by line. PLAN lines carry the plan, ASK lines and TOLD-OK or TOLD-LEFT lines the exchange with
 * the player, and the exit code the outcome: 0 done, 3 something left, 9 refused. Leftovers lays
 * down game copies, folders, files and registry keys and returns the expected plan paths. Lines
 * pulls out lines by prefix.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

/// <summary>The built UninstallSWING.exe run under mono in its self-test mode.</summary>
public class SelfTestTests
{
    const string AppsEntry = "The SWING entry in Settings > Apps";
    /// <summary>
    /// Plan lines for registry keys are this prefix followed by the key path under
    /// HKEY_CURRENT_USER.
    /// </summary>
    const string Settings = @"Settings: HKEY_CURRENT_USER\";
    const string AppsKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\SWING";
    const string LowKey = @"Software\AppDataLow\Software\ElvoNix\SWING";

    /// <summary>Lays down one of everything SWING leaves; returns the paths the plan should name.</summary>
    static List<string> Leftovers(Sandbox s)
    {
        // The Start Menu shortcut is written as UTF-16 text holding a path to SWING.exe and is
        // expected in the plan. The Desktop shortcut below points at another program and is not.
        var paths = new List<string>
        {
            s.Game(s.U("Downloads", "SWING-windows", "SWING")),
            s.Game(s.U("Desktop", "SWING-windows (2)", "SWING")),
            s.Game(s.D("Games", "SWING")),
            s.Game(s.D("SteamLibrary", "steamapps", "common", "SWING")),
            s.Folder(s.U("AppData", "Local", "Programs", "SWING"), "UnityPlayer.dll"),
            s.Folder(s.U("AppData", "LocalLow", "ElvoNix"), Path.Combine("SWING", "save.dat")),
            s.Folder(s.U("AppData", "Local", "Temp", "Temp1_SWING-windows.zip"), "SWING.exe"),
            s.Folder(s.U("AppData", "Local", "Temp", "SWING-Uninstall-0123abcd"), "UninstallSWING.exe"),
            s.Folder(s.U("AppData", "Local", "Microsoft", "Windows", "WER", "ReportArchive", "AppCrash_SWING.exe_77"), "Report.wer"),
            s.Put(s.U("AppData", "Local", "CrashDumps", "SWING.exe.4242.dmp")),
            s.Put(s.U("Downloads", "SWING-windows.zip")),
            s.Put(s.U("Downloads", "SWING-Setup-1.2.exe")),
            s.Put(s.U("AppData", "Roaming", "Microsoft", "Windows", "Start Menu", "Programs", "SWING.lnk"),
                @"C:\Games\SWING\SWING.exe", Encoding.Unicode),
        };
        // Another program's shortcut of the same name stays.
        s.Put(s.U("Desktop", "SWING.lnk"), @"C:\Tools\Paint\Paint.exe");
        // The three keys are created but left out of paths. The first two enter the plan behind
        // the Settings prefix, and AppsKey enters it only as AppsEntry.
        s.Key(@"Software\ElvoNix\SWING");
        s.Key(LowKey);
        s.Key(AppsKey);
        return paths;
    }

    static string[] Lines(string output, string prefix)
    {
        // Keeps the lines that start with prefix and strips it off. Splitting only on '\n' leaves
        // any '\r' at the line ends.
        return output.Split('\n').Where(l => l.StartsWith(prefix)).Select(l => l.Substring(prefix.Length)).ToArray();
    }

    [Fact]
    public void ListPlansEverythingSwingLeftWithTheAppsEntryLast()
    {
        using (var s = new Sandbox())
        {
            List<string> paths = Leftovers(s);
            var (code, output) = s.Run(s.In("tool"), "list");

            string[] plan = Lines(output, "PLAN ");
            Assert.Equal(0, code);
            var expected = paths.Concat(new[] { Settings + @"Software\ElvoNix\SWING", Settings + LowKey, AppsEntry });
            // Both sides are sorted, so the plan's order does not matter here. Only AppsEntry's
            // last place is checked, on the next line.
            Assert.Equal(expected.OrderBy(x => x), plan.OrderBy(x => x));
            Assert.Equal(AppsEntry, plan.Last());
        }
    }

    [Fact]
    public void RunAsksRemovesAllAndSaysSwingIsGone()
    {
        using (var s = new Sandbox())
        {
            List<string> paths = Leftovers(s);
            // The player's own folder beside a game copy keeps the unpacked folder too.
            string clips = s.Put(s.U("Downloads", "SWING-windows", "My clips", "best.mp4"));
            var (code, output) = s.Run(s.In("tool"), "run");

            Assert.Equal(0, code);
            Assert.Contains("ASK ", output);
            // TrimEnd drops trailing newlines, so Last is the final message line.
            Assert.Equal("TOLD-OK SWING is gone from this PC.", output.TrimEnd().Split('\n').Last());
            Assert.All(paths, p => Assert.False(File.Exists(p) || Directory.Exists(p), p));
            Assert.False(Directory.Exists(s.KeyDir(@"Software\ElvoNix")));
            Assert.False(Directory.Exists(s.KeyDir(@"Software\AppDataLow\Software\ElvoNix")));
            Assert.False(Directory.Exists(s.KeyDir(AppsKey)));
            Assert.True(File.Exists(clips));
            Assert.True(File.Exists(s.U("Desktop", "SWING.lnk")));
            // An unpacked folder left empty goes with its game.
            Assert.False(Directory.Exists(s.U("Desktop", "SWING-windows (2)")));
        }
    }

    [Fact]
    public void RunReportsWhatCantGoAndSaysWhenThereIsNothing()
    {
        using (var s = new Sandbox())
        {
            // The game's files loose in Downloads: the folder itself may not be deleted.
            s.Game(s.U("Downloads"));
            string photo = s.Put(s.U("Downloads", "holiday.jpg"));
            var (code, output) = s.Run(s.In("tool"), "run");

            // Exit code 3 marks a run that left something behind, here the Downloads folder that
            // may not be deleted.
            Assert.Equal(3, code);
            Assert.Contains("TOLD-LEFT SWING isn't completely gone", output);
            Assert.Contains(s.U("Downloads") + "\nSWING's files are loose in this folder", output);
            Assert.True(File.Exists(photo));
        }
        // A fresh sandbox with nothing laid down exits with 0 and prints only the
        // nothing-to-remove message.
        using (var s = new Sandbox())
        {
            var (code, output) = s.Run(s.In("tool"), "run");

            Assert.Equal(0, code);
            Assert.Equal("TOLD-OK SWING isn't on this PC. There's nothing to remove.", output.Trim());
        }
    }

    [Fact]
    public void AutoHopsIntoATempCopyThatDoesTheRun()
    {
        using (var s = new Sandbox())
        {
            string game = s.Game(s.U("Downloads", "SWING"));
            // Started from the game folder itself in auto mode, the uninstaller copies itself to
            // Temp and that copy does the run, so the game folder can be removed.
            var (code, output) = s.Run(game, "auto");

            Assert.Equal(0, code);
            Assert.Contains("ASK ", output);
            // Only a hopped copy, started with --from, leaves out "You can delete this uninstaller."
            Assert.Equal("TOLD-OK SWING is gone from this PC.", output.TrimEnd().Split('\n').Last());
            Assert.False(Directory.Exists(game));
            // Single also proves the hop left exactly one folder in Temp, named SWING-Uninstall-
            // followed by eight hex digits.
            string hop = Assert.Single(Directory.GetDirectories(s.U("AppData", "Local", "Temp")));
            Assert.Matches("^SWING-Uninstall-[0-9a-f]{8}$", Path.GetFileName(hop));
            Assert.True(File.Exists(Path.Combine(hop, "UninstallSWING.exe")));
        }
    }

    [Fact]
    public void WithoutTheMarkItRefuses()
    {
        using (var s = new Sandbox(mark: false))
        {
            s.Game(s.U("Downloads", "SWING"));
            var (code, output) = s.Run(s.In("tool"), "run");

            // Without the sandbox mark the tool exits with 9, prints only REFUSED and leaves the
            // game folder in place.
            Assert.Equal(9, code);
            Assert.Equal("REFUSED", output.Trim());
            Assert.True(Directory.Exists(s.U("Downloads", "SWING")));
        }
    }
}
