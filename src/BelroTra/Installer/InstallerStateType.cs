/*
 * States an installer item can report. Description attributes supply display text where the plain
 * name differs.
 */
using System.ComponentModel;

namespace BelroTra.Installer;

internal enum InstallerStateType
{
    Default,
    Verifying, 
    Missing,
    [Description("Upgrade Required")] UpgradeRequired,
    Upgrading, 
    [Description("Restart Required")] RestartRequired,
    [Description("Up-To-Date")] UpToDate,
    [Description("Filesystem Error")] LocalError,
    [Description("Server Error")] RemoteError
}
