/*
 * Installs and uninstalls a packaged wallpaper app from one executable that carries the app
 * package and its signing certificate as embedded resources. Main maps the first argument to an
 * action and opens the setup form with it. Install extracts both resources to a per-run temp
 * folder, trusts the certificate, replaces any existing package, runs the app's own setup step,
 * then copies this executable into a per-user folder and registers it as the uninstaller.
 * Uninstall reverses those steps and ends by scheduling deletion of that folder once this process
 * exits. Every external tool call goes through RunAndCapture.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using Microsoft.Win32;

namespace StillwallInstaller;

internal static class Program
{
    internal const string ProductName = "Stillwall";
    internal const string PackageName = "Meldelia.Stillwall";
    /// <summary>
    /// Data folder for the app. RestoreSafeWallpaper uses it to detect a wallpaper the app set, and
    /// Uninstall deletes it.
    /// </summary>
    internal static readonly string AppData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuietWallpaper");
    internal static readonly string SetupHome = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ProductName);
    /// <summary>
    /// Fixed location of the installed copy of this setup program; the uninstall entry points here
    /// whichever path setup was started from.
    /// </summary>
    internal static readonly string InstalledSetup = Path.Combine(SetupHome, "Stillwall-Setup.exe");

    private const uint SPISetDesktopWallpaper = 20;
    private const uint SPIFUpdateIniFile = 1;

    [STAThread]
    static void Main(string[] args)
    {
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Only the first argument is read; no arguments or any other value give None.
        var action = args.FirstOrDefault() switch
        {
            "--install" => InstallerAction.Install,
            "--uninstall" => InstallerAction.Uninstall,
            _ => InstallerAction.None,
        };
        Application.Run(new SetupForm(action));
    }

    internal static bool IsAdministrator()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    internal static bool IsInstalled()
    {
        // With throwOnError false, a failed query yields empty output and so counts as not
        // installed.
        var output = RunAndCapture("powershell.exe", "-NoProfile -NonInteractive -Command \"(Get-AppxPackage -Name Meldelia.Stillwall).PackageFullName\"", false).Trim();
        return !string.IsNullOrWhiteSpace(output);
    }

    internal static void RelaunchElevated(InstallerAction action)
    {
        // Every action other than Uninstall relaunches as an install, including None.
        var verb = action == InstallerAction.Uninstall ? "--uninstall" : "--install";
        // The runas verb with shell execute raises the elevation prompt; this call returns without
        // waiting, and Process.Start throws if the user declines.
        Process.Start(new ProcessStartInfo
        {
            FileName = Environment.ProcessPath!,
            Arguments = verb,
            UseShellExecute = true,
            Verb = "runas",
        });
    }

    internal static void Install()
    {
        // The "N" format gives 32 hex digits without hyphens, so each run gets its own folder.
        var temporary = Path.Combine(Path.GetTempPath(), "Stillwall-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temporary);
        try
        {
            var msix = Extract("Stillwall.msix", temporary);
            var certificate = Extract("Stillwall.cer", temporary);
            // Adds the certificate to the machine Root store before the package is added, which
            // needs the elevated process; -f overwrites an existing entry.
            Run("certutil.exe", $"-addstore -f Root \"{certificate}\"");
            // Any existing package is removed first so a reinstall replaces it. Doubled braces are
            // literal braces in the interpolated string, and each single quote in the path is
            // doubled for the PowerShell single-quoted literal, e.g. a'b becomes 'a''b'.
            Run("powershell.exe", $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \"$p=Get-AppxPackage -Name {PackageName}; if($p){{Remove-AppxPackage -Package $p.PackageFullName}}; Add-AppxPackage -Path '{msix.Replace("'", "''")}'\"");
            // Must come after the package is added, because it reads the package's install
            // location.
            EnsureAppIntegration();
            RemoveLegacyDesktopMenu();
            Directory.CreateDirectory(SetupHome);
            // Skips the copy when setup already runs from the installed path, where the source and
            // target would be the same file.
            if (!string.Equals(Path.GetFullPath(Environment.ProcessPath!), Path.GetFullPath(InstalledSetup), StringComparison.OrdinalIgnoreCase))
            {
                File.Copy(Environment.ProcessPath!, InstalledSetup, overwrite: true);
            }
            RegisterUninstaller();
        }
        finally
        {
            // Cleanup errors are swallowed so they cannot replace an exception thrown by the
            // install steps.
            try { Directory.Delete(temporary, true); } catch { }
        }
    }

    internal static void LaunchApp()
    {
        // The app is started through its family name plus the app id ProductName; if the package
        // is not found, nothing starts.
        var family = RunAndCapture("powershell.exe", "-NoProfile -NonInteractive -Command \"(Get-AppxPackage -Name Meldelia.Stillwall).PackageFamilyName\"", false).Trim();
        if (!string.IsNullOrWhiteSpace(family))
        {
            Process.Start(new ProcessStartInfo("explorer.exe", "shell:AppsFolder\\" + family + "!" + ProductName) { UseShellExecute = true });
        }
    }

    internal static void Uninstall()
    {
        // Kills each running app process with its child processes and waits up to 3 seconds each;
        // errors are ignored.
        foreach (var process in Process.GetProcessesByName(ProductName))
        {
            try { process.Kill(true); process.WaitForExit(3000); } catch { }
        }
        // Runs while the data folder still exists, since it compares the wallpaper path against
        // that folder.
        RestoreSafeWallpaper();
        // Tasks that do not exist make schtasks fail, which TryRun ignores.
        TryRun("schtasks.exe", "/Delete /TN \"Stillwall\" /F");
        TryRun("schtasks.exe", "/Delete /TN \"Stillwall Startup\" /F");
        TryRun("schtasks.exe", "/Delete /TN \"Quiet Wallpaper Daily\" /F");
        using (var startup = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
        {
            startup?.DeleteValue(ProductName, throwOnMissingValue: false);
            startup?.DeleteValue("QuietWallpaper", throwOnMissingValue: false);
        }
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\DesktopBackground\Shell\Stillwall", throwOnMissingSubKey: false);
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\DesktopBackground\Shell\QuietWallpaper", throwOnMissingSubKey: false);
        // Run throws on a nonzero exit; the package is then queried again, and if it is still
        // listed, the certificate and uninstall entry stay so a retry can find them.
        Run("powershell.exe", "-NoProfile -NonInteractive -Command \"$p=Get-AppxPackage -Name Meldelia.Stillwall; if($p){Remove-AppxPackage -Package $p.PackageFullName}\"");
        if (IsInstalled())
        {
            throw new InvalidOperationException("Windows did not remove the Stillwall package. Close Stillwall and try again.");
        }
        // The certificate is removed only after the package is confirmed gone.
        RemoveCertificate();
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\Stillwall", throwOnMissingSubKey: false);
        try { if (Directory.Exists(AppData)) { Directory.Delete(AppData, true); } } catch { }
        // Must run last: the helper waits for this process to exit, since the running executable
        // may be the copy inside SetupHome.
        ScheduleFinalCleanup();
    }

    private static void RegisterUninstaller()
    {
        // Per-user entry; CreateSubKey opens an existing key, so a reinstall overwrites these
        // values.
        using var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\Stillwall");
        key.SetValue("DisplayName", ProductName);
        key.SetValue("DisplayVersion", "0.1.0");
        key.SetValue("Publisher", "brasavex");
        key.SetValue("DisplayIcon", InstalledSetup);
        // The path is quoted so a setup folder with spaces still parses as one argument.
        key.SetValue("UninstallString", $"\"{InstalledSetup}\" --uninstall");
        key.SetValue("QuietUninstallString", $"\"{InstalledSetup}\" --uninstall");
        key.SetValue("URLInfoAbout", "https://brasavex.example/apps/stillwall");
        key.SetValue("HelpLink", "https://brasavex.example/support");
        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
    }

    private static void RemoveLegacyDesktopMenu()
    {
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\DesktopBackground\Shell\Stillwall", throwOnMissingSubKey: false);
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\DesktopBackground\Shell\QuietWallpaper", throwOnMissingSubKey: false);
        // Tells the shell something changed so the removed desktop menu entries stop showing.
        SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero);
    }

    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(uint eventId, uint flags, nint item1, nint item2);

    private static void EnsureAppIntegration()
    {
        var location = RunAndCapture(
            "powershell.exe",
            "-NoProfile -NonInteractive -Command \"(Get-AppxPackage -Name Meldelia.Stillwall).InstallLocation\"",
            true).Trim();
        var executable = Path.Combine(location, "Stillwall.exe");
        if (!File.Exists(executable))
        {
            throw new InvalidOperationException("Stillwall installed, but Windows could not initialize its scheduled updates.");
        }

        // Run throws on a nonzero exit, which fails Install even though the package is already
        // added.
        Run(executable, "--ensure");
    }

    private static string Extract(string name, string destination)
    {
        // The name must match the manifest resource name exactly; a missing resource throws
        // instead of yielding null.
        using var source = Assembly.GetExecutingAssembly().GetManifestResourceStream(name) ?? throw new InvalidOperationException($"Installer resource {name} is missing.");
        var path = Path.Combine(destination, name);
        // File.Create overwrites any existing file of the same name.
        using var output = File.Create(path);
        source.CopyTo(output);
        return path;
    }

    private static void RemoveCertificate()
    {
        // Both stores are tried; a failure in one, such as no write access to LocalMachine, is
        // swallowed and the other is still checked.
        foreach (var location in new[] { StoreLocation.LocalMachine, StoreLocation.CurrentUser })
        {
            try
            {
                using var store = new X509Store(StoreName.Root, location);
                store.Open(OpenFlags.ReadWrite);
                // Matches the exact subject name, and validOnly false keeps certificates that do
                // not chain to trust.
                foreach (var certificate in store.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, "CN=Stillwall", validOnly: false))
                {
                    store.Remove(certificate);
                }
            }
            catch { }
        }
    }

    private static void RestoreSafeWallpaper()
    {
        try
        {
            using var desktop = Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop");
            var current = desktop?.GetValue("WallPaper")?.ToString();
            // Changes the wallpaper only when the current one lies under the app's data folder;
            // both paths are normalized before the prefix check.
            if (string.IsNullOrWhiteSpace(current) ||
                !Path.GetFullPath(current).StartsWith(Path.GetFullPath(AppData), StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            var safe = Path.Combine(windows, "Web", "Wallpaper", "Windows", "img0.jpg");
            if (File.Exists(safe))
            {
                // SPIF update-ini makes the change persist in the user profile rather than only
                // for this session.
                SystemParametersInfo(SPISetDesktopWallpaper, 0, safe, SPIFUpdateIniFile);
            }
        }
        catch { }
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SystemParametersInfo(uint action, uint param, string value, uint flags);

    private static void ScheduleFinalCleanup()
    {
        // Doubles single quotes for the PowerShell single-quoted literal below.
        var path = SetupHome.Replace("'", "''");
        // The hidden PowerShell waits for this process ID to exit, then deletes SetupHome, which
        // may hold the running executable.
        Process.Start(new ProcessStartInfo(
            "powershell.exe",
            $"-NoProfile -NonInteractive -Command \"Wait-Process -Id {Environment.ProcessId} -ErrorAction SilentlyContinue; Remove-Item -LiteralPath '{path}' -Recurse -Force -ErrorAction SilentlyContinue\"")
        { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden });
    }

    internal static void Run(string executable, string arguments)
    {
        RunAndCapture(executable, arguments, true);
    }

    internal static void TryRun(string executable, string arguments)
    {
        try { Run(executable, arguments); } catch { }
    }

    internal static string RunAndCapture(string executable, string arguments, bool throwOnError)
    {
        var info = new ProcessStartInfo(executable, arguments)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        using var process = Process.Start(info) ?? throw new InvalidOperationException($"Could not start {executable}.");
        // Stderr is read asynchronously while stdout is read to the end, so neither pipe can fill
        // up and stall the child.
        var errorTask = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        var error = errorTask.Result;
        process.WaitForExit();
        if (throwOnError && process.ExitCode != 0)
        {
            // The message is the trimmed stderr, or the exit code when stderr is empty.
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(error) ? $"{executable} returned {process.ExitCode}." : error.Trim());
        }
        return output;
    }
}
