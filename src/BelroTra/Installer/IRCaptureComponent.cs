/*
 * Keeps the infra-red capture tool, a separate program, installed and running. It has no folder or
 * beacon flag, so its file is "IRCapture.exe" in the installer's base folder, and its local hash
 * comes from the file itself. After an upgrade it waits in RestartRequired until DoRestart
 * replaces the running copies. The most recently constructed instance can be reached through the
 * static Instance property, which LaunchStatic uses to bring an open copy forward or to start one.
 */
using System;
using System.Diagnostics;
using System.Linq;

namespace BelroTra.Installer
{
    /// <summary>
    /// The infra-red capture tool, a program of its own kept in the tool folder.
    /// </summary>
    internal sealed class IRCaptureComponent : InstallerComponent
    {
        /// <summary>
        /// Throws InvalidOperationException when no instance has been constructed or the referenced
        /// one has been collected.
        /// </summary>
        public static IRCaptureComponent Instance
        {
            get
            {
                if (instanceRef_ != null && instanceRef_.TryGetTarget(out IRCaptureComponent? instance))
                {
                    return instance;
                }
                throw new InvalidOperationException();
            }
        }
        /// <summary>
        /// A weak reference keeps this static from holding the component alive; each constructor
        /// call replaces it.
        /// </summary>
        private static System.WeakReference<IRCaptureComponent>? instanceRef_ = null;

        public IRCaptureComponent(IInstaller installer)
            : base(installer)
        {
            instanceRef_ = new System.WeakReference<IRCaptureComponent>(this);
        }

        protected override InstallerFlags GetFlags()
        {
            // This flag makes UpgradeAsync end in RestartRequired instead of UpToDate.
            return InstallerFlags.RestartRequired;
        }

        private const string MyTitle = "IR Capture";

        protected override string GetTitle()
        {
            return MyTitle;
        }

        private const string MyProcessName = "IRCapture";

        protected override string GetProcessName()
        {
            return MyProcessName;
        }

        private const string MyFileName = "IRCapture.exe";

        protected override string GetUniversalKey()
        {
            return MyFileName;
        }

        /// <summary>
        /// Brings a running capture tool to the front, or starts it.
        /// </summary>
        public static void LaunchStatic()
        {
            var instance = Instance;
            // Processes are matched by the name "IRCapture", and the current process is left out;
            // only the first match is brought forward.
            var running = instance.GetOtherProcesses().FirstOrDefault();
            if (running != null)
            {
                NativeMethods.BringProcessToFront(running);
            }
            else
            {
                instance.StartProcess(null);
            }
        }

        public override bool DoRestart()
        {
            // The && means no new copy is started when closing fails; Restart sets UpToDate only
            // when this returns true.
            return
                CloseProcesses(GetOtherProcesses()) &&
                StartProcess(null) != null;
        }
    }
}
