/*
 * Starts the game in one of two modes, chosen by a marker file next to the executable, after
 * preparing that mode's files. Main reads the marker and has EnsureCache rebuild a shared cache
 * folder under the common application data directory. It then copies the chosen package over
 * main.pak and starts the game, plus a companion program in nightmare mode. EnsureCache records
 * which mode the cache holds in a text file, so a later launch in the same mode skips the copy.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;

internal static class PVZLauncher
{
    private const string StateFile = "prilavel_nightmare_v19.flag";

    /// <summary>
    /// Recursively copies src into dst, overwriting files with the same name; files that exist only
    /// in dst are kept.
    /// </summary>
    private static void CopyDir(string src, string dst)
    {
        Directory.CreateDirectory(dst);
        foreach (string f in Directory.GetFiles(src))
            File.Copy(f, Path.Combine(dst, Path.GetFileName(f)), true);
        foreach (string d in Directory.GetDirectories(src))
            CopyDir(d, Path.Combine(dst, Path.GetFileName(d)));
    }

    private static void EnsureCache(string appDir, bool nightmare)
    {
        string progData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        string root = Path.Combine(progData, "PopCap Games", "PlantsVsZombies");
        string cached = Path.Combine(root, "cached");
        string markerFile = Path.Combine(root, "prilavel_cache_state_v19_3.txt");
        string want = nightmare ? "nightmare" : "normal";
        string sourceCache = Path.Combine(appDir, nightmare ? "cache_nightmare" : "cache_normal");
        string probe = Path.Combine(cached, "sounds", "lawnmower.wav");

        string cur = "";
        try { if (File.Exists(markerFile)) cur = File.ReadAllText(markerFile).Trim(); } catch { }
        // The copy is skipped only when the recorded mode matches and the probe sound exists, so a
        // partly deleted cache is rebuilt even if the marker agrees.
        if (cur == want && File.Exists(probe))
            return;
        // With no source folder for the wanted mode, the existing cache and marker stay as they
        // are.
        if (!Directory.Exists(sourceCache))
            return;

        // Deleting first removes files left by the other mode; if the delete fails, the copy still
        // overwrites on top. CopyDir errors are not caught here and reach Main's handlers.
        try { if (Directory.Exists(cached)) Directory.Delete(cached, true); } catch { }
        CopyDir(sourceCache, cached);
        // The marker is written only after the copy completes, so an interrupted copy is redone on
        // the next launch.
        try { File.WriteAllText(markerFile, want); } catch { }
    }

    [STAThread]
    private static void Main()
    {
        string appDir = AppDomain.CurrentDomain.BaseDirectory;
        string stateFile = Path.Combine(appDir, StateFile);
        string mainPak = Path.Combine(appDir, "main.pak");
        string normalPak = Path.Combine(appDir, "main_normal.pak");
        string nightmarePak = Path.Combine(appDir, "main_nightmare.pak");
        string game = Path.Combine(appDir, "PlantsVsZombies.exe");

        try
        {
            // Any running process with this name ends the launcher silently, before main.pak or
            // the cache is touched.
            Process[] running = Process.GetProcessesByName("PlantsVsZombies");
            if (running.Length > 0)
                return;

            bool nightmare = false;
            if (File.Exists(stateFile) && File.Exists(nightmarePak))
            {
                try
                {
                    string raw = File.ReadAllText(stateFile);
                    // Any read failure or a marker without this text falls back to normal mode;
                    // nightmare mode also requires the nightmare package to exist.
                    nightmare = raw.IndexOf("state=after-jumpscare-v19", StringComparison.OrdinalIgnoreCase) >= 0;
                }
                catch { nightmare = false; }
            }

            EnsureCache(appDir, nightmare);

            // If the chosen package is missing, main.pak is left unchanged and the game still
            // starts.
            string source = nightmare ? nightmarePak : normalPak;
            if (File.Exists(source))
                File.Copy(source, mainPak, true);

            ProcessStartInfo psi = new ProcessStartInfo(game);
            psi.WorkingDirectory = appDir;
            psi.UseShellExecute = true;
            Process.Start(psi);

            if (nightmare)
            {
                // The companion starts 1.4 seconds after the game, and only in nightmare mode.
                Thread.Sleep(1400);
                string nightmareExe = Path.Combine(appDir, "NightmareMode.exe");
                if (File.Exists(nightmareExe))
                {
                    ProcessStartInfo sinfo = new ProcessStartInfo(nightmareExe);
                    sinfo.WorkingDirectory = appDir;
                    sinfo.UseShellExecute = true;
                    Process.Start(sinfo);
                }
            }
        }
        catch (UnauthorizedAccessException)
        {
            // An access denial anywhere in the launch steps shows this warning about main.pak; any
            // other failure shows only the exception message.
            MessageBox.Show("Windows no permite cambiar main.pak dentro de la carpeta del juego. Reinstala el mod con este instalador.", "PVZ PRILAVEL", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "PVZ PRILAVEL");
        }
    }
}
