/*
 * Installer component for the device drivers database file, which goes in the system folder and
 * needs a restart. It has no process of its own, so asking for its process name throws, and its
 * restart goes through the BelroTraComponent instance.
 */
using System;

namespace BelroTra.Installer
{
    internal sealed class DeviceDriversComponent : InstallerComponent
    {
        public static DeviceDriversComponent Instance
        {
            get
            {
                // Throws when no instance was constructed or the last one was collected, since
                // only a weak reference is kept.
                if (instanceRef_ == null || !instanceRef_.TryGetTarget(out DeviceDriversComponent? instance))
                {
                    throw new InvalidOperationException();
                }
                return instance;
            }
        }
        private static System.WeakReference<DeviceDriversComponent>? instanceRef_ = null;

        public DeviceDriversComponent(IInstaller installer)
            : base(installer)
        {
            // A later construction replaces this reference.
            instanceRef_ = new System.WeakReference<DeviceDriversComponent>(this);
        }

        protected override void OnInitialise()
        {
            base.OnInitialise();
        }

        protected override InstallerFlags GetFlags()
        {
            return InstallerFlags.UseSystemFolder | InstallerFlags.RestartRequired;
        }

        private const string MyFileName = "DeviceDrivers.db";

        /// <summary>
        /// The title shown is the file name itself, the same value as the universal key.
        /// </summary>
        protected override string GetTitle()
        {
            return MyFileName;
        }

        protected override string GetProcessName()
        {
            // Callers must not ask for a process name, because this component runs none.
            throw new InvalidOperationException();
        }

        protected override string GetUniversalKey()
        {
            return MyFileName;
        }

        public override bool DoRestart()
        {
            var studio = BelroTraComponent.Instance;
            // The restart is skipped when the BelroTra component already reports RestartRequired,
            // and success is reported anyway.
            if (studio.RestartRequired) return true;
            return studio.DoRestart();
        }
    }
}
