/*
 * Tests the wrapper in two ways. Run copies the built exe into a temp folder and starts it under
 * mono, with HOME, TMPDIR and a PATH that puts the stubs folder first. CallMain calls Main by
 * reflection in this process and closes the first box that opens. The exit code that the stub
 * launcher returns is set through STUB_LAUNCHER_EXIT_CODE. The tests check where the runtime is
 * unpacked, the variables the child sees, self-replacement on exit code 42, the single-instance
 * guard and the error path.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

public class LauncherWrapperTests {
    /// <summary>
    /// A new GUID folder on each call keeps tests from sharing files; name adds a subfolder under
    /// it, such as "100% client".
    /// </summary>
    private static string NewFolder(string name = "") {
        return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), name)).FullName;
    }

    // Runs a copy of the built wrapper in folder as a user does, with HOME and TMPDIR there too.
    private static int Run(string folder, string childExitCode, out string output, [CallerFilePath] string testFile = "") {
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LauncherWrapper.exe"), folder + "/LauncherWrapper.exe", true);
        ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + folder + "/LauncherWrapper.exe\"") { UseShellExecute = false, RedirectStandardOutput = true };
        // With XDG_DATA_HOME gone, the runtime lands under HOME at
        // .local/share/ObtaTiaLauncher/runtime, as the first test expects.
        psi.EnvironmentVariables.Remove("XDG_DATA_HOME");
        psi.EnvironmentVariables["HOME"] = psi.EnvironmentVariables["TMPDIR"] = folder;
        psi.EnvironmentVariables["STUB_LAUNCHER_EXIT_CODE"] = childExitCode;
        // CallerFilePath gives this source file's path, so the stubs folder is found next to the
        // tests folder rather than the build output.
        psi.EnvironmentVariables["PATH"] = Path.GetDirectoryName(testFile) + "/../stubs:" + psi.EnvironmentVariables["PATH"];
        using (Process process = Process.Start(psi)) {
            // The update script inherits the pipe and may hold it open.
            Task<string> read = process.StandardOutput.ReadToEndAsync();
            Assert.True(process.WaitForExit(60000));
            // If the read doesn't finish within 10 s, output is null and later Contains checks
            // fail.
            output = read.Wait(10000) ? read.Result : null;
            return process.ExitCode;
        }
    }

    // Calls Main in this process with the runtime folder under dataHome, closing its box.
    private static int CallMain(string dataHome, string boxCaption) {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
        string shown = null;
        // Only the first open form is closed and its caption kept; if no form ever opens, shown
        // stays null and the caption check fails.
        EventHandler closeBox = (sender, e) => {
            foreach (Form form in Application.OpenForms) {
                shown = form.Text;
                form.Close();
                break;
            }
        };
        Application.Idle += closeBox;
        try {
            return (int)Type.GetType("LauncherWrapper, LauncherWrapper").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
        } finally {
            Application.Idle -= closeBox;
            // Runs in finally, so the caption is checked even when Main throws.
            Assert.Equal(boxCaption, shown);
        }
    }

    [Fact]
    public void StartUnpacksAndRunsTheInnerLauncher() {
        string folder = NewFolder();
        string runtime = folder + "/.local/share/ObtaTiaLauncher/runtime";
        // The stub returns 7 here, so this checks that the wrapper passes the child's exit code
        // through.
        Assert.Equal(7, Run(folder, "7", out string output));
        Assert.Contains("Working folder: " + runtime + "\nL2E_LAUNCHER_CLIENT_DIR=" + folder + "\nL2E_LAUNCHER_WRAPPER_PATH=" + folder + "/LauncherWrapper.exe\n", output);

        // A second start replaces the earlier copy.
        File.WriteAllText(runtime + "/left-over", "");
        // An empty code makes the stub return 0.
        Assert.Equal(0, Run(folder, "", out output));
        Assert.Equal(new[] { runtime + "/ObtaTiaLauncher.exe" }, Directory.GetFiles(runtime, "*.exe"));
        Assert.False(File.Exists(runtime + "/left-over"));
    }

    [Fact]
    public void ExitCode42ReplacesTheWrapperWithTheStagedCopy() {
        // The script doubles the %, which the stand-in cmd.exe reads as one.
        string folder = NewFolder("100% client");
        // Without a staged .new file, code 42 comes back unchanged.
        Assert.Equal(42, Run(folder, "42", out _));

        File.WriteAllText(folder + "/LauncherWrapper.exe.new", "staged");
        // With a staged file, code 42 gives 0, and a .cmd script swaps the file in after the
        // wrapper exits.
        Assert.Equal(0, Run(folder, "42", out _));
        // The script runs on after the wrapper has exited.
        for (int i = 0; i < 100 && Directory.GetFiles(folder, "*.cmd").Length > 0; i++) {
            Thread.Sleep(100);
        }
        Assert.Empty(Directory.GetFiles(folder, "*.cmd"));
        Assert.Equal(new[] { folder + "/LauncherWrapper.exe" }, Directory.GetFiles(folder, "LauncherWrapper.exe*"));
        Assert.Equal("staged", File.ReadAllText(folder + "/LauncherWrapper.exe"));
    }

    [Fact]
    public void SecondStartShowsAlreadyOpenAndReturnsZero() {
        string dataHome = NewFolder();
        // Owning this mutex makes Main see another instance already running.
        using (new Mutex(true, "Local\\ObtaTiaLauncher.SingleInstance")) {
            Assert.Equal(0, CallMain(dataHome, "ObtaTia Launcher"));
        }
        // An empty dataHome shows Main returned before unpacking anything.
        Assert.Empty(Directory.GetFileSystemEntries(dataHome));
    }

    [Fact]
    public void FailureShowsTheErrorBoxAndReturnsOne() {
        string dataHome = NewFolder();
        // A plain file where the runtime folder's parent belongs.
        File.WriteAllText(dataHome + "/ObtaTiaLauncher", "");
        Assert.Equal(1, CallMain(dataHome, "Launcher wrapper error"));
    }
}
