/*
 * Runs the launcher end to end under mono against a fresh temporary game folder per test, then
 * inspects the results. The checks cover which pak became main.pak, what reached the shared cache
 * folder under common application data, the marker text and the names that started programs
 * appended to started.log. The constructor wipes that cache folder first. Run watches for the
 * launcher's "PVZ PRILAVEL" message box window, which the failure cases expect to see.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

// One class, so the tests, which share the one cache folder, run one at a time.
public class LauncherTests
{
    /// <summary>
    /// Four levels up from the test output folder; GameFolder copies every .exe found here.
    /// </summary>
    private static readonly string Built = Path.Combine(AppContext.BaseDirectory, "../../../../game");
    private static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PopCap Games", "PlantsVsZombies");
    /// <summary>
    /// Holds which cache was last copied in, "normal" or "nightmare" in the asserts.
    /// </summary>
    private static readonly string Marker = Path.Combine(Root, "prilavel_cache_state_v19_3.txt");
    /// <summary>
    /// While this cached file exists, the launcher treats the cache as current; deleting it forces
    /// a rebuild.
    /// </summary>
    private static readonly string Probe = Path.Combine(Root, "cached", "sounds", "lawnmower.wav");
    /// <summary>
    /// A single "\n" because started.log lines end in Environment.NewLine, which is "\n" on the
    /// Linux hosts that setpriv, /bin/sleep and xwininfo need.
    /// </summary>
    private const string Game = "PlantsVsZombies.exe\n";
    private const string Flag = "prilavel_nightmare_v19.flag";

    public LauncherTests()
    {
        if (Directory.Exists(Root))
            Directory.Delete(Root, true);
    }

    [Fact]
    public void NormalLaunch()
    {
        string dir = GameFolder("main_normal.pak", "normal", "cache_normal/sounds/lawnmower.wav", "mow");
        Run(dir);
        Assert.Equal("normal", Text(dir, "main.pak"));
        Assert.Equal("mow", Text(Probe));
        Assert.Equal("normal", Text(Marker));
        Assert.Equal(Game, Text(dir, "started.log"));
    }

    [Fact]
    public void NightmareLaunch()
    {
        string dir = GameFolder("main_normal.pak", "normal", "main_nightmare.pak", "nightmare",
            "cache_normal/sounds/lawnmower.wav", "mow", "cache_normal/leftover.wav", "old",
            "cache_nightmare/sounds/lawnmower.wav", "scream");
        Run(dir);
        // The flag is written only after a normal first run, so the second run must switch packs
        // and caches.
        File.WriteAllText(Path.Combine(dir, Flag), "STATE=After-Jumpscare-V19");
        // The second run is expected to start the game and then the companion, in that order.
        File.Delete(Path.Combine(dir, "started.log"));
        Run(dir);
        Assert.Equal("nightmare", Text(dir, "main.pak"));
        Assert.Equal("scream", Text(Probe));
        // A file that exists only in the normal cache must vanish, so a mode switch replaces the
        // cache rather than merging into it.
        Assert.Null(Text(Root, "cached", "leftover.wav"));
        Assert.Equal("nightmare", Text(Marker));
        Assert.Equal(Game + "NightmareMode.exe\n", Text(dir, "started.log"));
    }

    [Theory]
    [InlineData("state=normal", true)]
    [InlineData("state=after-jumpscare-v19", false)]
    public void FallsBackToNormal(string flag, bool nightmarePak)
    {
        string dir = GameFolder(Flag, flag, "main_normal.pak", "normal", "main_nightmare.pak", "nightmare");
        // The second row has the jumpscare state in lower case and no nightmare pak, so either
        // condition alone must fall back.
        if (!nightmarePak)
            File.Delete(Path.Combine(dir, "main_nightmare.pak"));
        Run(dir);
        Assert.Equal("normal", Text(dir, "main.pak"));
        Assert.Equal(Game, Text(dir, "started.log"));
    }

    [Fact]
    public void CacheRebuiltOnlyWhenStale()
    {
        string dir = GameFolder("cache_normal/sounds/lawnmower.wav", "mow");
        Run(dir);
        File.WriteAllText(Path.Combine(dir, "cache_normal", "new.wav"), "new");
        // Marker and probe are both present, so this run must not copy new.wav.
        Run(dir);
        Assert.Null(Text(Root, "cached", "new.wav"));
        File.Delete(Probe);
        Run(dir);
        Assert.Equal("new", Text(Root, "cached", "new.wav"));
        Assert.Equal("mow", Text(Probe));
    }

    [Fact]
    public void GameAlreadyRunning()
    {
        string dir = GameFolder("main.pak", "old", "main_normal.pak", "normal", "cache_normal/sounds/lawnmower.wav", "mow");
        // Mono names every managed process mono, so the running game is a native program under its name.
        string running = Path.Combine(dir, "PlantsVsZombies");
        // A copy of sleep named like the game, kept alive for 10 seconds.
        File.Copy("/bin/sleep", running);
        Process game = Process.Start(running, "10");
        Run(dir);
        game.Kill();
        Assert.Equal("old", Text(dir, "main.pak"));
        // While the game runs, the launcher must touch nothing: no pak swap, no cache, no start.
        Assert.False(Directory.Exists(Root));
        Assert.Null(Text(dir, "started.log"));
    }

    [Fact]
    public void FailuresShowMessageBox()
    {
        // main.pak belongs to root, and the launcher runs as nobody.
        string dir = GameFolder("main.pak", "old", "main_normal.pak", "normal");
        // Octal 755 lets nobody read the folder but not create or replace files in it, so the pak
        // swap fails.
        File.SetUnixFileMode(dir, (UnixFileMode)Convert.ToInt32("755", 8));
        Assert.True(Run(dir, "setpriv", "--reuid=nobody", "--regid=nogroup", "--clear-groups", "mono"));
        Assert.Equal("old", Text(dir, "main.pak"));
        Assert.Null(Text(dir, "started.log"));

        dir = GameFolder();
        // A missing game program must also raise the message box.
        File.Delete(Path.Combine(dir, "PlantsVsZombies.exe"));
        Assert.True(Run(dir));
    }

    // A fresh game folder: the built programs, then each file given as a path and its text.
    private static string GameFolder(params string[] files)
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        foreach (string exe in Directory.GetFiles(Built, "*.exe"))
            File.Copy(exe, Path.Combine(dir, Path.GetFileName(exe)));
        // Arguments come in path and text pairs; an odd count throws at files[i + 1].
        for (int i = 0; i < files.Length; i += 2)
        {
            string path = Path.Combine(dir, files[i]);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, files[i + 1]);
        }
        return dir;
    }

    // Runs the launcher until it exits or shows its message box, and gives what it started 2 s.
    private static bool Run(string dir, params string[] command)
    {
        if (command.Length == 0)
            command = new[] { "mono" };
        // The launcher path is always the last argument, after any prefix such as setpriv.
        Process launcher = Process.Start(command[0], command.Skip(1).Append(Path.Combine(dir, "PVZLauncher.exe")));
        bool shown = false;
        // Each round waits 200 ms for exit, so the launcher gets about 20 s to exit or show its
        // window.
        for (int i = 0; i < 100 && !shown && !launcher.WaitForExit(200); i++)
        {
            Process windows = Process.Start(new ProcessStartInfo("xwininfo", "-root -tree") { RedirectStandardOutput = true });
            shown = windows.StandardOutput.ReadToEnd().Contains("\"PVZ PRILAVEL\"");
        }
        // A launcher blocked on its message box never exits by itself.
        if (!launcher.HasExited)
            launcher.Kill();
        launcher.WaitForExit();
        Thread.Sleep(2000);
        return shown;
    }

    private static string Text(params string[] path)
    {
        string file = Path.Combine(path);
        // Null for a missing file lets asserts check absence.
        return File.Exists(file) ? File.ReadAllText(file) : null;
    }
}
