/*
 * Installer component for the Connector process. It can launch the process with silent rescan
 * arguments, and it reports that it needs a restart. StartAsync first probes a named system mutex
 * and treats the mutex as held by a running copy, so it starts a new process only when it can take
 * the mutex. Restarting closes every process with the matching name and then starts a fresh one.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace BelroTra.Installer
{
    internal sealed class ConnectorComponent : InstallerComponent
    {
        public static ConnectorComponent Instance
        {
            get
            {
                // Throws InvalidOperationException when no component has been constructed yet or
                // the last one has been garbage collected.
                if (instanceRef_ != null && instanceRef_.TryGetTarget(out ConnectorComponent? instance))
                {
                    return instance;
                }
                throw new InvalidOperationException();
            }
        }
        private static System.WeakReference<ConnectorComponent>? instanceRef_ = null;

        public ConnectorComponent(IInstaller installer)
            : base(installer)
        {
            // Each construction replaces the static reference, so the latest instance wins, and
            // the weak reference does not keep it alive.
            instanceRef_ = new System.WeakReference<ConnectorComponent>(this);
        }

        protected override InstallerFlags GetFlags()
        {
            return InstallerFlags.RestartRequired;
        }

        private const string MyProcessName = "Connector";

        protected override string GetProcessName()
        {
            return MyProcessName;
        }

        private const string MyFileName = "Connector.exe";

        protected override string GetUniversalKey()
        {
            return MyFileName;
        }

        public Task StartAsync()
        {
            return StartAsync(CancellationToken.None);
        }

        public async Task StartAsync(CancellationToken ct)
        {
            if (IsRunning()) return;

            var process = StartProcess("--silent --rescan");
            if (process != null) { // no need to wait for exit
                // A cancelled token ends this wait with an exception from Task.Delay, and the
                // started process keeps running.
                await Task.Delay(TimeSpan.FromSeconds(2), ct); // two seconds to mutex become locked
            }
        }

        private static bool IsRunning()
        {
            // The mutex is taken with a zero timeout, so the probe never blocks: success means no
            // other holder, and the method reports not running.
            var mutex = new Mutex(false, "bb24a4c2-f8a1-4b3e-b774-a0cf93fa8c55");
            bool activeMutex;
            try
            {
                activeMutex = mutex.WaitOne(TimeSpan.Zero);
            }
            catch (AbandonedMutexException)
            {
                // Last holder is dead, without graceful release
                mutex.ReleaseMutex();
                // The failed wait gave this thread the abandoned mutex, so it is released first
                // and the probe is repeated.
                activeMutex = mutex.WaitOne(TimeSpan.Zero);
            }
            // The mutex is released at once so that the probe never keeps it from the real
            // process.
            if (activeMutex) mutex.ReleaseMutex();
            mutex.Dispose();
            return !activeMutex;
        }

        public override bool DoRestart()
        {
            // The && means StartProcess is called only when CloseProcesses returned true.
            return
                CloseProcesses(Process.GetProcessesByName(GetProcessName())) &&
                StartProcess("--silent --rescan") != null;
        }
    }
}
