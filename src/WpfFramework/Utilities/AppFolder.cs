/*
 * Holds one process-wide pair of folders: an application folder under local application data and,
 * optionally, a personal folder under the user's documents, each created if missing. Create must
 * succeed once before other members are used, and it reports failure as a message rather than by
 * throwing.
 */
using System;
using System.IO;

namespace WpfFramework.Utilities;

internal sealed class AppFolder {
  public static AppFolder Instance => instance_ ?? throw new InvalidOperationException();

  public static bool IsConstructed => instance_ != null;
  public static bool HasPersonal => Instance.personalFolder_ != null;

  /// <summary>
  /// Returns null on success or the prefix plus the failing path; on failure instance_ stays unset,
  /// so Create may be retried, while a call after success throws.
  /// </summary>
  public static string? Create(string folderName, bool createPersonalFolder = true) {
    if (instance_ != null)
      throw new InvalidOperationException();
    string appFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    // The application folder sits under the company folder constant, but the personal folder goes
    // directly under documents without it.
    appFolderPath = Path.Join(appFolderPath, CompanyFolder, folderName);
    DirectoryInfo? appFolder = GetFolderInfo(appFolderPath);
    if (appFolder is null)
      return CannotOpenPrefix + appFolderPath;

    if (!createPersonalFolder) {
      instance_ = new AppFolder(appFolder);
      return null;
    }

    string personalFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
    personalFolderPath = Path.Join(personalFolderPath, folderName);
    DirectoryInfo? personalFolder = GetFolderInfo(personalFolderPath);
    if (personalFolder is null)
      return CannotOpenPrefix + personalFolderPath;

    instance_ = new AppFolder(appFolder, personalFolder);
    return null;
  }

  /// <summary>
  /// Only IOException becomes null; other exceptions, such as UnauthorizedAccessException, reach
  /// Create's caller.
  /// </summary>
  static DirectoryInfo? GetFolderInfo(string folderPath) {
    try {
      DirectoryInfo info = new DirectoryInfo(folderPath);
      if (!info.Exists)
        info.Create();
      return info;
    } catch (IOException) {
      return null;
    }
  }

  /// <summary>
  /// With includePersonal true the personal folder wins when one exists; otherwise the application
  /// folder is returned.
  /// </summary>
  public static DirectoryInfo GetInfo(bool includePersonal = true) {
    if (instance_ is null)
      throw new InvalidOperationException();
    if (includePersonal && instance_.personalFolder_ is not null)
      return instance_.personalFolder_;
    return instance_.appFolder_;
  }

  public static string GetPath(bool includePersonal = true) => GetInfo(includePersonal)
      .FullName;

  /// <summary>
  /// The JoinPath overloads append one to three segments with Path.Join, which adds separators but
  /// does not resolve "..".
  /// </summary>
  public static string JoinPath(ReadOnlySpan<char> path, bool includePersonal = true) => Path
      .Join(GetPath(includePersonal), path);

  public static string JoinPath(ReadOnlySpan<char> path0, ReadOnlySpan<char> path1,
      bool includePersonal = true) => Path.Join(GetPath(includePersonal), path0, path1);

  public static string JoinPath(ReadOnlySpan<char> path0, ReadOnlySpan<char> path1,
      ReadOnlySpan<char> path2,
      bool includePersonal = true) => Path.Join(GetPath(includePersonal), path0, path1,
      path2);

  const string CompanyFolder = "ZenneVia";
  const string CannotOpenPrefix = "Cannot open ";

  static AppFolder? instance_;

  readonly DirectoryInfo appFolder_;
  readonly DirectoryInfo? personalFolder_;

  AppFolder(DirectoryInfo appFolder, DirectoryInfo? personalFolder = null) {
    appFolder_ = appFolder;
    personalFolder_ = personalFolder;
  }
}
