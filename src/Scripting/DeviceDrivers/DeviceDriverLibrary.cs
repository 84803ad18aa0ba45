/*
 * Keeps one process-wide registry of device-driver sources and turns a device name and port into a
 * driver. Create makes the single instance once and Instance reads it back. The instance starts
 * with either a core source or a developer source, and user folder sources can be pushed on top of
 * it. Single lookups search from the newest source to the oldest, so later sources override
 * earlier ones. Listings merge every source's device stream into one sorted sequence with
 * duplicates dropped. A found description becomes a driver chosen by file extension, and an empty
 * default driver is used when nothing matches.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using CommunityToolkit.HighPerformance.Buffers;
using Scripting.DeviceClients;
using Scripting.Utilities;

namespace Scripting.DeviceDrivers;

internal sealed class DeviceDriverLibrary
{
    /// <summary>
    /// Set only by Create, so at most one library exists per process.
    /// </summary>
    private static DeviceDriverLibrary? instance_;

    /// <summary>
    /// Throws until Create has been called.
    /// </summary>
    public static DeviceDriverLibrary Instance =>
        instance_ ?? throw new InvalidOperationException();

    public static DeviceDriverLibrary Create(LibraryMode mode,
        bool cloneDrivers = false)
    {
        // A second Create call throws instead of replacing the existing library and its sources.
        if (instance_ != null)
            throw new InvalidOperationException();

        return instance_ = new DeviceDriverLibrary(mode, cloneDrivers);
    }

    /// <summary>
    /// Stack of sources whose index 0 is the base source from the constructor. Lookups treat higher
    /// indices as taking precedence.
    /// </summary>
    private readonly List<DeviceDriverSource> sources_ = new();
    private readonly CoreDeviceDriverSource? coreSource_;
    private readonly DeveloperDeviceDriverSource? developerSource_;

    /// <summary>
    /// Exactly one of coreSource_ and developerSource_ is set, depending on the mode. That one
    /// source becomes sources_[0].
    /// </summary>
    private DeviceDriverLibrary(LibraryMode mode, bool cloneDrivers = false)
    {
        DevelopmentMode = mode == LibraryMode.Development;

        // Cloning runs before any source is initialised, so the developer source can index the
        // freshly cloned files.
        if (cloneDrivers)
            CloneDriverRepositry();

        if (!DevelopmentMode)
        {
            coreSource_ = new CoreDeviceDriverSource();
            coreSource_.Initialise();

            sources_.Add(coreSource_);
        }
        else
        {
            developerSource_ = new DeveloperDeviceDriverSource();
            developerSource_.Initialise();

            sources_.Add(developerSource_);
        }
    }

    public bool DevelopmentMode { get; }

    /// <summary>
    /// Null outside development mode, because developerSource_ is only created in that mode.
    /// </summary>
    public string? DevelopmentFolder =>
        developerSource_?.GetFolderPath();

    private static void CloneDriverRepositry()
        => DeveloperDeviceDriverSource.GitClone();

    /// <summary>
    /// This method and the other repository methods below need development mode. Otherwise they
    /// throw InvalidOperationException.
    /// </summary>
    public string DriveRepositryStatus()
    {
        if (developerSource_ == null)
            throw new InvalidOperationException();

        return developerSource_.GitStatus();
    }

    public string DriverRepositryPull()
    {
        if (developerSource_ == null)
            throw new InvalidOperationException();

        return developerSource_.GitPull();
    }

    public string CreateCoreLibrary()
    {
        if (developerSource_ == null)
            throw new InvalidOperationException();

        return developerSource_.CreateLibrary();
    }

    public void PushDriverSource(string folderPath)
    {
        // The source is indexed before it is pushed, so it can be searched as soon as it is on the
        // stack.
        var source = new UserDeviceDriverSource(folderPath);
        source.Initialise();

        sources_.Add(source);
    }

    public void PopDriverSource()
    {
        var index = sources_.Count - 1;
        // Index 0 holds the base source, so popping never removes it. With only the base source
        // present, the call does nothing.
        if (index <= 0)
            return;

        var driverSource = sources_[index];
        sources_.RemoveAt(index);

        driverSource.Dispose();
    }

    public void RemoveDriverSource(string folderPath)
    {
        // Nothing happens when no file source has this exact folder path.
        var source = GetDriverSource(folderPath);
        if (source == null)
            return;

        _ = sources_.Remove(source);
        source.Dispose();
    }

    public void InvalidateDriverSource(ReadOnlySpan<char> folderPath)
        => GetDriverSource(folderPath)?.SetFileSystemChanged();

    /// <summary>
    /// Compares paths ordinally and exactly, so different case or a trailing separator does not
    /// match. The first matching file source from the bottom of the stack is returned, or null if
    /// none matches.
    /// </summary>
    private FileDeviceDriverSource? GetDriverSource(ReadOnlySpan<char> folderPath)
    {
        foreach (var source in sources_)
        {
            if (source is FileDeviceDriverSource fileSource &&
                folderPath.Equals(fileSource.GetFolderPath(), StringComparison.Ordinal))
            {
                return fileSource;
            }
        }

        return null;
    }

    /// <summary>
    /// Indexed names are invariant upper case, so "Acme tv" and "ACME TV" index the same.
    /// </summary>
    public static string CreateIndexedName(string name)
        => name.ToUpperInvariant();

    public static string CreateIndexedName(ReadOnlySpan<char> name)
    {
        // Four output chars per input char leaves room for any growth when upper-casing. A -1
        // result means the buffer was too small.
        Span<char> indexedName = stackalloc char[name.Length * 4];
        var indexedNameLength = name.ToUpperInvariant(indexedName);
        if (indexedNameLength == -1)
            throw new InvalidOperationException(); // Internal Error

        return new string(indexedName[..indexedNameLength]);
    }

    /// <summary>
    /// The caller supplies the buffer. A buffer shorter than the upper-cased result throws.
    /// </summary>
    public static int CreateIndexedName(ReadOnlySpan<char> name, Span<char> indexedName)
    {
        var indexedNameLength = name.ToUpperInvariant(indexedName);
        if (indexedNameLength == -1)
            throw new InvalidOperationException(); // Internal Error

        return indexedNameLength;
    }

    public IEnumerable<DeviceDescription> GetDevices(PhysicalPort port)
    {
        var count = sources_.Count;
        // One enumerator is taken from each source, in stack order. The merge below is lazy, so no
        // source is advanced until the result is enumerated.
        var iters = new IEnumerator<DeviceDescriptionInternal>[count];

        for (var iii = 0; iii < count; ++iii)
            iters[iii] = sources_[iii].GetDevices(port).GetEnumerator();

        return GetDevices(iters);
    }

    public IEnumerable<DeviceDescription> GetDevices(
        ReadOnlySpan<char> filter, PhysicalPort port)
    {
        // The filter is upper-cased once so every source compares it in indexed form.
        var indexedFilter = CreateIndexedName(filter);

        var count = sources_.Count;
        var iters = new IEnumerator<DeviceDescriptionInternal>[count];

        for (var iii = 0; iii < count; ++iii)
            iters[iii] = sources_[iii].GetDevices(indexedFilter, port).GetEnumerator();

        return GetDevices(iters);
    }

    /// <summary>
    /// Merges the per-source streams, relying on each stream being in ordinal IndexedName order.
    /// Each round yields the smallest current name and skips equal names from other sources. For a
    /// duplicate name, the entry from the lowest-index source is the one yielded. Example: [A, C]
    /// and [B, C] yield A, then B, then C. In the last round, the second C is skipped and the first
    /// is returned.
    /// </summary>
    private static IEnumerable<DeviceDescription> GetDevices(
        IEnumerator<DeviceDescriptionInternal>[] iters)
    {
        var iterCount = iters.Length;
        // Records which enumerators still hold a Current value. An exhausted enumerator is never
        // read again.
        var iterValid = new bool[iterCount];

        for (var iii = 0; iii < iterCount; ++iii)
            iterValid[iii] = iters[iii].MoveNext();

        while (true)
        {
            var first = -1;
            DeviceDescriptionInternal? value = null;

            for (var iii = 0; iii < iterCount; ++iii)
            {
                if (!iterValid[iii])
                    continue;

                if (value == null)
                {
                    first = iii;
                    value = iters[iii].Current;
                }
                else
                {
                    var current = iters[iii].Current;
                    var comparison = string.Compare(current.IndexedName,
                        value.IndexedName, StringComparison.Ordinal);

                    if (comparison < 0)
                    {
                        first = iii;
                        value = current;
                    }
                    else if (comparison == 0)
                    {
                        iterValid[iii] = iters[iii].MoveNext();
                    }
                }
            }

            // No valid enumerator remained, so every source is exhausted.
            if (value == null)
                break;

            // The winner is advanced before yielding, so the next round starts from its next
            // entry.
            iterValid[first] = iters[first].MoveNext();
            yield return value;
        }
    }

    /// <summary>
    /// indexedName must already be in indexed form (see CreateIndexedName). Searching newest to
    /// oldest means a pushed user source overrides the base source.
    /// </summary>
    public bool TryGetDevice(
        string indexedName, PhysicalPort port,
        [NotNullWhen(true)] out DeviceDescription? device)
    {
        foreach (var source in Enumerable.Reverse(sources_))
        {
            if (source.TryGetDevice(indexedName, port, out var description))
            {
                device = description;
                return true;
            }
        }

        device = null;
        return false;
    }

    public void ReGenerateDeviceIndex(out bool updated)
    {
        updated = false;

        // Every source is regenerated without stopping early. updated is true if any source
        // reported a change.
        foreach (var source in sources_)
        {
            source.ReGenerateDeviceIndex(out var sourceUpdated);
            if (sourceUpdated)
                updated = true;
        }
    }

    public void ReGenerateDeviceIndex(string folderPath, out bool updated)
    {
        updated = false;
        // updated stays false when no file source has this folder path.
        GetDriverSource(folderPath)?.ReGenerateDeviceIndex(out updated);
    }

    public DeviceDriver GetDeviceDriver(DeviceKey deviceKey)
    {
        // The key's name is indexed first so it matches the form the sources store.
        var indexedName = CreateIndexedName(deviceKey.Name);
        var port = deviceKey.Port;

        foreach (var source in Enumerable.Reverse(sources_))
        {
            if (source.TryGetDevice(indexedName, port, out var description))
                return GetDeviceDriver(source, description);
        }

        // An unknown device still gets a usable empty driver rather than an error.
        return CreateDefaultDeviceDriver(deviceKey);
    }

    private DeviceDriver GetDeviceDriver(
        DeviceDriverSource source, DeviceDescriptionInternal description)
    {
        var location = description.Location;

        // The extension is upper-cased so ".ndrv" and ".NDRV" both select the same parser.
        Span<char> uppercasedExt = stackalloc char[location.Length * 4];
        var extLength = Path.GetExtension(location.AsSpan())
            .ToUpperInvariant(uppercasedExt);
        if (extLength < 0)
            throw new InvalidOperationException();

        ReadOnlySpan<char> ext = uppercasedExt[..extLength];
        if (ext.Equals(".NDRV", StringComparison.Ordinal))
            return CreateDeviceDriver(source, description);

        if (ext.Equals(".DSL", StringComparison.Ordinal))
            return CreateLegacyDeviceDriver(source, description);

        // A location with no extension, or any other extension, throws.
        throw new InvalidOperationException();
    }

    private static DeviceDriver CreateDeviceDriver(
        DeviceDriverSource source, DeviceDescriptionInternal description)
    {
        var location = description.Location;
        // The stream stays open while the parser reads it and is disposed when this method
        // returns. A missing stream falls back to the default driver.
        using var stream = source.GetSource(location);
        if (stream == null)
            return CreateDefaultDeviceDriver(description.Key);

        return DriverParser.CreateDeviceDriver(description, source.GetSourceFilePath(location),
            source.GetSourceSignature(location), stream);
    }

    private static DeviceDriver CreateLegacyDeviceDriver(
        DeviceDriverSource source, DeviceDescriptionInternal description)
    {
        var location = description.Location;
        using var stream = source.GetSource(location);
        if (stream == null)
            return CreateDefaultDeviceDriver(description.Key);

        return LegacyDriverParser.CreateDeviceDriver(description, source.GetSourceFilePath(location),
            source.GetSourceSignature(location), stream);
    }

    public void GetDeviceDriversStatus(out bool updated)
    {
        updated = false;

        // Asks every source, without stopping early. updated is true if any source reported a
        // change.
        foreach (var source in sources_)
        {
            source.GetDeviceDriversStatus(out var sourceUpdated);
            if (sourceUpdated)
                updated = true;
        }
    }

    public void GetDeviceDriversStatus(string folderPath, out bool updated)
    {
        updated = false;

        GetDriverSource(folderPath)?.GetDeviceDriversStatus(out updated);
    }

    /// <summary>
    /// Chooses the default client definition by port. Any port other than serial, ethernet or
    /// infra-red throws NotSupportedException.
    /// </summary>
    private static DeviceDriver CreateDefaultDeviceDriver(DeviceKey device)
    {
        if (device.Port == PhysicalPort.Serial)
            return DeviceDriver.Empty(device, SerialClientDefinition.Default);

        if (device.Port == PhysicalPort.Ethernet)
            return DeviceDriver.Empty(device, EthernetClientDefinition.Default);

        if (device.Port == PhysicalPort.InfraRed)
            return DeviceDriver.Empty(device, InfraRedClientDefinition.Default);

        throw new NotSupportedException();
    }
}

/// <summary>
/// Base for driver sources, with a standard dispose pattern. Initialise builds the device index
/// once through ReGenerateDeviceIndexInternal.
/// </summary>
internal abstract class DeviceDriverSource : IDisposable
{
    private bool disposed_;

    public abstract IEnumerable<DeviceDescriptionInternal> GetDevices(
        PhysicalPort port);

    public abstract IEnumerable<DeviceDescriptionInternal> GetDevices(
        string indexedFilter, PhysicalPort port);

    public abstract bool TryGetDevice(string indexedName, PhysicalPort port,
        [NotNullWhen(true)] out DeviceDescriptionInternal? device);

    protected abstract void ReGenerateDeviceIndexInternal(out bool updated);
    public abstract string GetSourceFilePath(string location);
    public abstract byte[] GetSourceSignature(string location);
    public abstract Stream? GetSource(string location);
    public abstract void GetDeviceDriversStatus(out bool updated);

    protected DeviceDriverSource()
    { }

    public virtual void Initialise()
    {
        ReGenerateDeviceIndexInternal(out _);
    }

    protected bool Disposed => disposed_;

    protected virtual void DisposeManaged()
    { }

    protected virtual void DisposeUnmanaged()
    { }

    /// <summary>
    /// disposed_ makes repeated calls harmless. Managed cleanup runs only on an explicit Dispose,
    /// never from the finalizer.
    /// </summary>
    private void Dispose(bool disposing)
    {
        if (disposed_)
            return;

        if (disposing)
            DisposeManaged();

        DisposeUnmanaged();
        disposed_ = true;
    }

    public void Dispose()
    {
        Dispose(true);
        // Suppressing the finalizer after explicit disposal stops cleanup from running a second
        // time.
        GC.SuppressFinalize(this);
    }

    ~DeviceDriverSource()
    {
        // Do not change it. Put cleanup code in Dispose(bool disposing) above.
        Dispose(false);
    }

    /// <summary>
    /// Public entry point that subclasses may override, while Initialise keeps calling the internal
    /// form directly.
    /// </summary>
    public virtual void ReGenerateDeviceIndex(out bool updated)
    {
        ReGenerateDeviceIndexInternal(out updated);
    }
}
