/*
 * Installer component for the dfu-util tool, which goes in the tool folder and needs no restart.
 * It is shown under one executable name, but its universal key names a different, static build of
 * the file. It runs no process, so GetProcessName throws.
 */
using System;

namespace BelroTra.Installer
{
    internal sealed class DfuUtilComponent : InstallerComponent
    {
        public static DfuUtilComponent Instance
        {
            get
            {
                if (instanceRef_ == null || !instanceRef_.TryGetTarget(out DfuUtilComponent? instance))
                {
                    throw new InvalidOperationException();
                }
                return instance;
            }
        }
        private static System.WeakReference<DfuUtilComponent>? instanceRef_ = null;

        public DfuUtilComponent(IInstaller installer)
            : base(installer)
        {
            // Each new instance replaces the static weak reference read by Instance.
            instanceRef_ = new System.WeakReference<DfuUtilComponent>(this);
        }

        protected override void OnInitialise()
        {
            base.OnInitialise();
        }

        protected override InstallerFlags GetFlags()
        {
            return InstallerFlags.UseToolFolder;
        }

        private const string MyTitle = "dfu-util.exe";

        protected override string GetTitle()
        {
            return MyTitle;
        }

        protected override string GetProcessName()
        {
            throw new InvalidOperationException();
        }

        private const string MyFileName = "dfu-util-static.exe";

        /// <summary>
        /// The key deliberately differs from the title returned by GetTitle.
        /// </summary>
        protected override string GetUniversalKey()
        {
            return MyFileName;
        }
    }
}
