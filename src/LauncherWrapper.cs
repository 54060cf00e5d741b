/*
 * Runs a single-instance wrapper around a launcher that is embedded as a zip resource. Main holds
 * a named mutex and has ExtractPayload rebuild a runtime folder under local app data. It then
 * starts the inner executable from that folder and waits for it, passing the wrapper's folder and
 * path through two environment variables. When the child exits with code 42 and a staged ".new"
 * file exists, ApplyStagedUpdate launches a temporary cmd script that swaps and relaunches the
 * wrapper. Any exception is shown in a message box and yields exit code 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;

internal static class LauncherWrapper {
    private const string ResourceName = "Payload.zip";
    private const string InnerExe = "ObtaTiaLauncher.exe";
    private const int ApplyUpdateExitCode = 42;

    [STAThread]
    private static int Main() {
        bool createdNew;
        // The mutex starts owned, so a second instance sees createdNew false and returns 0 before
        // it can delete the runtime folder the first instance's child is running from.
        using (Mutex mutex = new Mutex(true, "Local\\ObtaTiaLauncher.SingleInstance", out createdNew)) {
            if (!createdNew) {
                MessageBox.Show("The launcher is already open.", "ObtaTia Launcher", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return 0;
            }

            try {
                // Trimming turns a base directory such as "C:\Games\" into "C:\Games" before it
                // reaches the child.
                string wrapperDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
                string wrapperPath = Assembly.GetExecutingAssembly().Location;
                string extractDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "ObtaTiaLauncher",
                    "runtime");

                // Extraction runs on every start, so the runtime copy always matches this
                // wrapper's embedded payload.
                ExtractPayload(extractDir);

                string innerExePath = Path.Combine(extractDir, InnerExe);
                if (!File.Exists(innerExePath)) {
                    throw new FileNotFoundException("Internal launcher executable was not found.", innerExePath);
                }

                ProcessStartInfo startInfo = new ProcessStartInfo(innerExePath) {
                    WorkingDirectory = extractDir,
                    UseShellExecute = false
                };
                startInfo.EnvironmentVariables["L2E_LAUNCHER_CLIENT_DIR"] = wrapperDir;
                startInfo.EnvironmentVariables["L2E_LAUNCHER_WRAPPER_PATH"] = wrapperPath;

                Process child = Process.Start(startInfo);
                if (child == null) {
                    throw new InvalidOperationException("The launcher could not be started.");
                }

                // The mutex stays held while waiting, so the single-instance check also covers the
                // inner launcher.
                child.WaitForExit();

                // Code 42 with no staged file falls through and is returned as 42.
                if (child.ExitCode == ApplyUpdateExitCode && ApplyStagedUpdate(wrapperPath)) {
                    // Wrapper replacement is scheduled. Silent exit; the helper relaunches the new wrapper.
                    return 0;
                }

                return child.ExitCode;
            } catch (Exception ex) {
                MessageBox.Show(ex.Message, "Launcher wrapper error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }
    }

    /// <summary>
    /// Replaces this wrapper EXE from a staged file, using a delayed cmd relaunch (file is locked while running).
    /// </summary>
    private static bool ApplyStagedUpdate(string targetPath) {
        string source = targetPath + ".new";
        if (!File.Exists(source)) {
            return false;
        }

        // A fresh GUID per run keeps script names distinct, and the script deletes itself through
        // %~f0 when done.
        string script = Path.Combine(Path.GetTempPath(), "ObtaTiaLauncher_update_" + Guid.NewGuid().ToString("N") + ".cmd");
        string content =
            "@echo off\r\n" +
            "setlocal\r\n" +
            "set \"SOURCE=" + source.Replace("%", "%%") + "\"\r\n" +
            "set \"TARGET=" + targetPath.Replace("%", "%%") + "\"\r\n" +
            ":retry\r\n" +
            "move /Y \"%SOURCE%\" \"%TARGET%\" >nul 2>&1\r\n" +
            "if errorlevel 1 (\r\n" +
            "  timeout /t 1 /nobreak >nul\r\n" +
            "  goto retry\r\n" +
            ")\r\n" +
            "start \"\" \"%TARGET%\"\r\n" +
            "del \"%~f0\"\r\n";

        File.WriteAllText(script, content, new UTF8Encoding(false));
        ProcessStartInfo psi = new ProcessStartInfo("cmd.exe", "/c \"" + script + "\"") {
            CreateNoWindow = true,
            UseShellExecute = false,
            WindowStyle = ProcessWindowStyle.Hidden
        };
        // The script is not awaited; returning true lets Main exit at once so the move can go
        // through.
        Process.Start(psi);
        return true;
    }

    private static void ExtractPayload(string extractDir) {
        // The old folder is removed first so no stale files remain and ExtractToDirectory does not
        // hit existing files.
        if (Directory.Exists(extractDir)) {
            Directory.Delete(extractDir, true);
        }
        Directory.CreateDirectory(extractDir);

        string tempZip = Path.Combine(Path.GetTempPath(), "ObtaTiaLauncher_payload.zip");
        using (Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName)) {
            if (resource == null) {
                throw new InvalidOperationException("Embedded launcher payload was not found.");
            }
            using (FileStream output = File.Create(tempZip)) {
                resource.CopyTo(output);
            }
        }

        ZipFile.ExtractToDirectory(tempZip, extractDir);
        // A failed cleanup of the temporary zip is ignored so it cannot stop the launch.
        try { File.Delete(tempZip); } catch { /* ignore */ }
    }
}
