/*
 * Wraps a directory that Create makes on demand and builds paths and emptiness checks under it.
 * With the StaticInstance option the new folder also becomes the process-wide instance, replacing
 * any earlier one. StaticInstance throws until such a call has succeeded.
 */
using System;
using System.IO;
using System.Linq;
using WpfFramework.Utilities.Enums;

namespace WpfFramework.Utilities {
  internal sealed class WorkingFolder {
    private static WorkingFolder? instance_;

    private WorkingFolder(DirectoryInfo folderInfo) {
      FolderInfo = folderInfo;
    }

    public static String GetDefaultDocumentsPath() {
      return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
    }

    public static WorkingFolder Create(String folderPath, WorkingFolderOptions options = WorkingFolderOptions.None) {
      try {
        DirectoryInfo folderInfo = new(folderPath);
        if (!folderInfo.Exists) {
          folderInfo.Create();
        }
        WorkingFolder workingFolder = new(folderInfo);
        if (options.HasFlag(WorkingFolderOptions.StaticInstance)) {
          instance_ = workingFolder;
        }
        return workingFolder;
      }
      catch (IOException) {
        throw;
      }
    }

    public static WorkingFolder StaticInstance {
      get { return instance_ ?? throw new InvalidOperationException(); }
    }

    public DirectoryInfo FolderInfo { get; }
    public String FolderPath => FolderInfo.FullName;
    /// <summary>
    /// For a folder C:\Data, CombinePath("a", "b.txt") gives C:\Data\a\b.txt; an absolute element
    /// makes Path.Combine discard the folder part.
    /// </summary>
    public String CombinePath(params String[] paths) {
      return Path.Combine(FolderInfo.FullName, Path.Combine(paths));
    }
    public Boolean IsEmpty => FolderInfo.EnumerateFileSystemInfos().Any() == false;
    /// <summary>
    /// A missing subfolder counts as empty, as does an existing one with no entries.
    /// </summary>
    public Boolean IsFolderEmpty(String path) {
      DirectoryInfo directory = new (Path.Combine(FolderPath, path));
      return !directory.Exists || !directory.EnumerateFileSystemInfos().Any();
    }
    public Boolean IsFolderEmpty(params String[] paths) {
      return IsFolderEmpty(Path.Combine(paths));
    }
  }
}
