/*
 * Each test builds a throwaway Sandbox, fills Swing's static folder fields or lays down game
 * copies, calls one method by name through Call, and checks its result or the files it left
 * behind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Xunit;

/// <summary>
/// The rules the jobs rest on, called on the built exe's internal Swing class. Its places are
/// aimed at a sandbox the way EnterTest does (EnterTest itself only works under Mono).
/// </summary>
public class RuleTests
{
    /// <summary>
    /// Loaded once for the class. Because throwOnError is true, an exe without a Swing type makes
    /// the type initialiser fail, and with it every test.
    /// </summary>
    static readonly Type Swing = Assembly.LoadFrom(Sandbox.Exe).GetType("Swing", true);

    /// <summary>
    /// Finds a public static method by name and invokes it with no instance. The result comes back
    /// as object, so callers cast it, for example to bool.
    /// </summary>
    static object Call(string name, params object[] args)
    {
        return Swing.GetMethod(name, BindingFlags.Public | BindingFlags.Static).Invoke(null, args);
    }

    /// <summary>
    /// Writes a public static field. The value must be assignable to the field's type, such as the
    /// List&lt;string&gt; given for Drives.
    /// </summary>
    static void Set(string field, object value)
    {
        Swing.GetField(field, BindingFlags.Public | BindingFlags.Static).SetValue(null, value);
    }

    [Fact]
    public void MayDeleteRefusesKeptFoldersWhatHoldsThemDriveRootsAndMoviesSwing()
    {
        using (var s = new Sandbox())
        {
            // Every place Swing guards is pointed into the sandbox, so the checks below never
            // touch real folders.
            Set("TestRoot", s.Root);
            Set("Home", s.U());
            Set("Desktop", s.U("Desktop"));
            Set("Documents", s.U("Documents"));
            Set("Downloads", s.U("Downloads"));
            Set("LocalAppData", s.U("AppData", "Local"));
            Set("LocalLow", s.U("AppData", "LocalLow"));
            Set("Temp", s.U("AppData", "Local", "Temp"));
            Set("StartMenu", s.U("AppData", "Roaming", "Microsoft", "Windows", "Start Menu", "Programs"));
            Set("ProgramFiles", s.In("drive_c", "Program Files"));
            Set("ProgramFilesX86", s.In("drive_c", "Program Files (x86)"));
            Set("Drives", new List<string> { s.In("drive_c"), s.In("drive_d") });

            // Refused: the kept folders and the folders that hold them (AppData, Users), the drive
            // roots, the Movies folder and SWING folders under it, the test root and the real temp
            // path.
            string[] refused =
            {
                s.U(), s.U("Downloads"), s.U("Desktop"), s.U("AppData", "Local", "Temp"), s.U("AppData", "Local", "Programs"),
                s.In("drive_c", "Program Files"),
                s.U("AppData"), s.In("drive_c", "Users"), s.U("Documents", "Movies"),
                s.In("drive_c"), s.In("drive_d"),
                s.U("Documents", "Movies", "SWING"), s.U("Documents", "Movies", "SWING", "Take 1"),
                s.Root, Path.GetTempPath(),
            };
            foreach (string p in refused)
            {
                Assert.False((bool)Call("MayDelete", p), p);
            }
            // Allowed: folders named for the game or its maker that sit below a kept folder rather
            // than being one.
            string[] allowed =
            {
                s.U("Downloads", "SWING-windows", "SWING"), s.U("AppData", "Local", "Programs", "SWING"),
                s.U("AppData", "LocalLow", "ElvoNix"), s.D("Games", "SWING"), s.U("Documents", "SWING"),
            };
            foreach (string p in allowed)
            {
                Assert.True((bool)Call("MayDelete", p), p);
            }
        }
    }

    [Fact]
    public void IsGameWantsBothFilesAndBothLines()
    {
        using (var s = new Sandbox())
        {
            Assert.True((bool)Call("IsGame", s.Game(s.In("whole"))));
            // A trailing space after the maker, CRLF line endings and a third line are still
            // accepted.
            Assert.True((bool)Call("IsGame", s.Game(s.In("crlf"), "ElvoNix \r\nSWING\r\nmore\r\n")));
            Assert.False((bool)Call("IsGame", s.Game(s.In("no-exe"), exe: false)));
            Assert.False((bool)Call("IsGame", s.Game(s.In("no-info"), info: null)));
            // One line with only the maker is not enough.
            Assert.False((bool)Call("IsGame", s.Game(s.In("one-line"), "ElvoNix\n")));
            Assert.False((bool)Call("IsGame", s.Game(s.In("other-maker"), "Someone\nSWING\n")));
            Assert.False((bool)Call("IsGame", s.Game(s.In("other-game"), "ElvoNix\nOther\n")));
        }
    }

    [Fact]
    public void CarryScenesCopiesRecordedMissionsWithoutOverwriting()
    {
        using (var s = new Sandbox())
        {
            string rec = Path.Combine("SWING_Data", "SWING", "Missions", "Recorded");
            string from = s.Game(s.In("old")), to = s.Game(s.In("new"));
            s.Put(Path.Combine(from, rec, "a.scene"), "old a");
            s.Put(Path.Combine(from, rec, "week 2", "b.scene"), "old b");
            s.Put(Path.Combine(to, rec, "a.scene"), "new a");

            // a.scene already exists in the new copy and keeps its text. b.scene, in the week 2
            // subfolder, is copied over. The old copy is left as it was.
            Call("CarryScenes", from, to);

            Assert.Equal("new a", File.ReadAllText(Path.Combine(to, rec, "a.scene")));
            Assert.Equal("old b", File.ReadAllText(Path.Combine(to, rec, "week 2", "b.scene")));
            Assert.Equal("old a", File.ReadAllText(Path.Combine(from, rec, "a.scene")));
        }
    }
}
