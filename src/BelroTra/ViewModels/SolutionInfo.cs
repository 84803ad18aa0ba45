using System.IO;
using WpfFramework.Utilities;

namespace BelroTra.ViewModels;

/// <summary>
/// Where a solution file lives: its folder, its name and the file itself. Two infos are equal when
/// they name the same file, so the recent list holds a solution once.
/// </summary>
internal sealed class SolutionInfo : IEquatable<SolutionInfo>
{
    public const string Extension = ".nsln";

    /// <summary>
    /// The location may be relative to the app folder (".\...").
    /// </summary>
    public SolutionInfo(string locationPath, string name)
        : this(Path.Join(AppFolderPath.MakeAbsolute(locationPath, checkExists: true), MakeSolutionPath(name)))
    {
    }

    public SolutionInfo(string solutionPath)
        : this(new AppFolderPath(solutionPath))
    {
    }

    public SolutionInfo(AppFolderPath solutionFile)
    {
        SolutionFile = solutionFile;
        Name = Path.GetFileNameWithoutExtension(solutionFile.AbsolutePath);
        Location = new AppFolderPath(Path.GetDirectoryName(solutionFile.AbsolutePath) ?? string.Empty);
    }

    public static string MakeSolutionPath(string name)
        => name + Extension;

    public string Name { get; }

    public AppFolderPath Location { get; }

    public AppFolderPath SolutionFile { get; }

    public bool SolutionExists => File.Exists(SolutionFile.AbsolutePath);

    /// <summary>
    /// Opens the file for reading and writing and keeps others from writing it while the stream is
    /// open; truncate creates the file anew.
    /// </summary>
    public FileStream CreateStream(bool truncate)
        => new(SolutionFile.AbsolutePath, truncate ? FileMode.Create : FileMode.Open, FileAccess.ReadWrite,
            FileShare.Read);

    public bool Equals(SolutionInfo? other)
        => other is not null && SolutionFile.Matches(other.SolutionFile);

    public override bool Equals(object? obj)
        => Equals(obj as SolutionInfo);

    public override int GetHashCode()
        => StringComparer.OrdinalIgnoreCase.GetHashCode(SolutionFile.RelativePath ?? string.Empty);

    public override string ToString()
        => Name;
}
