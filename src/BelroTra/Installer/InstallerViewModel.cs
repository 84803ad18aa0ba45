/*
 * Holds the six installable components and serves as the IInstaller they report to. The
 * constructor sets the base folder and initialises every component, which may already mark some as
 * missing. Each mark or unmark moves one of three counters, and UpdateSection turns the nonzero
 * counters into flags on the main view model's installer section. Until LinkMainViewModel is
 * called the counts build up without being shown; linking pushes them and starts a check against
 * the server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using BelroTra.ViewModels;

namespace BelroTra.Installer
{
    /// <summary>
    /// Creates and holds the installable components, checks them against the update server and
    /// passes their missing / upgrade / restart marks on to the dashboard's installer section.
    /// </summary>
    internal sealed class InstallerViewModel : IInstaller
    {
        private MainViewModel? mvm_;
        private int missingCount_;
        private int upgradeRequiredCount_;
        private int restartRequiredCount_;

        public InstallerViewModel()
        {
            // ProcessPath can be null, in which case the application base directory is used
            // instead.
            BaseFolderPath = Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory;
            Components = new InstallerComponent[]
            {
                new BelroTraComponent(this),
                new ConnectorComponent(this),
                new FirmwareComponent(this),
                new DfuUtilComponent(this),
                new DeviceDriversComponent(this),
                new IRCaptureComponent(this)
            };

            foreach (var component in Components)
            {
                component.Initialise();
            }
        }

        public IReadOnlyList<InstallerComponent> Components { get; }

        public string BaseFolderPath { get; }

        /// <summary>
        /// Marks made before this call are handed on now.
        /// </summary>
        public void LinkMainViewModel(MainViewModel mvm)
        {
            mvm_ = mvm;
            UpdateSection();
            // The check runs without being awaited; its task is discarded.
            _ = CheckAsync();
        }

        /// <summary>
        /// Components are checked one after another, each awaiting its own server request.
        /// </summary>
        public async Task CheckAsync()
        {
            foreach (var component in Components)
            {
                await component.CheckAsync();
            }
        }

        public MainViewModel GetMVM()
        {
            // Throws until LinkMainViewModel has been called.
            return mvm_ ?? throw new InvalidOperationException();
        }

        public SolutionDocument GetSolution()
        {
            return GetMVM().Solution!;
        }

        public void ComponentMarkMissing() => Count(ref missingCount_, 1);
        public void ComponentUnmarkMissing() => Count(ref missingCount_, -1);
        public void ComponentMarkUpgradeRequired() => Count(ref upgradeRequiredCount_, 1);
        public void ComponentUnmarkUpgradeRequired() => Count(ref upgradeRequiredCount_, -1);
        public void ComponentMarkRestartRequired() => Count(ref restartRequiredCount_, 1);
        public void ComponentUnmarkRestartRequired() => Count(ref restartRequiredCount_, -1);

        private void Count(ref int count, int change)
        {
            // For example, two missing components give a count of 2; once one is installed the
            // count is 1 and the section still shows missing components.
            count += change;
            UpdateSection();
        }

        private void UpdateSection()
        {
            // Nothing is shown while no main view model is linked or it has no installer section.
            var section = mvm_?.InstallerSection;
            if (section == null)
            {
                return;
            }
            section.MissingComponents = missingCount_ != 0;
            section.UpgradeRequired = upgradeRequiredCount_ != 0;
            section.RestartRequired = restartRequiredCount_ != 0;
        }
    }
}
