/*
 * Represents a file path in absolute form and in a relative form where a leading AppFolder folder
 * is replaced by ".\". The static helpers convert between the two forms either against AppFolder's
 * folders or against a given base folder. Conversions involving AppFolder need it to have been
 * created first, since its accessors throw otherwise.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace WpfFramework.Utilities;

internal readonly struct AppFolderPath : IEquatable<AppFolderPath> {
  public const string RelativePathPrefix = @".\";

  /// <summary>
  /// Null or empty gives default, whose two paths are both null; anything else is resolved and
  /// relativized against AppFolder.
  /// </summary>
  public static AppFolderPath Create(string? path, bool includePersonal = true) => path is
      null ||
      path.Length == 0
      ? default
      : new AppFolderPath(path, includePersonal);

  public AppFolderPath(ReadOnlySpan<char> path, bool includePersonal = true)
      : this(new string(path), includePersonal) {
  }

  /// <summary>
  /// Accepts either form: a ".\" path is resolved for AbsolutePath, and RelativePath comes from the
  /// argument as given, so a ".\" argument is kept unchanged.
  /// </summary>
  public AppFolderPath(string path, bool includePersonal = true) {
    absolutePath_ = MakeAbsolute(path, includePersonal, checkExists: true);
    relativePath_ = MakeRelative(path);
  }

  public string AbsolutePath => absolutePath_;
  public string RelativePath => relativePath_;

  /// <summary>
  /// Compares only relative forms, ignoring case, so a file at the same place inside the
  /// application folder and inside the personal folder matches.
  /// </summary>
  public bool Matches(AppFolderPath other) => string.Equals(other.RelativePath, RelativePath,
      StringComparison.OrdinalIgnoreCase);

  /// <summary>
  /// A span matches if it equals either form, ignoring case, with no further normalization.
  /// </summary>
  public bool Matches(ReadOnlySpan<char> other) => other.Equals(RelativePath,
      StringComparison.OrdinalIgnoreCase) || other.Equals(AbsolutePath,
      StringComparison.OrdinalIgnoreCase);

  /// <summary>
  /// This span form never checks existence, so it resolves only in the preferred folder.
  /// </summary>
  public static string MakeAbsolute(ReadOnlySpan<char> path, bool includePersonal = true) =>
      !path.StartsWith(RelativePathPrefix)
          ? new string(path)
          : AppFolder.JoinPath(path[RelativePathPrefix.Length..], includePersonal);

  /// <summary>
  /// With checkExists, a relative path that is missing from the preferred folder resolves to the
  /// other folder when it exists there, since MakeRelative strips either folder to ".\".
  /// </summary>
  public static string MakeAbsolute(string path, bool includePersonal = true, bool checkExists = false) {
    if (!path.StartsWith(RelativePathPrefix))
      return path;
    ReadOnlySpan<char> relative = path.AsSpan()[RelativePathPrefix.Length..];
    string absolute = AppFolder.JoinPath(relative, includePersonal);
    if (checkExists && !Path.Exists(absolute)) {
      string other = AppFolder.JoinPath(relative, !includePersonal);
      if (Path.Exists(other))
        return other;
    }
    return absolute;
  }

  /// <summary>
  /// Tries the application folder first, then the personal folder if one exists; with the
  /// application folder C:\A, "C:\A\x\y.txt" gives ".\x\y.txt", and a path outside both is returned
  /// unchanged.
  /// </summary>
  public static string MakeRelative(ReadOnlySpan<char> path) {
    string prefix = AppFolder.GetPath(false);
    if (StartsWithFolder(path, prefix))
      return SubtractFolder(path, prefix);
    if (AppFolder.HasPersonal) {
      prefix = AppFolder.GetPath(true);
      if (StartsWithFolder(path, prefix))
        return SubtractFolder(path, prefix);
    }
    return new string(path);
  }

  public static string MakeRelative(string path) {
    string prefix = AppFolder.GetPath(false);
    if (StartsWithFolder(path, prefix))
      return SubtractFolder(path, prefix);
    if (AppFolder.HasPersonal) {
      prefix = AppFolder.GetPath(true);
      if (StartsWithFolder(path, prefix))
        return SubtractFolder(path, prefix);
    }
    return path;
  }

  public static bool Matches(ReadOnlySpan<char> path, ReadOnlySpan<char> other) => path
      .Equals(other, StringComparison.OrdinalIgnoreCase);

  /// <summary>
  /// The base-path overloads apply the same conversions against any folder, with no existence check
  /// or fallback.
  /// </summary>
  public static string MakeAbsolute(ReadOnlySpan<char> path, ReadOnlySpan<char> basePath) => !path
      .StartsWith(RelativePathPrefix)
      ? new string(path)
      : AddFolder(path[RelativePathPrefix.Length..], basePath);

  public static string MakeAbsolute(string path, ReadOnlySpan<char> basePath) => !path
      .StartsWith(RelativePathPrefix)
      ? path
      : AddFolder(path.AsSpan()[RelativePathPrefix.Length..], basePath);

  public static string MakeRelative(ReadOnlySpan<char> path, ReadOnlySpan<char> basePath) => !StartsWithFolder(path, basePath)
      ? new string(path)
      : SubtractFolder(path, basePath);

  public static string MakeRelative(string path, ReadOnlySpan<char> basePath) => !StartsWithFolder(path, basePath)
      ? path
      : SubtractFolder(path, basePath);

  /// <summary>
  /// Needs a separator right after the folder, so with folder C:\A the path C:\AB\x does not match
  /// and neither does C:\A itself.
  /// </summary>
  static bool StartsWithFolder(ReadOnlySpan<char> path, ReadOnlySpan<char> folder) =>
      path.Length > folder.Length && path.StartsWith(folder,
          StringComparison.OrdinalIgnoreCase) && path[folder.Length] ==
      Path.DirectorySeparatorChar;

  static string AddFolder(ReadOnlySpan<char> path, ReadOnlySpan<char> folder) => Path
      .Join(folder, path);

  static string SubtractFolder(ReadOnlySpan<char> path, ReadOnlySpan<char> folder) {
    // The buffer holds a '.' followed by the rest of the path from the separator on: "C:\A\x"
    // minus "C:\A" is 6 - 4 + 1 = 3 chars, ".\x".
    Span<char> chars = stackalloc char[path.Length - folder.Length + 1];
    chars[0] = '.';
    path[folder.Length..].CopyTo(chars[1..]);
    return new string(chars);
  }

  public override string ToString() {
    StringBuilder builder = new StringBuilder();
    builder.Append("AppFolderPath");
    builder.Append(" { ");
    if (PrintMembers(builder))
      builder.Append(' ');
    builder.Append('}');
    return builder.ToString();
  }

  bool PrintMembers(StringBuilder builder) {
    builder.Append("AbsolutePath = ");
    builder.Append(AbsolutePath);
    builder.Append(", RelativePath = ");
    builder.Append(RelativePath);
    return true;
  }

  public static bool operator !=(AppFolderPath left, AppFolderPath right) => !(left == right);
  public static bool operator ==(AppFolderPath left, AppFolderPath right) => left.Equals(right);
  /// <summary>
  /// Hashes both fields, in step with Equals, which compares them exactly and case-sensitively,
  /// unlike Matches.
  /// </summary>
  public override int GetHashCode() => EqualityComparer<string>.Default.GetHashCode(
      absolutePath_) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(
      relativePath_);

  public override bool Equals(object? obj) => obj is AppFolderPath && Equals((AppFolderPath)obj);

  public bool Equals(AppFolderPath other) => string.Equals(absolutePath_, other.absolutePath_) &&
      string.Equals(relativePath_, other.relativePath_);

  readonly string absolutePath_;
  readonly string relativePath_;
}
