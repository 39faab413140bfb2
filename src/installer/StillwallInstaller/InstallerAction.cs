/*
 * What SetupForm does when shown: report state, install or uninstall.
 */
namespace StillwallInstaller;

internal enum InstallerAction
{
    None,
    Install,
    Uninstall,
}
