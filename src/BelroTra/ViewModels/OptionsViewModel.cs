/*
 * Wraps the application settings as the user's options. The recent locations and solutions are
 * read into lists once, with a single default location when none are stored. Adding to a recent
 * list moves the item to the front, trims the list to ten and writes the whole list back as
 * relative paths. Licensed device ids are only ever appended, each once. The other options go
 * through Set, which writes and saves only when the value changes.
 */
using System.Collections.Specialized;
using BelroTra.Properties;
using WpfFramework.Utilities;

namespace BelroTra.ViewModels;

/// <summary>
/// The user's options, kept in the user settings. Every change is saved at once, since the program
/// may end through Environment.Exit without reaching Flush.
/// </summary>
internal sealed class OptionsViewModel
{
    private const int MaxRecentItems = 10;
    private const string DefaultLocation = @".\Solutions";

    private readonly Settings settings_ = Settings.Default;
    private readonly List<AppFolderPath> recentLocations_;
    private readonly List<SolutionInfo> recentSolutions_;

    public OptionsViewModel()
    {
        // Only a null stored list gives the default location; an empty stored list stays empty.
        recentLocations_ = (settings_.RecentLocations?.Cast<string>() ?? [DefaultLocation])
            .Select(location => new AppFolderPath(location)).ToList();
        recentSolutions_ = (settings_.RecentSolutions?.Cast<string>() ?? [])
            .Select(path => new SolutionInfo(path)).ToList();
    }

    /// <summary>
    /// Most recent first.
    /// </summary>
    public IReadOnlyList<AppFolderPath> RecentLocations => recentLocations_;

    public void AddRecentLocation(AppFolderPath location)
    {
        // Every entry that Matches the new location is removed, so the location appears once, at
        // the front.
        recentLocations_.RemoveAll(recent => recent.Matches(location));
        recentLocations_.Insert(0, location);
        // A single insert can overshoot by one at most, so dropping index 10 keeps ten; with ten
        // stored, adding an eleventh drops the oldest.
        if (recentLocations_.Count > MaxRecentItems)
            recentLocations_.RemoveAt(MaxRecentItems);
        // Stored as relative paths, which the constructor turns back into AppFolderPath values.
        settings_.RecentLocations = ToCollection(recentLocations_.Select(recent => recent.RelativePath));
        Flush();
    }

    /// <summary>
    /// Most recent first; a solution is listed once.
    /// </summary>
    public IReadOnlyList<SolutionInfo> RecentSolutions => recentSolutions_;

    public void AddRecentSolution(SolutionInfo solution)
    {
        // Remove uses SolutionInfo equality, which compares the solution files, and removes the
        // first match.
        recentSolutions_.Remove(solution);
        recentSolutions_.Insert(0, solution);
        if (recentSolutions_.Count > MaxRecentItems)
            recentSolutions_.RemoveAt(MaxRecentItems);
        settings_.RecentSolutions = ToCollection(recentSolutions_.Select(recent => recent.SolutionFile.RelativePath));
        Flush();
    }

    /// <summary>
    /// False when no ids have been stored yet.
    /// </summary>
    public bool ContainsLicensedDeviceId(string deviceId)
        => settings_.LicensedDeviceIds?.Contains(deviceId) == true;

    public void AddLicensedDeviceId(string deviceId)
    {
        if (ContainsLicensedDeviceId(deviceId))
            return;
        // The collection is created on the first id and assigned back so that the settings hold
        // it.
        var ids = settings_.LicensedDeviceIds ?? new StringCollection();
        ids.Add(deviceId);
        settings_.LicensedDeviceIds = ids;
        Flush();
    }

    public bool DriverDeveloper
    {
        get => settings_.DriverDeveloper;
        set => Set(settings_.DriverDeveloper, value, v => settings_.DriverDeveloper = v);
    }

    public bool EnableDFU => settings_.EnableDFU;

    public bool WindowMaximized
    {
        get => settings_.WindowMaximized;
        set => Set(settings_.WindowMaximized, value, v => settings_.WindowMaximized = v);
    }

    /// <summary>
    /// The sizes are NaN while unset.
    /// </summary>
    public double WindowHeight
    {
        get => settings_.WindowHeight;
        set => Set(settings_.WindowHeight, value, v => settings_.WindowHeight = v);
    }

    public double WindowWidth
    {
        get => settings_.WindowWidth;
        set => Set(settings_.WindowWidth, value, v => settings_.WindowWidth = v);
    }

    public double EditorTopHeight
    {
        get => settings_.EditorTopHeight;
        set => Set(settings_.EditorTopHeight, value, v => settings_.EditorTopHeight = v);
    }

    public double EditorBottomHeight
    {
        get => settings_.EditorBottomHeight;
        set => Set(settings_.EditorBottomHeight, value, v => settings_.EditorBottomHeight = v);
    }

    public double EditorTopLeftWidth
    {
        get => settings_.EditorTopLeftWidth;
        set => Set(settings_.EditorTopLeftWidth, value, v => settings_.EditorTopLeftWidth = v);
    }

    public double EditorTopRightWidth
    {
        get => settings_.EditorTopRightWidth;
        set => Set(settings_.EditorTopRightWidth, value, v => settings_.EditorTopRightWidth = v);
    }

    public double EditorBottomLeftWidth
    {
        get => settings_.EditorBottomLeftWidth;
        set => Set(settings_.EditorBottomLeftWidth, value, v => settings_.EditorBottomLeftWidth = v);
    }

    public double EditorBottomRightWidth
    {
        get => settings_.EditorBottomRightWidth;
        set => Set(settings_.EditorBottomRightWidth, value, v => settings_.EditorBottomRightWidth = v);
    }

    public void Flush()
        => settings_.Save();

    private void Set<T>(T current, T value, Action<T> store)
    {
        // Equality uses the type's own Equals, so for the sizes NaN equals NaN and setting an
        // unset size to NaN saves nothing.
        if (EqualityComparer<T>.Default.Equals(current, value))
            return;
        store(value);
        Flush();
    }

    private static StringCollection ToCollection(IEnumerable<string> items)
    {
        var collection = new StringCollection();
        // ToArray reads the items before the collection is filled.
        collection.AddRange(items.ToArray());
        return collection;
    }
}
