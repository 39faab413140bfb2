/*
 * Drives the installer end to end through its setup window and direct Program calls. Each step
 * checks the window's visible text alongside the registry uninstall entry, the installed setup
 * file, the app's log and the machine root certificate store. Parallel test runs are turned off
 * for the assembly because every test shares one machine-wide install state.
 */
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace StillwallInstaller.Tests;

public class JobTests
{
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Stillwall";
    private static readonly string AppLog = Path.Combine(Program.AppData, "Stillwall.log");

    [Fact]
    public void SetupWindowInstallsAndUninstalls()
    {
        Assert.Equal("Stillwall is not installed. | Install | Close", RunSetup(InstallerAction.None));

        // Open Stillwall appears only right after an install action; the plain state check at the
        // next RunSetup no longer shows it.
        Assert.Equal("Stillwall is installed. | Reinstall | Uninstall | Open Stillwall | Close", RunSetup(InstallerAction.Install));
        Assert.True(Program.IsInstalled());
        using (var key = Registry.CurrentUser.OpenSubKey(UninstallKey))
        {
            Assert.Equal($"\"{Program.InstalledSetup}\" --uninstall", key?.GetValue("UninstallString"));
        }
        Assert.True(File.Exists(Program.InstalledSetup));
        // Whole-line match: installing is expected to have started the app once with --ensure.
        Assert.Contains("started --ensure", File.ReadAllLines(AppLog));
        Assert.Equal("Stillwall is installed. | Reinstall | Uninstall | Close", RunSetup(InstallerAction.None));

        Assert.Equal("Stillwall was removed. | Install | Close", RunSetup(InstallerAction.Uninstall));
        Assert.False(Program.IsInstalled());
        Assert.Null(Registry.CurrentUser.OpenSubKey(UninstallKey));
        // Uninstall must remove the app data folder and any CN=Stillwall root certificate, expired
        // ones included since validOnly is false.
        Assert.False(Directory.Exists(Program.AppData));
        using var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadOnly);
        Assert.Empty(store.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, "CN=Stillwall", validOnly: false));
        Assert.Equal("Stillwall is not installed. | Install | Close", RunSetup(InstallerAction.None));
    }

    [Fact]
    public void OpenStillwallStartsTheApp()
    {
        Program.Install();
        try
        {
            Program.LaunchApp();
            // LaunchApp returns before the app writes its log line, so this polls for a second
            // line for up to 30 seconds.
            var deadline = DateTime.Now.AddSeconds(30);
            while (File.ReadAllLines(AppLog).Length < 2 && DateTime.Now < deadline)
            {
                Thread.Sleep(100);
            }
            // A launch without arguments logs "started " with a trailing space.
            Assert.Equal(new[] { "started --ensure", "started " }, File.ReadAllLines(AppLog));
        }
        finally
        {
            // Uninstalling in finally leaves the next test starting from a not-installed machine.
            Program.Uninstall();
        }
    }

    private static string RunSetup(InstallerAction action)
    {
        // The async click and Shown handlers resume on this context, so their continuations run on
        // this thread when DoEvents pumps messages.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        using var form = new SetupForm(action);
        // The right-to-left panel was filled Close first, so reversing yields Install, Uninstall,
        // Open Stillwall, Close; Install is disabled until the first check or action finishes.
        var buttons = form.Controls.OfType<FlowLayoutPanel>().Single().Controls.Cast<Control>().Reverse().ToList();
        form.Show();
        var deadline = DateTime.Now.AddMinutes(2);
        // After two minutes the current text is returned anyway, so a stalled action fails the
        // assertion rather than hanging.
        while (!buttons[0].Enabled && DateTime.Now < deadline)
        {
            Application.DoEvents();
            Thread.Sleep(20);
        }
        // For example, "Stillwall is installed. | Reinstall | Uninstall | Close": label first,
        // then visible buttons in left-to-right order.
        return string.Join(" | ", buttons.Where(button => button.Visible).Select(button => button.Text).Prepend(form.Controls.OfType<Label>().Single().Text));
    }
}
