/*
 * Adds Environment.ProcessPath, ProcessId, Application.SetHighDpiMode and Process.Kill(bool)
 * through extension members. ProcessPath returns the executing assembly's location, SetHighDpiMode
 * does nothing and returns false.
 */
using System.Diagnostics;
using System.Reflection;

namespace StillwallInstaller;

internal enum HighDpiMode
{
    PerMonitorV2,
}

internal static class Compatibility
{
    extension(Environment)
    {
        public static string? ProcessPath => Assembly.GetExecutingAssembly().Location;

        public static int ProcessId => Process.GetCurrentProcess().Id;
    }

    extension(Application)
    {
        public static bool SetHighDpiMode(HighDpiMode mode) => false;
    }

    /// <summary>
    /// entireProcessTree is ignored; only this process is killed.
    /// </summary>
    public static void Kill(this Process process, bool entireProcessTree) => process.Kill();
}
