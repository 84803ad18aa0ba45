/*
 * Keeps three ordinal-sorted tables of device descriptions, one each for serial, Ethernet and
 * infrared ports, built by scanning a folder for .NDRV and .DSL driver files. A FileSystemWatcher
 * watches the folder; when an event touches a relevant path, it switches itself off and sets two
 * pending flags on the WPF dispatcher thread. GetDeviceDriversStatus and ReGenerateDeviceIndex
 * each read and clear their own flag, and each re-enables the watcher. A rescan first marks every
 * description unavailable, then re-marks the ones it finds again. Descriptions are never removed
 * from the tables; a vanished driver is only hidden by Available being false. Initialise must run
 * first, because reading a set flag throws when no watcher exists.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Threading;
using Scripting.Utilities;
using WpfFramework.Utilities;

namespace Scripting.DeviceDrivers
{
    internal abstract class FileDeviceDriverSource : DeviceDriverSource
    {
        /// <summary>
        /// Root of all scans. It is stripped from full file paths to make locations and joined back
        /// on by GetSourceFilePath.
        /// </summary>
        private readonly string folderPath_;

        private readonly bool recursiveSearch_;

        /// <summary>
        /// Keyed by indexed name with an ordinal comparer, so lookups are exact and case-sensitive.
        /// </summary>
        private readonly SortedList<string, DeviceDescriptionEx> serialDeviceList_ = new SortedList<string, DeviceDescriptionEx>(StringComparer.Ordinal);

        private readonly SortedList<string, DeviceDescriptionEx> ethernetDeviceList_ = new SortedList<string, DeviceDescriptionEx>(StringComparer.Ordinal);

        private readonly SortedList<string, DeviceDescriptionEx> infraRedDeviceList_ = new SortedList<string, DeviceDescriptionEx>(StringComparer.Ordinal);

        /// <summary>
        /// Set during a scan whenever a description is added or replaced, so the rescan reports an
        /// update without comparing availability flags.
        /// </summary>
        private bool reGenerateIndexUpdate_;

        /// <summary>
        /// Null before Initialise and after disposal; the flag readers throw if a flag is set while
        /// this is null.
        /// </summary>
        private FileSystemWatcher? watcher_;

        /// <summary>
        /// Set together with reGenerateModelIndex_ but cleared separately, so the status query and
        /// the rescan each see one change.
        /// </summary>
        private bool filesystemChanged_;

        private bool reGenerateModelIndex_;

        protected FileDeviceDriverSource(string folderPath, bool recursiveSearch)
        {
            folderPath_ = folderPath;

            recursiveSearch_ = recursiveSearch;
        }

        /// <summary>
        /// CreateDirectory does nothing if the folder already exists. Any failure, including one
        /// from starting the watcher, is logged, and base initialisation still runs.
        /// </summary>
        public override void Initialise()
        {
            try
            {
                DirectoryInfo folder = Directory.CreateDirectory(folderPath_);
                WatchFolderPath();
            }
            catch (Exception ex)
            {
                AppLog.Append("Driver scan throw exception [" + ex.Message + "]");
            }

            base.Initialise();
        }

        internal string GetFolderPath() => folderPath_;

        /// <summary>
        /// An unknown port throws NotSupportedException, which reaches the callers of every lookup
        /// below.
        /// </summary>
        private SortedList<string, DeviceDescriptionEx> SelectList(PhysicalPort port) => port switch
        {
            PhysicalPort.Serial => serialDeviceList_,
            PhysicalPort.Ethernet => ethernetDeviceList_,
            PhysicalPort.InfraRed => infraRedDeviceList_,
            _ => throw new NotSupportedException(),
        };

        /// <summary>
        /// Materialises a snapshot. The GetDevices overloads instead return lazy queries that read
        /// the table when enumerated, so a rescan during that enumeration makes the SortedList
        /// enumerator throw.
        /// </summary>
        protected IList<DeviceDescriptionEx> GetDevicesInternal(PhysicalPort port) => SelectList(port).Values.Where((DeviceDescriptionEx desc) => desc.Available).ToList();

        public override IEnumerable<DeviceDescriptionInternal> GetDevices(PhysicalPort port) => SelectList(port).Values.Where((DeviceDescriptionEx desc) => desc.Available);

        /// <summary>
        /// Ordinal substring match on the indexed name. An empty filter matches every available
        /// description.
        /// </summary>
        public override IEnumerable<DeviceDescriptionInternal> GetDevices(string indexedFilter, PhysicalPort port) => SelectList(port).Values.Where((DeviceDescriptionEx description) => description.IndexedName.Contains(indexedFilter, StringComparison.Ordinal) && description.Available);

        public override bool TryGetDevice(string indexedName, PhysicalPort port, [NotNullWhen(true)] out DeviceDescriptionInternal? device)
        {
            // Entries hidden by the last rescan are reported as absent even though they are still
            // stored.
            if (SelectList(port).TryGetValue(indexedName, out DeviceDescriptionEx? description) && description.Available)
            {
                device = description;
                return true;
            }

            device = null;
            return false;
        }

        /// <summary>
        /// Rebuild the scripting driver structures.
        /// </summary>
        /// <param name="updated">If the structures were actually updated, this will be true. Otherwise, if no update was required,
        /// this will be false.</param>
        public override void ReGenerateDeviceIndex(out bool updated)
        {
            // Rescans only after the watcher has flagged a change; the protected overload below
            // rescans unconditionally.
            if (ReadAndResetReGenerateDeviceIndex())
            {
                ReGenerateDeviceIndexInternal(out updated);
            }
            else
            {
                updated = false;
            }
        }

        /// <summary>
        /// Snapshots each description's availability, clears it, and then lets the scan re-mark
        /// what it finds. For example, if a driver file was deleted, its description stays
        /// unavailable with PreviouslyAvailable true, so updated comes back true.
        /// </summary>
        protected override void ReGenerateDeviceIndexInternal(out bool updated)
        {
            using IDisposable lockRef = WaitCursor.EnableAndLock();
            IEnumerable<DeviceDescriptionEx> descriptions = serialDeviceList_.Values.Concat(ethernetDeviceList_.Values).Concat(infraRedDeviceList_.Values);
            foreach (DeviceDescriptionEx description in descriptions)
            {
                description.PreviouslyAvailable = description.Available;
                description.Available = false;
            }

            reGenerateIndexUpdate_ = false;
            // Any exception is logged here. Descriptions not reached before the failure stay
            // unavailable.
            try
            {
                DirectoryInfo folderInfo = new DirectoryInfo(folderPath_);
                if (recursiveSearch_)
                {
                    ScanFolderRecursive(folderInfo);
                }
                else
                {
                    ScanFolder(folderInfo);
                }
            }
            catch (Exception ex)
            {
                AppLog.Append("Driver scan throw exception [" + ex.Message + "]");
            }

            if (reGenerateIndexUpdate_)
            {
                updated = true;
                return;
            }

            descriptions = serialDeviceList_.Values.Concat(ethernetDeviceList_.Values).Concat(infraRedDeviceList_.Values);
            // Detects reloads that only toggled visibility, for example a description that was
            // hidden last time and was found again in this scan.
            updated = descriptions.Any((DeviceDescriptionEx description) => description.Available != description.PreviouslyAvailable);
        }

        /// <summary>
        /// Breadth-first walk. Hidden or system folders are skipped together with their whole
        /// subtree. Because the catch is outside the loop, one IOException drops every folder still
        /// queued.
        /// </summary>
        private void ScanFolderRecursive(DirectoryInfo folder)
        {
            try
            {
                Queue<DirectoryInfo> folderQueue = new Queue<DirectoryInfo>();
                folderQueue.Enqueue(folder);
                do
                {
                    folder = folderQueue.Dequeue();
                    foreach (DirectoryInfo child in folder.GetDirectories())
                    {
                        if ((child.Attributes & (FileAttributes.System | FileAttributes.Hidden)) == 0)
                        {
                            folderQueue.Enqueue(child);
                        }
                    }

                    ScanFolder(folder);
                }
                while (folderQueue.Count != 0);
            }
            catch (IOException ex)
            {
                AppLog.Append("Driver scan throw exception [" + ex.Message + "]");
            }
        }

        /// <summary>
        /// Hidden or system files are skipped. Here the catch mainly covers GetFiles failing for
        /// this folder, since ScanFile catches its own IOExceptions.
        /// </summary>
        private void ScanFolder(DirectoryInfo folder)
        {
            try
            {
                foreach (FileInfo file in folder.GetFiles())
                {
                    if ((file.Attributes & (FileAttributes.System | FileAttributes.Hidden)) == 0)
                    {
                        ScanFile(file);
                    }
                }
            }
            catch (IOException ex)
            {
                AppLog.Append("Driver scan throw exception [" + ex.Message + "]");
            }
        }

        /// <summary>
        /// Any other extension is ignored without logging. A file that fails to parse adds nothing,
        /// so descriptions it defined earlier stay unavailable after this scan.
        /// </summary>
        private void ScanFile(FileInfo file)
        {
            try
            {
                string extension = file.Extension;
                if (extension.Length == 0)
                {
                    return;
                }

                // Upper-cases the extension into a stack buffer so the comparison ignores case;
                // for example ".Ndrv" becomes ".NDRV". ToUpperInvariant returns -1 only if the
                // buffer is too small.
                Span<char> extensionBuffer = stackalloc char[extension.Length * 4];
                int extensionLength = Path.GetExtension(extension.AsSpan()).ToUpperInvariant(extensionBuffer);
                if (extensionLength < 0)
                {
                    throw new InvalidOperationException();
                }

                ReadOnlySpan<char> extensionUpper = extensionBuffer.Slice(0, extensionLength);
                if (extensionUpper.Equals(".NDRV", StringComparison.Ordinal))
                {
                    if (DriverParser.ScanDriver(file, out IReadOnlyCollection<string> models, out string manufacturer, out string variant, out PhysicalPort port, out string category))
                    {
                        ImportDevices(file, models, manufacturer, variant, port, category);
                    }
                    else
                    {
                        AppLog.Append("Driver scan unable to parse [" + file.FullName + "]");
                    }
                }
                else if (extensionUpper.Equals(".DSL", StringComparison.Ordinal))
                {
                    if (LegacyDriverParser.ScanDriver(file, out IReadOnlyCollection<string> models, out string manufacturer, out PhysicalPort port, out string category))
                    {
                        ImportDevices(file, models, manufacturer, string.Empty, port, category);
                    }
                    else
                    {
                        AppLog.Append("Driver scan unable to parse [" + file.FullName + "]");
                    }
                }
            }
            catch (IOException ex)
            {
                AppLog.Append("Driver scan throw exception [" + ex.Message + "]");
            }
        }

        private void ImportDevices(FileInfo file, IReadOnlyCollection<string> models, string manufacturer, string variant, PhysicalPort port, string category)
        {
            // Turns the full path into a path relative to folderPath_. For example, with
            // folderPath_ "C:\Drivers" and file "C:\Drivers\a\x.ndrv" this gives "\a\x.ndrv", and
            // GetSourceFilePath rebuilds the full path. This assumes the file lies under
            // folderPath_.
            string location = file.FullName[folderPath_.Length..];
            foreach (string model in models)
            {
                // Every model in one file shares its manufacturer, variant, port, category and
                // location.
                ImportDevice(location, model, manufacturer, variant, port, category);
            }
        }

        private void ImportDevice(string location, string model, string manufacturer, string variant, PhysicalPort port, string category)
        {
            DeviceKey deviceKey = new DeviceKey(model, manufacturer, variant, port);
            // Because availability was cleared before the scan, the first file seen for a key in a
            // scan claims it. Later files with the same key take the warning branch, so which file
            // wins depends on enumeration order.
            if (TryGetDeviceDescription(deviceKey, out int index, out DeviceDescriptionEx? description))
            {
                if (description.Available)
                {
                    // duplicate with an already mounted driver, multiple definitions can't exist
                    // ignore new definition
                    EmitDuplicateDriverWarning(description, location);
                }
                else if (description.Matches(deviceKey, category, location))
                {
                    // duplicate with a singular driver, driver has simply been reloaded
                    description.Available = true;
                }
                else
                {
                    // duplicate with an obsolete driver
                    // replace obsolete definition with a new one
                    ReplaceDeviceDescription(index, new DeviceDescriptionEx(deviceKey, category, location));
                    reGenerateIndexUpdate_ = true;
                }
            }
            else
            {
                // no duplicate, create new definition
                AddDeviceDescription(new DeviceDescriptionEx(deviceKey, category, location));
                reGenerateIndexUpdate_ = true;
            }
        }

        /// <summary>
        /// The returned index is -1 when the key is missing, and description is then null.
        /// </summary>
        private bool TryGetDeviceDescription(DeviceKey deviceKey, out int index, [NotNullWhen(true)] out DeviceDescriptionEx? description)
        {
            PhysicalPort port = deviceKey.Port;
            SortedList<string, DeviceDescriptionEx> list = SelectList(port);
            string indexedName = DeviceDriverLibrary.CreateIndexedName(deviceKey.Name);
            index = list.IndexOfKey(indexedName);
            if (index != -1)
            {
                description = list.Values[index];
                return true;
            }

            description = null;
            return false;
        }

        /// <summary>
        /// Stores the new instance under its own indexed name through the indexer and marks it
        /// available.
        /// </summary>
        private void ReplaceDeviceDescription(int index, DeviceDescriptionEx description)
        {
            PhysicalPort port = description.Port;
            SortedList<string, DeviceDescriptionEx> list = SelectList(port);
            description.Available = true;
            string key = description.IndexedName;
            list[key] = description;
        }

        /// <summary>
        /// SortedList.Add throws ArgumentException on an existing key. ImportDevice adds only after
        /// the lookup has missed.
        /// </summary>
        private void AddDeviceDescription(DeviceDescriptionEx description)
        {
            PhysicalPort port = description.Port;
            SortedList<string, DeviceDescriptionEx> list = SelectList(port);
            description.Available = true;
            string key = description.IndexedName;
            list.Add(key, description);
        }

        private static void EmitDuplicateDriverWarning(DeviceDescriptionEx originalDescription, string duplicateLocation)
        {
            AppLog.Append("Duplicate driver found for " + originalDescription.Name + ", original location \"" + originalDescription.Location + "\", duplicate location \"" + duplicateLocation + "\"");
        }

        /// <summary>
        /// Path.Join adds a separator only when neither part supplies one, so locations with or
        /// without a leading separator both join correctly.
        /// </summary>
        public override string GetSourceFilePath(string location) => Path.Join(folderPath_, location);

        /// <summary>
        /// Returns the 16-byte MD5 hash of the file contents. On an IOException, such as the file
        /// being missing, it logs and returns an empty array. Exceptions of other types propagate.
        /// </summary>
        public override byte[] GetSourceSignature(string location)
        {
            try
            {
                using MD5 hashAlgorithm = MD5.Create();
                using FileStream source = File.OpenRead(GetSourceFilePath(location));
                return hashAlgorithm.ComputeHash(source);
            }
            catch (IOException ex)
            {
                AppLog.Append("Driver parsing throw exception [" + ex.Message + "]");
            }

            return Array.Empty<byte>();
        }

        /// <summary>
        /// The caller owns the returned stream and must dispose it. The result is null if opening
        /// fails with an IOException.
        /// </summary>
        public override Stream? GetSource(string location)
        {
            try
            {
                return File.OpenRead(GetSourceFilePath(location));
            }
            catch (IOException ex)
            {
                AppLog.Append("Driver parsing throw exception [" + ex.Message + "]");
            }

            return null;
        }

        /// <summary>
        /// Reading this clears the flag and re-enables the watcher, even if no rescan has happened
        /// yet.
        /// </summary>
        public override void GetDeviceDriversStatus(out bool updated)
        {
            updated = ReadAndResetFilesystemChanged();
        }

        /// <summary>
        /// Stops watcher events; after this, reading a set flag throws.
        /// </summary>
        protected override void DisposeManaged()
        {
            if (watcher_ != null)
            {
                watcher_.Dispose();
                watcher_ = null;
            }

            base.DisposeManaged();
        }

        /// <summary>
        /// Read-and-clear. Re-enabling events here reopens the watcher that OnFileSystemChanged
        /// switched off.
        /// </summary>
        private bool ReadAndResetFilesystemChanged()
        {
            if (!filesystemChanged_)
            {
                return false;
            }

            if (watcher_ == null)
            {
                throw new InvalidOperationException();
            }

            filesystemChanged_ = false;
            watcher_.EnableRaisingEvents = true;
            return true;
        }

        private bool ReadAndResetReGenerateDeviceIndex()
        {
            if (!reGenerateModelIndex_)
            {
                return false;
            }

            if (watcher_ == null)
            {
                throw new InvalidOperationException();
            }

            reGenerateModelIndex_ = false;
            watcher_.EnableRaisingEvents = true;
            return true;
        }

        /// <summary>
        /// Throws if a watcher already exists or the source is disposed, so at most one watcher
        /// exists. Subfolders are watched in both search modes; the handlers decide which events
        /// matter.
        /// </summary>
        private void WatchFolderPath()
        {
            if (watcher_ != null || Disposed)
            {
                throw new InvalidOperationException();
            }

            filesystemChanged_ = false;
            reGenerateModelIndex_ = false;
            watcher_ = new FileSystemWatcher(folderPath_)
            {
                NotifyFilter = (NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.CreationTime),
            };

            watcher_.Changed += OnWatcherEvent;
            watcher_.Created += OnWatcherCreatedEvent;
            watcher_.Deleted += OnWatcherDeletedEvent;
            watcher_.Renamed += OnWatcherRenamedEvent;
            watcher_.IncludeSubdirectories = true;
            watcher_.EnableRaisingEvents = true;
        }

        /// <summary>
        /// New folders are ignored; files created inside them raise their own events. If the path
        /// is gone before GetAttributes runs, the exception is swallowed and the event is lost.
        /// </summary>
        private void OnWatcherCreatedEvent(object sender, FileSystemEventArgs e)
        {
            try
            {
                string path = e.FullPath;
                if (!IsFolder(path) && IsDeviceDriverFile(path))
                {
                    InvokeOnFileSystemChanged();
                }
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// A deleted path can no longer be inspected. In recursive mode, any deletion counts
        /// because it may have been a folder holding drivers; otherwise only driver-extension paths
        /// count.
        /// </summary>
        private void OnWatcherDeletedEvent(object sender, FileSystemEventArgs e)
        {
            try
            {
                string path = e.FullPath;
                if (recursiveSearch_ || IsDeviceDriverFile(path))
                {
                    InvokeOnFileSystemChanged();
                }
            }
            catch
            {
                // ignore
            }
        }

        private void OnWatcherRenamedEvent(object sender, RenamedEventArgs e)
        {
            try
            {
                string path = e.FullPath;
                // In recursive mode a renamed folder can bring drivers in or out of the scanned
                // tree. Otherwise only a rename whose old or new name has a driver extension counts.
                if (IsDeviceDriverFile(e.OldFullPath) || (recursiveSearch_ && IsFolder(path)) || IsDeviceDriverFile(path))
                {
                    InvokeOnFileSystemChanged();
                }
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Content and timestamp changes to driver files request a rescan.
        /// </summary>
        private void OnWatcherEvent(object sender, FileSystemEventArgs e)
        {
            if (e.ChangeType != WatcherChangeTypes.Changed)
            {
                return;
            }

            try
            {
                string path = e.FullPath;
                if (IsDeviceDriverFile(path))
                {
                    InvokeOnFileSystemChanged();
                }
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// File.GetAttributes throws if the path no longer exists; callers swallow that.
        /// </summary>
        private static bool IsFolder(string path)
        {
            FileAttributes attributes = File.GetAttributes(path);
            return attributes.HasFlag(FileAttributes.Directory);
        }

        /// <summary>
        /// The buffer is four times the path length, and the extension is never longer than the
        /// path, so the negative case is not expected. For example, "b.dsl" gives ".DSL", which
        /// matches, while "b.dsl.bak" gives ".BAK", which does not.
        /// </summary>
        private static bool IsDeviceDriverFile(string path)
        {
            Span<char> extension = stackalloc char[path.Length * 4];
            int extensionLength = Path.GetExtension(path.AsSpan()).ToUpperInvariant(extension);
            if (extensionLength < 0)
            {
                throw new InvalidOperationException();
            }

            ReadOnlySpan<char> name = extension.Slice(0, extensionLength);
            return name.Equals(".NDRV", StringComparison.Ordinal) || name.Equals(".DSL", StringComparison.Ordinal);
        }

        /// <summary>
        /// FileSystemWatcher raises events on thread-pool threads. Invoke blocks until the flag
        /// update has run on the dispatcher thread.
        /// </summary>
        private void InvokeOnFileSystemChanged()
        {
            Application.Current.Dispatcher.Invoke(OnFileSystemChanged);
        }

        /// <summary>
        /// Forces both flags as if a driver file had changed. It expects Initialise to have created
        /// the watcher.
        /// </summary>
        public void SetFileSystemChanged()
        {
            OnFileSystemChanged();
        }

        private void OnFileSystemChanged()
        {
            // Switching the watcher off turns a burst of changes into one pending flag. Events
            // raised while it is off are not delivered, but the next rescan still sees the current
            // files.
            watcher_!.EnableRaisingEvents = false;
            filesystemChanged_ = true;
            reGenerateModelIndex_ = true;
        }

        /// <summary>
        /// A new instance starts available and not previously available, so a freshly added or
        /// replaced entry always counts as a change.
        /// </summary>
        protected class DeviceDescriptionEx : DeviceDescriptionInternal
        {
            public DeviceDescriptionEx(DeviceKey key, string category, string location) : base(key, category, location)
            {
                Available = true;
                PreviouslyAvailable = false;
            }

            public bool Available { get; set; }

            public bool PreviouslyAvailable { get; set; }
        }
    }
}
