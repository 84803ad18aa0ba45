/*
 * Keeps one installable file in step with the update server. Initialise reads a local hash,
 * CheckAsync compares it with the server's, UpgradeAsync downloads and installs the file and
 * records its hash in a beacon file, and Restart finishes an upgrade that needs one. Initialise
 * must run before CheckAsync, since a null LocalHash is taken to mean missing. Every State change
 * passes through one setter that removes the old state's mark from the IInstaller and adds the new
 * one's, so the installer can count components that are missing, need an upgrade or need a
 * restart.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using BelroTra.Properties;
using RestSharp;
using WpfFramework.Mvvm;
using WpfFramework.Utilities;

namespace BelroTra.Installer
{
    /// <summary>
    /// A file that the installer keeps up to date from the update server: for a component's key
    /// the server gives the current hash ("key/hash") and the file ("key"). The flags choose the
    /// folder the file lives in and where its local hash comes from.
    /// </summary>
    internal abstract class InstallerComponent : ObservableObject
    {
        /// <summary>
        /// The beacon sits beside the component file, named with this suffix appended, and holds
        /// the installed hash as text.
        /// </summary>
        private const string BeaconExtension = ".beacon2";

        protected readonly IInstaller installer_;

        private InstallerStateType state_;
        private string? localHash_;
        private string? remoteHash_;

        protected InstallerComponent(IInstaller installer)
        {
            installer_ = installer;
        }

        protected abstract InstallerFlags GetFlags();

        protected abstract string GetProcessName();

        protected abstract string GetUniversalKey();

        protected virtual string GetTitle()
        {
            return GetUniversalKey();
        }

        public string Title => GetTitle();

        public InstallerStateType State
        {
            get => state_;
            private set
            {
                var previous = state_;
                // When UpdateProperty returns false nothing is marked; otherwise each mark added
                // is paired with an unmark on the next change, so the installer's counts stay at
                // most one per component.
                if (!UpdateProperty(ref state_, value))
                {
                    return;
                }

                Mark(previous, false);
                Mark(value, true);
                // RestartRequired is derived from State, so its change notice has to be raised
                // here.
                RaisePropertyChanged(nameof(RestartRequired));
            }
        }

        public bool RestartRequired => State == InstallerStateType.RestartRequired;

        public string? LocalHash
        {
            get => localHash_;
            private set => UpdateProperty(ref localHash_, value);
        }

        public string? RemoteHash
        {
            get => remoteHash_;
            private set => UpdateProperty(ref remoteHash_, value);
        }

        /// <summary>
        /// Where the component's file is installed.
        /// </summary>
        public string GetFilePath()
        {
            var flags = GetFlags();
            var key = GetUniversalKey();
            // UseSystemFolder is tested first, so it wins when both folder flags are set.
            if (flags.HasFlag(InstallerFlags.UseSystemFolder))
            {
                return AppFolder.JoinPath(key);
            }
            if (flags.HasFlag(InstallerFlags.UseFirmwareFolder))
            {
                return AppFolder.JoinPath("Firmware", key);
            }
            return Path.Join(installer_.BaseFolderPath, key);
        }

        /// <summary>
        /// Reads the local hash; a component without one is missing.
        /// </summary>
        public void Initialise()
        {
            OnInitialise();
        }

        protected virtual void OnInitialise()
        {
            // LocalHash is set before State so that the new state is raised with the hash already
            // in place.
            LocalHash = ReadLocalHash();
            State = LocalHash == null ? InstallerStateType.Missing : InstallerStateType.Default;
        }

        private string? ReadLocalHash()
        {
            var filePath = GetFilePath();
            try
            {
                // With this flag only the beacon's trimmed text counts; a file without its beacon
                // is treated as missing.
                if (GetFlags().HasFlag(InstallerFlags.LocalHashFromBeacon))
                {
                    var beaconPath = filePath + BeaconExtension;
                    return File.Exists(beaconPath) ? File.ReadAllText(beaconPath).Trim() : null;
                }
                if (!File.Exists(filePath))
                {
                    return null;
                }

                // A file found without its beacon gets one, so that MainViewModel warns of a first
                // run only in a folder that the installer has not seen yet.
                var hash = ComputeHash(filePath);
                // An existing beacon is left as it is even when it holds another hash; the
                // computed hash is returned either way.
                if (!File.Exists(filePath + BeaconExtension))
                {
                    File.WriteAllText(filePath + BeaconExtension, hash);
                }
                return hash;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                AppLog.Append($"Installer cannot read {filePath} [{ex.Message}]");
                return null;
            }
        }

        private static string ComputeHash(string filePath)
        {
            using var stream = File.OpenRead(filePath);
            // SHA-256 as 64 lowercase hex characters; CheckAsync compares it with the server's
            // hash ignoring case.
            return Convert.ToHexStringLower(SHA256.HashData(stream));
        }

        private static RestClient CreateClient()
        {
            return new RestClient(Settings.Default.UpdateServer);
        }

        /// <summary>
        /// Asks the update server for the current hash and compares it with the local one.
        /// </summary>
        public async Task CheckAsync()
        {
            // A component waiting for a restart is not checked again, so its restart mark stays
            // until Restart.
            if (State == InstallerStateType.RestartRequired)
            {
                return;
            }

            // Read before State becomes Verifying; a missing component returns to Missing whatever
            // the server answers.
            var missing = LocalHash == null;
            State = InstallerStateType.Verifying;
            using var client = CreateClient();
            var response = await client.ExecuteAsync(new RestRequest(GetUniversalKey() + "/hash"));
            if (!response.IsSuccessful || string.IsNullOrWhiteSpace(response.Content))
            {
                // On failure or an empty body, RemoteHash keeps its previous value.
                State = missing ? InstallerStateType.Missing : InstallerStateType.RemoteError;
                return;
            }

            RemoteHash = response.Content.Trim();
            // For example, local "ab12" and remote "AB12" give UpToDate; any other difference
            // gives UpgradeRequired.
            State = missing ? InstallerStateType.Missing
                : string.Equals(LocalHash, RemoteHash, StringComparison.OrdinalIgnoreCase) ? InstallerStateType.UpToDate
                : InstallerStateType.UpgradeRequired;
        }

        /// <summary>
        /// Fetches the file from the update server and installs it, then writes the beacon that
        /// records the installed hash.
        /// </summary>
        public async Task UpgradeAsync()
        {
            State = InstallerStateType.Upgrading;
            // GetTempFileName creates an empty file, which the finally block deletes on every path
            // out.
            var sourceFilePath = Path.GetTempFileName();
            try
            {
                using var client = CreateClient();
                var data = await client.DownloadDataAsync(new RestRequest(GetUniversalKey()));
                if (data == null)
                {
                    State = InstallerStateType.RemoteError;
                    return;
                }

                await File.WriteAllBytesAsync(sourceFilePath, data);
                // The hash is taken from the downloaded bytes, so the beacon records what was
                // fetched.
                var hash = ComputeHash(sourceFilePath);
                if (!await DoUpgrade(sourceFilePath))
                {
                    State = InstallerStateType.LocalError;
                    return;
                }

                // The beacon is written only after DoUpgrade succeeds and overwrites any earlier
                // one.
                await File.WriteAllTextAsync(GetFilePath() + BeaconExtension, hash);
                LocalHash = hash;
                State = GetFlags().HasFlag(InstallerFlags.RestartRequired) ? InstallerStateType.RestartRequired : InstallerStateType.UpToDate;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                AppLog.Append($"Installer cannot install {GetTitle()} [{ex.Message}]");
                State = InstallerStateType.LocalError;
            }
            catch (Exception ex)
            {
                AppLog.Append($"Installer cannot fetch {GetTitle()} [{ex.Message}]");
                State = InstallerStateType.RemoteError;
            }
            finally
            {
                File.Delete(sourceFilePath);
            }
        }

        /// <summary>
        /// Replaces the component's file. A file in use, such as a running program, is renamed out
        /// of the way first, which Windows allows.
        /// </summary>
        public virtual Task<bool> DoUpgrade(string sourceFilePath)
        {
            var filePath = GetFilePath();
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
                if (File.Exists(filePath))
                {
                    // The moved file replaces any earlier ".old" file and is left in place.
                    File.Move(filePath, filePath + ".old", true);
                }
                File.Copy(sourceFilePath, filePath, true);
                return Task.FromResult(true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                AppLog.Append($"Installer cannot replace {filePath} [{ex.Message}]");
                return Task.FromResult(false);
            }
        }

        /// <summary>
        /// Restarts the component after an upgrade; true when it needs no further restart.
        /// </summary>
        public bool Restart()
        {
            // On failure the state is left as it was, usually RestartRequired.
            if (!DoRestart())
            {
                return false;
            }
            State = InstallerStateType.UpToDate;
            return true;
        }

        public virtual bool DoRestart()
        {
            // By default a component needs nothing done to restart.
            return true;
        }

        protected Process? StartProcess(string? arguments)
        {
            var filePath = GetFilePath();
            try
            {
                // The file is started directly, not through the shell, with its own folder as
                // working directory; a failure to start is logged and gives null.
                return Process.Start(new ProcessStartInfo(filePath, arguments ?? string.Empty)
                {
                    UseShellExecute = false,
                    WorkingDirectory = Path.GetDirectoryName(filePath)
                });
            }
            catch (Exception ex)
            {
                AppLog.Append($"Installer cannot start {filePath} [{ex.Message}]");
                return null;
            }
        }

        /// <summary>
        /// Asks each process to close, and ends it when it does not within five seconds.
        /// </summary>
        protected static bool CloseProcesses(IEnumerable<Process> processes)
        {
            try
            {
                foreach (var process in processes)
                {
                    // When CloseMainWindow returns false the wait is skipped and the process is
                    // killed at once; otherwise it gets up to 5000 ms to exit.
                    if (!process.CloseMainWindow() || !process.WaitForExit(5000))
                    {
                        process.Kill();
                        process.WaitForExit();
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                AppLog.Append($"Installer cannot close a process [{ex.Message}]");
                return false;
            }
        }

        protected IEnumerable<Process> GetOtherProcesses()
        {
            var thisProcessId = Environment.ProcessId;
            // The current process is excluded so that a component sharing this program's process
            // name never closes the caller.
            return Process.GetProcessesByName(GetProcessName()).Where(process => process.Id != thisProcessId);
        }

        private void Mark(InstallerStateType state, bool mark)
        {
            // Only these three states carry marks; any other state neither marks nor unmarks.
            switch (state)
            {
                case InstallerStateType.Missing:
                    if (mark) installer_.ComponentMarkMissing(); else installer_.ComponentUnmarkMissing();
                    break;
                case InstallerStateType.UpgradeRequired:
                    if (mark) installer_.ComponentMarkUpgradeRequired(); else installer_.ComponentUnmarkUpgradeRequired();
                    break;
                case InstallerStateType.RestartRequired:
                    if (mark) installer_.ComponentMarkRestartRequired(); else installer_.ComponentUnmarkRestartRequired();
                    break;
            }
        }
    }
}
