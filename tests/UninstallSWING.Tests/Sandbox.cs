using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Xunit;

/// <summary>
/// A made-up PC in a temp folder. The uninstaller's self-test maps drive_c, drive_d and the
/// user's folders under it; HOME points here too, so Mono keeps HKCU in it.
/// </summary>
sealed class Sandbox : IDisposable
{
    public static readonly string Exe = typeof(Sandbox).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "UninstallExe").Value;

    public readonly string Root;

    public Sandbox(bool mark = true)
    {
        Root = Path.Combine(Path.GetTempPath(), "swing-test-" + Guid.NewGuid().ToString("N").Substring(0, 12));
        Directory.CreateDirectory(Root);
        if (mark)
        {
            File.WriteAllText(Path.Combine(Root, ".swing-selftest"), "");
        }
    }

    /// <summary>A path in the sandbox.</summary>
    public string In(params string[] parts)
    {
        return Path.Combine(new[] { Root }.Concat(parts).ToArray());
    }

    /// <summary>A path under the test user's home folder.</summary>
    public string U(params string[] parts)
    {
        return Path.Combine(new[] { Root, "drive_c", "Users", "Test User" }.Concat(parts).ToArray());
    }

    /// <summary>A path on the second drive.</summary>
    public string D(params string[] parts)
    {
        return Path.Combine(new[] { Root, "drive_d" }.Concat(parts).ToArray());
    }

    /// <summary>A copy of the game: SWING.exe beside SWING_Data/app.info.</summary>
    public string Game(string dir, string info = "ElvoNix\nSWING\n", bool exe = true)
    {
        if (info != null)
        {
            Put(Path.Combine(dir, "SWING_Data", "app.info"), info);
        }
        if (exe)
        {
            Put(Path.Combine(dir, "SWING.exe"), "MZ");
        }
        Directory.CreateDirectory(dir);
        return dir;
    }

    public string Put(string file, string text = "x", Encoding encoding = null)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        File.WriteAllText(file, text, encoding ?? new UTF8Encoding(false));
        return file;
    }

    /// <summary>A folder holding one file; returns the folder.</summary>
    public string Folder(string dir, string file)
    {
        Put(Path.Combine(dir, file));
        return dir;
    }

    /// <summary>Mono's HKCU: one lowercase folder per key under ~/.mono/registry/CurrentUser.</summary>
    public string KeyDir(string key)
    {
        return Path.Combine(Root, ".mono", "registry", "CurrentUser", key.ToLowerInvariant().Replace('\\', '/'));
    }

    public void Key(string key)
    {
        Directory.CreateDirectory(KeyDir(key));
    }

    /// <summary>
    /// Runs a copy of the built exe from exeDir under mono in self-test mode. The output is
    /// read to its end, which waits for a hopped copy too: it writes to the same pipe.
    /// </summary>
    public (int Code, string Out) Run(string exeDir, params string[] args)
    {
        Directory.CreateDirectory(exeDir);
        string exe = Path.Combine(exeDir, "UninstallSWING.exe");
        File.Copy(Exe, exe, true);
        var psi = new ProcessStartInfo("mono") { UseShellExecute = false, RedirectStandardOutput = true };
        psi.ArgumentList.Add(exe);
        psi.ArgumentList.Add("--selftest");
        psi.ArgumentList.Add(Root);
        foreach (string a in args)
        {
            psi.ArgumentList.Add(a);
        }
        psi.Environment["HOME"] = Root;
        using (Process p = Process.Start(psi))
        {
            Task<string> read = p.StandardOutput.ReadToEndAsync();
            Assert.True(read.Wait(TimeSpan.FromMinutes(2)), "the uninstaller did not finish");
            p.WaitForExit();
            return (p.ExitCode, read.Result.Replace("\r", ""));
        }
    }

    public void Dispose()
    {
        try { Directory.Delete(Root, true); } catch { }
    }
}
