using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.Win32;
using System.Windows.Forms;

// SWING's uninstaller as a real program: no console at all. Asks first, then takes out the
// install, the saves, settings and downloads, with no second prompt.
//
// Each step is allowed to fail on its own; whatever is left is reported afterwards.
static class UninstallSwing
{
    const string Title = "Uninstall SWING";
    const string Settings = @"Settings: HKEY_CURRENT_USER\";

    sealed class Item
    {
        public string Name;
        public bool IsFolder;
        public Func<bool> Exists;
        public Action Remove;
    }

    static Item FolderItem(string p)
    {
        return new Item
        {
            Name = p,
            IsFolder = true,
            Exists = delegate { return Directory.Exists(p); },
            Remove = delegate
            {
                // Recognised game folders go through DeleteGame; anything else is force-deleted,
                // then an emptied parent is removed too.
                if (Swing.IsGame(p)) { Swing.DeleteGame(p); } else { Swing.ForceDelete(p); }
                Swing.RemoveEmptyParent(p);
            },
        };
    }

    static Item FileItem(string p)
    {
        return new Item
        {
            Name = p,
            Exists = delegate { return File.Exists(p); },
            // A read-only file isn't deleted by Delete alone.
            Remove = delegate { File.SetAttributes(p, FileAttributes.Normal); File.Delete(p); },
        };
    }

    static Item KeyItem(string name, string key, Action remove)
    {
        return new Item { Name = name, Exists = delegate { return Swing.HasKey(key); }, Remove = remove };
    }

