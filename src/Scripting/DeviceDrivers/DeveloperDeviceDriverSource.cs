/*
 * Works on a git working copy kept in a folder of the application folder, whose files the base
 * class searches recursively for drivers. `GitClone` creates the copy, `GitStatus` lists local
 * changes and `GitPull` brings in remote commits. All three authenticate through
 * `CredentialsProvider`, which fills two static fields once per process and reuses them
 * afterwards. `CreateLibrary` reads the devices found here and writes them, with each driver's
 * source, into a fresh database built by `CoreDeviceDriverSource`. Git failures are reported as
 * returned or logged text, not thrown.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using LiteDB;
using LibGit2Sharp;
using Scripting.Utilities;
using WpfFramework.Utilities;
using static WpfFramework.Utilities.AppFolder;
using Environment = System.Environment;
using Signature = LibGit2Sharp.Signature;

namespace Scripting.DeviceDrivers;

internal sealed class DeveloperDeviceDriverSource: FileDeviceDriverSource
{
  #region Properties

  private const string FolderName = "Development Drivers";
  private const string RepositryURL = "https://git.example/devteam/driver-library.git";

  /// <summary>
  /// Shared by all instances; both must be set before the cached pair is reused.
  /// </summary>
  private static string gitUsername_;
  private static string gitPassword_;
  #endregion

  #region Constructors

  public DeveloperDeviceDriverSource()
    : base(JoinPath(FolderName), recursiveSearch: true)
  {
  }

  #endregion

  #region Methods

  private static string GetFolderPathStatic()
  {
    return JoinPath(FolderName);
  }

  /// <summary>
  /// Static so it can run before any instance exists; a failed clone is only logged.
  /// </summary>
  internal static void GitClone()
  {
    var url = RepositryURL;
    var path = GetFolderPathStatic();

    var options = new CloneOptions { FetchOptions = { CredentialsProvider = CredentialsProvider } };
    ConsoleLog("Cloning drivers...");
    try
    {
      Repository.Clone(url, path, options);
      ConsoleLog("Completed");
    }
    catch (Exception e)
    {
      ConsoleLog("Failed, " + e.Message);
    }
  }

  public string GitStatus()
  {
    try
    {
      // Any exception, such as a folder that is not a repository, returns its message in place of
      // the status list.
      using var repo = new Repository(GetFolderPath());
      var sb = new StringBuilder();
      var options = new StatusOptions();
      foreach (var item in repo.RetrieveStatus(options))
      {
        // Entries are separated by newlines, each starting with "* ", giving lines like `*
        // modified in working folder: "a.cs"`.
        if (sb.Length == 0)
          sb.Append("* ");
        else
          sb.Append("\n* ");

        // Combined flag values match no case and are written using the enum's own names.
        sb.Append(item.State switch
        {
          FileStatus.Unaltered => "unaltered",
          FileStatus.NewInIndex => "new in index",
          FileStatus.ModifiedInIndex => "modified in index",
          FileStatus.DeletedFromIndex => "deleted from index",
          FileStatus.RenamedInIndex => "renamed in index",
          FileStatus.TypeChangeInIndex => "type change in index",
          FileStatus.NewInWorkdir => "new in working folder",
          FileStatus.ModifiedInWorkdir => "modified in working folder",
          FileStatus.DeletedFromWorkdir => "deleted from working folder",
          FileStatus.TypeChangeInWorkdir => "type change in working folder",
          FileStatus.RenamedInWorkdir => "renamed in working folder",
          FileStatus.Unreadable => "unreadable",
          FileStatus.Ignored => "ignored",
          FileStatus.Conflicted => "conflicted",
          _ => item.State.ToString()
        });
        sb.Append(": \"").Append(item.FilePath).Append('"');
      }

      // An empty status enumeration yields "No changes".
      return sb.Length == 0 ? "No changes" : sb.ToString();
    }
    catch (Exception e)
    {
      return e.Message;
    }
  }

  public string GitPull()
  {
    try
    {
      using var repo = new Repository(GetFolderPath());
      var signature = repo.Config.BuildSignature(DateTimeOffset.Now);

      var branchCollection = repo.Branches;
      var remoteBranch = branchCollection["origin/master"];
      // A missing local `master` is created at the remote branch's tip.
      var branch = branchCollection["master"] ?? repo.CreateBranch("master", remoteBranch.Tip);
      if (!branch.IsTracking)
      {
        // Tracking points `master` at `origin/master`, which the pull merges from.
        repo.Branches.Update(branch,
          b => b.TrackedBranch = remoteBranch.CanonicalName);
      }

      // A forced checkout overwrites uncommitted changes to tracked files in the working folder.
      var checkoutOptions = new CheckoutOptions { CheckoutModifiers = CheckoutModifiers.Force };
      Commands.Checkout(repo, branch, checkoutOptions);

      var pullOptions = new PullOptions
      {
        FetchOptions = new FetchOptions { CredentialsProvider = CredentialsProvider },
        MergeOptions = new MergeOptions { FastForwardStrategy = FastForwardStrategy.Default }
      };
      // The signature built from the repository config authors any merge commit the pull creates.
      var mergeResult = Commands.Pull(repo, signature, pullOptions);

      return mergeResult.Status switch
      {
        MergeStatus.UpToDate => "Drivers up-to-date",
        MergeStatus.FastForward => "Drivers updated",
        MergeStatus.NonFastForward => "Drivers updated, merged with local changes",
        MergeStatus.Conflicts => "Unable to update drivers",
        _ => "Unable to update drivers"
      };
    }
    catch (Exception e)
    {
      return e.Message;
    }
  }

  /// <summary>
  /// The cached pair is returned if both parts are set; otherwise `git credential fill` is run and
  /// its output parsed.
  /// </summary>
  private static UsernamePasswordCredentials CredentialsProvider(string url, string usernameFromUrl,
    SupportedCredentialTypes types)
  {
    if (gitUsername_ != null && gitPassword_ != null)
      return new UsernamePasswordCredentials { Username = gitUsername_, Password = gitPassword_ };

    var startInfo = new ProcessStartInfo
    {
      UseShellExecute = false,
      RedirectStandardInput = true,
      RedirectStandardOutput = true,
      RedirectStandardError = true,
      FileName = "git.exe",
      Arguments = "credential fill"
    };

    var git = new Process { StartInfo = startInfo };
    git.Start();

    var uri = new Uri(url);
    var protocol = uri.Scheme;
    var host = uri.Host;
    var path = uri.AbsolutePath;

    var stdin = git.StandardInput;
    // The credential protocol reads LF-terminated `key=value` lines.
    stdin.NewLine = "\n";
    stdin.WriteLine("protocol={0}", protocol);
    stdin.WriteLine("host={0}", host);
    stdin.WriteLine("path={0}", path);
    if (usernameFromUrl != null) stdin.WriteLine("username={0}", usernameFromUrl);
    // A blank line ends the request.
    stdin.WriteLine();

    var stdout = git.StandardOutput;
    // Reads until git closes its output. Splitting into at most two parts keeps an `=` inside a
    // value; for example, `password=a=b` gives `a=b`.
    while (stdout.ReadLine() is { } line)
    {
      var parts = line.Split('=', 2);
      if (parts[0] == "username")
        gitUsername_ = parts[1];
      else if (parts[0] == "password")
        gitPassword_ = parts[1];
    }

    // Either part may still be null if git printed no such line.
    return new UsernamePasswordCredentials { Username = gitUsername_, Password = gitPassword_ };
  }

  private static void ConsoleLog(string message)
  {
    Console.WriteLine(message);
    // Messages go to the console and the application log.
    AppLog.Append(message);
  }

  public string CreateLibrary()
  {
    try
    {
      var serialDevices = GetDevicesInternal(PhysicalPort.Serial);
      var ethernetDevices = GetDevicesInternal(PhysicalPort.Ethernet);
      var infraRedDevices = GetDevicesInternal(PhysicalPort.InfraRed);

      // The beacon file is deleted with the database before the rebuild.
      CoreDeviceDriverSource.DeleteDatabase(deleteBeacon2: true);

      // Disposal at method exit closes the writer's direct connection on the file.
      using var db = CoreDeviceDriverSource.OpenDatabase(readOnly: false);
      CoreDeviceDriverSource.StoreDeviceIndex(db, PhysicalPort.Serial, serialDevices);
      CoreDeviceDriverSource.StoreDeviceIndex(db, PhysicalPort.Ethernet, ethernetDevices);
      CoreDeviceDriverSource.StoreDeviceIndex(db, PhysicalPort.InfraRed, infraRedDevices);

      var driversStored = new HashSet<string>();
      foreach (var device in serialDevices.Concat(ethernetDevices).Concat(infraRedDevices))
      {
        var location = device.Location;
        // `Add` returns false for a location already seen, so devices sharing one driver file
        // store its source once; two devices at location "x" give one driver record.
        if (!driversStored.Add(location))
          continue;

        // The base class maps the location to a file under the working copy.
        var source = File.ReadAllText(GetSourceFilePath(location));
        CoreDeviceDriverSource.StoreDeviceDriver(db, device, source);
      }

      return "Create library success";
    }
    catch (Exception e)
    {
      AppLog.Append("Create library threw exception [" + e.Message + "]");
      return "Create library failed";
    }
  }
  #endregion
}
