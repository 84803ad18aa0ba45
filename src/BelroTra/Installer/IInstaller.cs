/*
 * Installer contract that exposes the base folder, main view model and solution, plus paired calls
 * that set and clear missing, upgrade and restart marks.
 */
using System.Windows;
using System.Windows.Threading;
using BelroTra.ViewModels;

namespace BelroTra.Installer;

internal interface IInstaller
{
    string BaseFolderPath { get; }
    MainViewModel GetMVM();
    SolutionDocument GetSolution();

    void ComponentMarkMissing();
    void ComponentUnmarkMissing();
    void ComponentMarkUpgradeRequired();
    void ComponentUnmarkUpgradeRequired();
    void ComponentMarkRestartRequired();
    void ComponentUnmarkRestartRequired();
}