    // What this PC has of SWING, in the order it is removed.
    static List<Item> Plan(string from)
    {
        var items = new List<Item>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Each place is listed once, however its path was spelled.
        Action<string> dir = delegate(string p)
        {
            // The set holds the full path, so two spellings of one folder, differing in case or
            // relative form, produce only one item.
            if (Directory.Exists(p) && seen.Add(Swing.Full(p))) items.Add(FolderItem(p));
        };
        Action<string> file = delegate(string p)
        {
            if (File.Exists(p) && seen.Add(Swing.Full(p))) items.Add(FileItem(p));
        };

        // The game folders where they were actually found, before the installer folder.
        foreach (string p in Swing.Games(from)) dir(p);
        // Only if the installer registered it, so a folder of the same name elsewhere is left alone.
        if (Swing.HasKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\SWING")) { dir(Swing.InstallDir); }
        dir(Swing.InstallDir + ".update-new");
        dir(Swing.InstallDir + ".update-old");

        dir(Path.Combine(Swing.LocalLow, "ElvoNix"));
        dir(Path.Combine(Swing.LocalLow, "Unity", "ElvoNix_SWING"));
        dir(Path.Combine(Swing.Temp, "ElvoNix"));

        // Temp copies of the zip, and hop-out copies of the uninstaller other than the one running now.
        foreach (string p in Swing.Dirs(Swing.Temp))
        {
            string n = Path.GetFileName(p);
            // The folder this copy runs from is excluded; CleanUpHop removes it after exit
            // instead.
            if (Swing.IsTempZipCopy(n) || (Swing.IsHopFolder(n) && !Swing.IsUnder(Swing.ExeDir, p)))
            {
                dir(p);
            }
        }

        string werBase = Path.Combine(Swing.LocalAppData, "Microsoft", "Windows", "WER");
        foreach (string sub in new[] { "ReportArchive", "ReportQueue" })
        {
            foreach (string p in Swing.Dirs(Path.Combine(werBase, sub)))
            {
                if (Swing.IsCrashReport(Path.GetFileName(p))) dir(p);
            }
        }
        foreach (string p in Swing.Files(Path.Combine(Swing.LocalAppData, "CrashDumps")))
        {
            if (Swing.IsCrashDump(Path.GetFileName(p))) file(p);
        }

        // The downloaded files lying in Downloads or on the Desktop.
        foreach (string folder in new[] { Swing.Downloads, Swing.Desktop })
        {
            foreach (string p in Swing.Files(folder))
            {
                if (Swing.IsDownload(Path.GetFileName(p))) file(p);
            }
        }

        foreach (string p in Swing.ShortcutPaths)
        {
            if (File.Exists(p) && Swing.ShortcutIsOurs(p)) file(p);
        }

        if (Swing.HasKey(@"Software\ElvoNix\SWING"))
        {
            items.Add(KeyItem(Settings + @"Software\ElvoNix\SWING", @"Software\ElvoNix\SWING",
                delegate { Swing.DeleteKey(@"Software\ElvoNix\SWING", @"Software\ElvoNix"); }));
        }
        if (Swing.HasKey(@"Software\AppDataLow\Software\ElvoNix\SWING"))
        {
            items.Add(KeyItem(Settings + @"Software\AppDataLow\Software\ElvoNix\SWING",
                @"Software\AppDataLow\Software\ElvoNix\SWING",
                delegate { Swing.DeleteKey(@"Software\AppDataLow\Software\ElvoNix\SWING", @"Software\AppDataLow\Software\ElvoNix"); }));
        }

        // Added after every folder and file item so it is removed only once everything else has
        // been tried.
        if (Swing.HasKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\SWING"))
        {
            // The last thing removed: if the install folder didn't go, this stays behind so the
            // player can see SWING is still there and run the uninstaller again.
            items.Add(KeyItem(@"The SWING entry in Settings > Apps",
                @"Software\Microsoft\Windows\CurrentVersion\Uninstall\SWING",
                delegate
                {
                    // Throwing leaves the Settings > Apps entry in place and lets the Exists check
                    // report it as left behind.
                    if (Directory.Exists(Swing.InstallDir))
                    {
                        throw new IOException("The install is still there");
                    }
                    Swing.DeleteKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\SWING", null);
                }));
        }
        return items;
    }

    static string Listed(List<string> lines)
    {
        // Caps the list at 30 lines so the message box stays on screen; 45 items show 30 and
        // "...and 15 more".
        if (lines.Count <= 30) return String.Join("\n", lines.ToArray());
        return String.Join("\n", lines.Take(30).ToArray()) + "\n...and " + (lines.Count - 30) + " more";
    }

    // What to do about one that wasn't removed, since there's no terminal
    // window to hand the player a command to type.
    static string Advice(Item item)
    {
        // A file item that no longer exists counts as left only through an exception elsewhere, so
        // the advice assumes the game held it.
        if (!item.IsFolder && !File.Exists(item.Name))
        {
            return "Close SWING, then run this again.";
        }
        // A folder MayDelete refuses is one where the player's files sit among SWING's, so only
        // the named game files should go.
        if (item.IsFolder && !Swing.MayDelete(item.Name))
        {
            return "SWING's files are loose in this folder, so it wasn't emptied. Delete SWING.exe, UnityPlayer.dll, SWING_Data, MonoBleedingEdge and D3D12 from it by hand.";
        }
        // Anything outside the home folder and Temp most likely needs administrator rights to
        // delete.
        if (!Swing.IsUnder(item.Name, Swing.Home) && !Swing.IsUnder(item.Name, Swing.Temp))
        {
            return "Right-click this uninstaller and choose Run as administrator.";
        }
        return "Close SWING and any window showing this folder, then run this again.";
    }

    static string FinalMessage(List<Item> left, bool inTemp)
    {
        if (left.Count == 0)
        {
            // A hop-out copy deletes itself, so it doesn't tell the player to delete the
            // uninstaller.
            return "SWING is gone from this PC."
                + (inTemp ? "" : " You can delete this uninstaller.");
        }
        return "SWING isn't completely gone. These couldn't be removed:\n\n"
            + String.Join("\n\n", left.Select(i => i.Name + "\n" + Advice(i)).ToArray());
    }

    static bool HopToTemp(string prefix)
    {
        string me = Assembly.GetEntryAssembly().Location;
        string located = Swing.Full(Path.GetDirectoryName(me));
        string found = null;
        // Walks every ancestor up to the root without stopping, so the outermost folder that is a
        // game wins over any game folder nested inside it.
        for (string p = located; p != null; p = Path.GetDirectoryName(p))
        {
            if (Swing.IsGame(p)) found = p;
        }
        // An install folder that isn't itself recognised as a game still makes a hop necessary,
        // since this folder would be deleted while the program runs from it.
        if (found == null && !Swing.IsUnder(located, Swing.InstallDir))
        {
            // Neither inside a game nor inside the install: nothing here keeps this folder busy.
            return false;
        }

        try
        {
            string dir = Path.Combine(Swing.Temp, "SWING-Uninstall-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            string copy = Path.Combine(dir, Path.GetFileName(me));
            // The copy runs with only the executable, so it must not depend on any other file
            // beside it.
            File.Copy(me, copy); // only this file leaves its folder
            string from = found ?? located;
            // Command-line parsing treats backslashes before a quote as escapes, so a path ending
            // in one is doubled to keep the closing quote; for example C:\ is passed as "C:\\".
            if (from[from.Length - 1] == '\\') from = from + "\\"; // a trailing backslash must not escape the closing quote
            Process.Start(new ProcessStartInfo(copy, prefix + "--from \"" + from + "\"")
            {
                UseShellExecute = false,
                WorkingDirectory = dir,
            });
            return true;
        }
        catch
        {
            return false;
        }
    }

    // Removes this hop-out copy's own Temp folder a moment after it exits.
    static void CleanUpHop()
    {
        string dir = Swing.Full(Swing.ExeDir);
        // Refuses unless the running copy sits in a hop-named folder under Temp, so a normal
        // install is never deleted by this command.
        if (!Swing.IsHopFolder(Path.GetFileName(dir)) || !Swing.IsUnder(dir, Swing.Temp))
        {
            return;
        }
        try
        {
            // The ping gives this process about two seconds to exit before rd runs, because
            // Windows won't delete a folder holding a running executable.
            Process.Start(new ProcessStartInfo("cmd.exe", "/c ping -n 3 127.0.0.1 >nul & rd /s /q \"" + dir + "\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                WorkingDirectory = Swing.Temp,
            });
        }
        catch
        {
            // The next run's plan picks this copy up if it's still there.
        }
    }

    // The whole job given the ways out. Returns the process exit code: 0 done or nothing to
    // do, 1 declined, 2 something went badly wrong (reported to the player), 3 something was left.
    static int Flow(string from, string prefix, Func<string, bool> ask, Action<string, bool> tell)
    {
        // Leaving the current directory in Temp keeps it from holding a folder that is about to be
        // deleted.
        try { Directory.SetCurrentDirectory(Swing.Temp); } catch { }
        // A null from means this is the first run; any non-null value, even the empty string the
        // self-test passes, skips hopping and runs in place.
        if (from == null && HopToTemp(prefix))
        {
            return 0;
        }

        List<Item> items = Plan(from);
        if (items.Count == 0)
        {
            tell("SWING isn't on this PC. There's nothing to remove.", true);
            CleanUpHopIf(from);
            return 0;
        }

        string question = "This permanently removes SWING and everything it keeps on this PC, including "
            + "your saves and settings. It can't be undone.\n\n"
            + Listed(items.Select(i => i.Name).ToList()) + "\n\nUninstall SWING?";
        if (!ask(question))
        {
            CleanUpHopIf(from);
            return 1;
        }

        // Stop the game running from any of the folders about to go.
        Swing.StopGame(items.Where(i => i.IsFolder).Select(i => i.Name));

        foreach (Item item in items)
        {
            // Failures are swallowed here on purpose; anything still present is caught by the
            // Exists check and reported instead.
            try { item.Remove(); } catch { }
        }

        // What's left: the planned items still there, and anything a fresh plan finds.
        List<Item> left = items.Where(i => i.Exists()).ToList();
        foreach (Item again in Plan(from))
        {
            // Matching is by display name, case-insensitive, the same key the plan's Full-path set
            // uses for folders and files.
            if (!left.Any(i => String.Equals(i.Name, again.Name, StringComparison.OrdinalIgnoreCase)))
            {
                left.Add(again);
            }
        }

        tell(FinalMessage(left, from != null), left.Count == 0);
        CleanUpHopIf(from);
        // Exit codes: 0 done, 1 declined in Flow, 2 from RealRun on an exception, 3 when something
        // stayed.
        return left.Count == 0 ? 0 : 3;
    }

    // Only a hop-out copy outside a test cleans up its folder.
    static void CleanUpHopIf(string from)
    {
        // Under a test the sandbox owns the folders, so no background deletion is started.
        if (from != null && Swing.TestRoot == null) CleanUpHop();
    }

    /// <summary>
    /// Kept out of Main so the self-test path never loads Windows Forms.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static int RealRun(string from)
    {
        Application.EnableVisualStyles();
        Swing.UseRealPlaces();
        try
        {
            return Flow(from, "", delegate(string q)
            {
                return MessageBox.Show(q, Title, MessageBoxButtons.OKCancel,
                    MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.OK;
            }, delegate(string m, bool ok)
            {
                MessageBox.Show(m, Title, MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show("Something went wrong, and SWING may not be completely gone: " + ex.Message,
                Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return 2;
        }
    }

    // Tests run inside a sandbox, with no window and no confirm box.
    static int SelfTest(string[] a)
    {
        if (!Swing.EnterTest(a[1]))
        {
            Console.WriteLine("REFUSED");
            return 9;
        }
        string from = null;
        // Options start after the mode at a[2]; a trailing --from with no value is ignored.
        for (int i = 3; i + 1 < a.Length; i++)
        {
            if (a[i] == "--from") from = a[i + 1];
        }
        if (a[2] == "list")
        {
            foreach (Item it in Plan(from))
            {
                Console.WriteLine("PLAN " + it.Name);
            }
            return 0;
        }
        // "auto" runs as a fresh real run would, hopping out first; any other mode runs in place.
        bool auto = a[2] == "auto";
        // The prefix makes the hopped copy re-enter SelfTest in "run" mode inside the same
        // sandbox.
        return Flow(auto ? null : (from ?? ""), "--selftest \"" + Swing.TestRoot + "\" run ",
            delegate(string q)
            {
                Console.WriteLine("ASK " + q);
                return true;
            }, delegate(string m, bool ok)
            {
                Console.WriteLine((ok ? "TOLD-OK " : "TOLD-LEFT ") + m);
            });
    }

    [STAThread]
    static int Main(string[] args)
    {
        if (args.Length >= 3 && args[0] == "--selftest")
        {
            return SelfTest(args);
        }
        return RealRun(args.Length >= 2 && args[0] == "--from" ? args[1] : null);
    }
}
