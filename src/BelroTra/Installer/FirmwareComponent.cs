/*
 * Installer component that keeps a local firmware library. Upgrading extracts a zip archive into
 * the application's Firmware folder, rescans that folder for image files whose names match a
 * family, board and release pattern, and refills every cached list. GetFirmwareList gives each
 * (family, board) pair a list, built on first request and cached in the master table, so that a
 * later upgrade can clear and refill the same list in place. Only images of the highest release
 * found for a pair are listed, with one entry per variant. The shared file index is filled by
 * ReindexFirmwareFiles, and GetFirmwareList runs it lazily when the index is empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

using System.IO.Compression;
using Scripting.Controllers;

using AppLog = WpfFramework.Utilities.AppLog;
using AppFolder = WpfFramework.Utilities.AppFolder;
using NotifyingList = WpfFramework.Mvvm.Collections.NotifyingList<BelroTra.Installer.FirmwareRecord>;
using ObservableList = WpfFramework.Mvvm.Collections.ObservableList<BelroTra.Installer.FirmwareRecord>;

namespace BelroTra.Installer
{
    internal sealed class FirmwareComponent : InstallerComponent
    {
        public static FirmwareComponent Instance
        {
            get
            {
                if (instanceRef_ != null && instanceRef_.TryGetTarget(out FirmwareComponent? instance))
                {
                    return instance;
                }
                throw new InvalidOperationException();
            }
        }
        private static System.WeakReference<FirmwareComponent>? instanceRef_ = null;

        public FirmwareComponent(IInstaller installer)
            : base(installer)
        {
            instanceRef_ = new System.WeakReference<FirmwareComponent>(this);
        }

        protected override InstallerFlags GetFlags()
        {
            return InstallerFlags.UseFirmwareFolder | InstallerFlags.LocalHashFromBeacon;
        }

        private const string MyTitle = "Firmware Library";

        protected override string GetTitle()
        {
            return MyTitle;
        }

        protected override string GetProcessName()
        {
            throw new InvalidOperationException();
        }

        private const string MyFileName = "Firmware.zip";

        protected override string GetUniversalKey()
        {
            return MyFileName;
        }

        public override Task<bool> DoUpgrade(string sourceFilePath)
        {
            // Any exception from extraction, scanning or rebuilding is caught and reported as a
            // false result.
            try {
                string path = AppFolder.JoinPath("Firmware", true);
                // The last argument lets archive entries overwrite files of the same name already
                // in the folder.
                ZipFile.ExtractToDirectory(sourceFilePath, path, true);
                ReindexFirmwareFiles(path);
                RebuildMasterTable();
            } catch {
                return Task.FromResult(false);
            }
            return Task.FromResult(true);
        }

        public IReadOnlyList<FirmwareRecord> GetFirmwareList(ControllerFamily family, string board)
        {
            // A cached pair returns the same list object every time.
            if (masterTable_.TryGetValue((family, board), out var firmwares))
            {
                return firmwares.observ;
            }
            else
            {
                // An empty index is scanned again here, so a folder with no matching files is
                // rescanned for each new pair requested.
                if (firmwareFiles_.Count == 0) {
                    string path = AppFolder.JoinPath("Firmware", true);
                    ReindexFirmwareFiles(path);
                }
                var firmwareList = new NotifyingList();
                BuildFirmwareList(family, board, firmwareList);
                var observableList = new ObservableList(firmwareList);
                // Add cannot hit a duplicate key, because a cached key took the branch above.
                masterTable_.Add((family, board), (firmwareList, observableList));
                return observableList;
            }
        }

        private void RebuildMasterTable()
        {
            // Each cached list is cleared and rebuilt from the current index, while the observable
            // list paired with it is kept.
            foreach (var ((family, board), (firmwareList, _)) in masterTable_)
            {
                firmwareList.Clear();
                BuildFirmwareList(family, board, firmwareList);
            }
        }

        private void BuildFirmwareList(ControllerFamily family, string board, NotifyingList firmwareList)
        {
            // The family matches by its enum name with ordinal comparison, so the file name must
            // use the same case even though the regex ignores case.
            string familyValue = family.ToString();
            int maxImageRelease = 0;
            foreach (FileInfo localFile in firmwareFiles_)
            {
                string filename = localFile.Name;
                Match match = firmwareFileNameRegex_.Match(filename);
                if (match.Success &&
                    familyValue.Equals(match.Groups["family"].Value, StringComparison.Ordinal) && 
                    board.Equals(match.Groups["board"].Value, StringComparison.Ordinal))
                {
                    int imageRelease = int.Parse(match.Groups["release"].Value);
                    // Files matching R3, then R5 with variant beta, then plain R5 give: R3 added,
                    // then R5 clears the list and adds "R5 beta", then "R5" is added, so the
                    // result is "R5 beta" and "R5".
                    if (imageRelease >= maxImageRelease)
                    {
                        if (imageRelease > maxImageRelease)
                        {
                            maxImageRelease = imageRelease;
                            firmwareList.Clear();
                        }
                        string variant = match.Groups["variant"].Value;
                        // An empty variant gives a name such as "R5", and a variant gives "R5
                        // beta".
                        string imageName = variant.Length == 0 ? $"R{imageRelease}" : $"R{imageRelease} {variant}";
                        firmwareList.Add(new() {Name = imageName, File = localFile});
                    }
                }
            }
        }

        private void ReindexFirmwareFiles(string basePath)
        {
            // Keeps only files whose names match the firmware pattern, and logs IO errors instead
            // of throwing.
            void ScanFile(FileInfo file)
            {
                try {
                    string filename = file.Name;
                    Match match = firmwareFileNameRegex_.Match(filename);
                    if (match.Success) firmwareFiles_.Add(file);
                } catch (IOException iex) {
                    AppLog.Append($"Firmware scan throw exception [{iex.Message}]");
                }
            }

            void ScanFolder(DirectoryInfo folder)
            {
                try {
                    var files = folder.GetFiles();
                    foreach (FileInfo file in files)
                    {
                        // Hidden and system files are never indexed.
                        if ((file.Attributes & (FileAttributes.Hidden | FileAttributes.System)) == 0)
                        {
                            ScanFile(file);
                        }
                    }
                } catch (IOException iex) {
                    AppLog.Append($"Firmware scan throw exception [{iex.Message}]");
                }
            }

            // The index is cleared before scanning, so a scan that fails holds only what was found
            // before the error.
            firmwareFiles_.Clear();

            try {
                // Breadth-first walk over the folders. Hidden and system folders, and everything
                // under them, are skipped. A missing base folder or a failed GetDirectories raises
                // an IOException, which is logged and ends the whole walk.
                var pending = new Queue<DirectoryInfo>();
                pending.Enqueue(new DirectoryInfo(basePath));
                do {
                    DirectoryInfo currFolder = pending.Dequeue();
                    var folders = currFolder.GetDirectories();
                    foreach (DirectoryInfo folder in folders)
                    {
                        if ((folder.Attributes & (FileAttributes.Hidden | FileAttributes.System)) == 0)
                        {
                            pending.Enqueue(folder);
                        }
                    }
                    ScanFolder(currFolder);
                } while (pending.Count != 0);
            } catch (IOException iex) {
                AppLog.Append($"Firmware scan throw exception [{iex.Message}]");
            }
        }

        private readonly List<FileInfo> firmwareFiles_ = new();

        /// <summary>
        /// For example "Fam_RAB_R12_beta.bin" gives family "Fam", board "RAB", release "12" and
        /// variant "beta". Without the variant part the variant group is empty.
        /// </summary>
        private static readonly Regex firmwareFileNameRegex_ =
            new Regex(@"^(?'family'.+?)_(?'board'R[A-Z]+)_(R(?'release'[0-9]+))(_(?'variant'.+?))?\.bin$",
            RegexOptions.IgnoreCase);

        /// <summary>
        /// Maps each requested (family, board) pair to its notifying list and the observable list
        /// built over it.
        /// </summary>
        private readonly Dictionary<(ControllerFamily family, string board), (NotifyingList notifying, ObservableList observ)> masterTable_ = new();
    }

    /// <summary>
    /// One listed firmware image: the display name built from release and variant, and the file it
    /// came from.
    /// </summary>
    internal readonly record struct FirmwareRecord
    {
        public string Name { get; init; }
        public FileInfo File { get; init; }
    }
}
