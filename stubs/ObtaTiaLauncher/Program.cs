// Stand-in for the inner launcher, which can't be had here.
using System;
using System.IO;

internal static class Program {
    private static int Main() {
        Console.WriteLine("Working folder: " + Directory.GetCurrentDirectory());
        Console.WriteLine("L2E_LAUNCHER_CLIENT_DIR=" + Environment.GetEnvironmentVariable("L2E_LAUNCHER_CLIENT_DIR"));
        Console.WriteLine("L2E_LAUNCHER_WRAPPER_PATH=" + Environment.GetEnvironmentVariable("L2E_LAUNCHER_WRAPPER_PATH"));
        string code = Environment.GetEnvironmentVariable("STUB_LAUNCHER_EXIT_CODE");
        return string.IsNullOrEmpty(code) ? 0 : int.Parse(code);
    }
}
