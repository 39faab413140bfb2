/*
 * Shows whether Stillwall is installed and runs installation or removal on a worker thread while a
 * status label, marquee bar and buttons track progress. On showing it either checks state or at
 * once performs the constructor's action; without administrator rights it relaunches elevated with
 * that action and closes. SetBusy alone switches the buttons' enabled state; ShowState sets the
 * install and uninstall buttons on top of it.
 */
namespace StillwallInstaller;

internal sealed class SetupForm : Form
{
    private readonly Label status = new() { Dock = DockStyle.Fill, Padding = new Padding(12), TextAlign = ContentAlignment.MiddleLeft };
    private readonly ProgressBar progress = new() { Dock = DockStyle.Bottom, Style = ProgressBarStyle.Marquee, Visible = false };
    /// <summary>
    /// Starts disabled so nothing can be clicked before the first check or action ends.
    /// </summary>
    private readonly Button install = new() { Text = "Install", AutoSize = true, Enabled = false };
    private readonly Button uninstall = new() { Text = "Uninstall", AutoSize = true, Visible = false };
    private readonly Button open = new() { Text = "Open Stillwall", AutoSize = true, Visible = false };
    private readonly Button close = new() { Text = "Close", AutoSize = true };

    internal SetupForm(InstallerAction action)
    {
        Text = "Stillwall Setup";
        ClientSize = new Size(460, 150);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(6) };
        // Right-to-left flow puts Close, added first, at the far right.
        buttons.Controls.AddRange(new Control[] { close, open, uninstall, install });
        Controls.AddRange(new Control[] { status, progress, buttons });
        install.Click += async (_, _) => await RunAsync(InstallerAction.Install);
        uninstall.Click += async (_, _) => await RunAsync(InstallerAction.Uninstall);
        open.Click += (_, _) =>
        {
            Program.LaunchApp();
            Close();
        };
        close.Click += (_, _) => Close();
        Shown += async (_, _) => await (action == InstallerAction.None ? ShowStateAsync() : RunAsync(action));
    }

    private async Task ShowStateAsync()
    {
        status.Text = "Checking for Stillwall...";
        try
        {
            // The check runs off the UI thread; the await returns here to update controls.
            var installed = await Task.Run(Program.IsInstalled);
            ShowState(installed, installed ? "Stillwall is installed." : "Stillwall is not installed.");
        }
        catch (Exception exception)
        {
            // A failed check is shown as not installed, with the error as the status.
            ShowState(installed: false, exception.Message);
        }
    }

    private async Task RunAsync(InstallerAction requested)
    {
        var installing = requested == InstallerAction.Install;
        try
        {
            if (!Program.IsAdministrator())
            {
                // The elevated copy does the work, so this window closes without going busy.
                Program.RelaunchElevated(requested);
                Close();
                return;
            }
            SetBusy(true, installing ? "Installing Stillwall..." : "Removing Stillwall...");
            await Task.Run(installing ? Program.Install : Program.Uninstall);
            ShowState(installing, installing ? "Stillwall is installed." : "Stillwall was removed.");
            // ShowState leaves Open Stillwall alone, so it is set here: shown after install,
            // hidden after removal.
            open.Visible = installing;
        }
        catch (Exception exception)
        {
            // After a failure the install caption and uninstall visibility keep their previous
            // state.
            SetBusy(false, exception.Message);
        }
    }

    private void ShowState(bool installed, string message)
    {
        install.Text = installed ? "Reinstall" : "Install";
        uninstall.Visible = installed;
        SetBusy(false, message);
    }

    private void SetBusy(bool busy, string message)
    {
        status.Text = message;
        progress.Visible = busy;
        // While busy, every button including Close is disabled.
        install.Enabled = uninstall.Enabled = open.Enabled = close.Enabled = !busy;
    }
}
