/*
 * Tests installer components against a counting installer. FirmwareListTests covers listing and
 * upgrading firmware in AppFolder's Firmware folder; the component-state tests cover the Missing
 * or Default state, the local hash and the beacon file of a tool, the firmware archive and the
 * driver library. CountingInstaller stands in for the installer view model and keeps a net count
 * per kind of mark, so a test can check the count after Initialise. Each class removes the folders
 * it made in Dispose or in finally.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using BelroTra.Installer;
using BelroTra.ViewModels;
using Scripting.Controllers;
using WpfFramework.Utilities;
using Xunit;

namespace BelroTra.Tests;

/// <summary>
/// Counts the marks the components make, as InstallerViewModel does.
/// </summary>
sealed class CountingInstaller(string baseFolderPath) : IInstaller
{
    /// <summary>
    /// Net counts: each Mark adds one and each Unmark takes one away, so zero means every mark made
    /// was withdrawn.
    /// </summary>
    public int Missing, UpgradeRequired, RestartRequired;

    public string BaseFolderPath { get; } = baseFolderPath;
    /// <summary>
    /// The components under test never reach the main view model or the solution here, so these
    /// calls throw.
    /// </summary>
    public MainViewModel GetMVM() => throw new InvalidOperationException();
    public SolutionDocument GetSolution() => throw new InvalidOperationException();
    public void ComponentMarkMissing() => Missing++;
    public void ComponentUnmarkMissing() => Missing--;
    public void ComponentMarkUpgradeRequired() => UpgradeRequired++;
    public void ComponentUnmarkUpgradeRequired() => UpgradeRequired--;
    public void ComponentMarkRestartRequired() => RestartRequired++;
    public void ComponentUnmarkRestartRequired() => RestartRequired--;
}

[Collection(AppFolderCollection.Name)]
public class FirmwareListTests : IDisposable
{
    /// <summary>
    /// Firmware is listed from AppFolder's Firmware folder, which the constructor creates and
    /// Dispose removes with everything in it.
    /// </summary>
    readonly string folder_ = AppFolder.JoinPath("Firmware");
    /// <summary>
    /// The installer's base folder is the temp folder, yet the listed files come from folder_, as
    /// the DirectoryName check below shows.
    /// </summary>
    readonly FirmwareComponent firmware_ = new(new CountingInstaller(Path.GetTempPath()));

    public FirmwareListTests() => Directory.CreateDirectory(folder_);

    public void Dispose() => Directory.Delete(folder_, recursive: true);

    /// <summary>
    /// Creates each file and its parent folders, writing the file's own name as its content; a name
    /// with a slash lands in a subfolder.
    /// </summary>
    void Write(params string[] names)
    {
        foreach (var name in names)
        {
            var path = Path.Join(folder_, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, name);
        }
    }

    /// <summary>
    /// Sorted so the assertions do not depend on listing order.
    /// </summary>
    static string[] Names(IReadOnlyList<FirmwareRecord> list) => list.Select(r => r.Name).Order().ToArray();

    [Fact]
    public void ListsTheNewestReleaseAndItsVariantsOnly()
    {
        // Only KC RAB .bin files count here; R3 is older than R5, and R8 has a .txt extension.
        Write("KC_RAB_R3.bin", "KC_RAB_R5_a.bin", "KC_RAB_R5.bin", "KC_RCD_R9.bin", "KD_RAB_R7.bin", "KC_RAB_R8.txt");

        var list = firmware_.GetFirmwareList(ControllerFamily.KC, "RAB");

        // A variant suffix shows after a space in the record name, so KC_RAB_R5_a gives "R5 a".
        Assert.Equal(["R5", "R5 a"], Names(list));
        Assert.All(list, r => Assert.Equal(folder_, r.File.DirectoryName));
        // Each board has its own newest release, and no KCS files exist at all.
        Assert.Equal(["R9"], Names(firmware_.GetFirmwareList(ControllerFamily.KC, "RCD")));
        Assert.Empty(firmware_.GetFirmwareList(ControllerFamily.KCS, "RAB"));
    }

    [Fact]
    public void ComparesReleasesAsNumbersAndSearchesVisibleSubfolders()
    {
        // R10 in old beats R9 because releases compare as numbers; R12 is in a hidden folder and
        // R11 has a .tmp extension, so neither counts.
        Write("KC_RAB_R9.bin", "old/KC_RAB_R10_beta.bin", ".hidden/KC_RAB_R12.bin", "KC_RAB_R11.bin.tmp");
        // A dot name is hidden on Linux, the attribute on Windows.
        new DirectoryInfo(Path.Join(folder_, ".hidden")).Attributes |= FileAttributes.Hidden;

        Assert.Equal(["R10 beta"], Names(firmware_.GetFirmwareList(ControllerFamily.KC, "RAB")));
    }

    [Fact]
    public void AnUpgradeRefillsTheListsAlreadyHandedOut()
    {
        Write("KD_RAB_R1.bin");
        // The list is taken before the upgrade, so the test can see the same list refilled
        // afterwards.
        var list = firmware_.GetFirmwareList(ControllerFamily.KD, "RAB");
        var zip = Path.Join(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(archive.CreateEntry("KD_RAB_R2.bin").Open()))
            writer.Write("image");

        try
        {
            // Result blocks until DoUpgrade completes; the archive holds only R2.
            Assert.True(firmware_.DoUpgrade(zip).Result);
        }
        finally
        {
            File.Delete(zip);
        }

        // The list handed out earlier now holds R2 alone.
        Assert.Equal(["R2"], Names(list));
        // The same list instance comes back for the same family and board.
        Assert.Same(list, firmware_.GetFirmwareList(ControllerFamily.KD, "RAB"));
    }
}

[Collection(AppFolderCollection.Name)]
public class InstallerComponentStateTests : IDisposable
{
    /// <summary>
    /// Each test gets its own temporary folder as the installer's base folder.
    /// </summary>
    readonly string toolFolder_ = Directory.CreateTempSubdirectory("BelroTra.Tests.").FullName;

    public void Dispose() => Directory.Delete(toolFolder_, recursive: true);

    [Fact]
    public void AToolIsMissingUntilItsFileIsThereAndThenHasTheFileHashAndABeacon()
    {
        var installer = new CountingInstaller(toolFolder_);
        var dfuUtil = new DfuUtilComponent(installer);

        // With no file yet, Initialise marks the component missing once and leaves LocalHash null.
        dfuUtil.Initialise();
        Assert.Equal((InstallerStateType.Missing, null, 1), (dfuUtil.State, dfuUtil.LocalHash, installer.Missing));

        var path = Path.Join(toolFolder_, "dfu-util-static.exe");
        File.WriteAllText(path, "dfu");
        // A second Initialise, after the file appears, withdraws the missing mark and brings the
        // count back to zero.
        dfuUtil.Initialise();

        Assert.Equal(path, dfuUtil.GetFilePath());
        Assert.Equal((InstallerStateType.Default, 0), (dfuUtil.State, installer.Missing));
        // LocalHash is the lower-case hex SHA-256 of the file's bytes.
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData("dfu"u8)), dfuUtil.LocalHash);
        // The beacon that MainViewModel's first-run check looks for is written once the file is seen.
        Assert.Equal(dfuUtil.LocalHash, File.ReadAllText(path + ".beacon2"));
    }

    [Fact]
    public void ABeaconComponentTakesItsHashFromTheBeaconNotTheFile()
    {
        var installer = new CountingInstaller(toolFolder_);
        var firmware = new FirmwareComponent(installer);
        // The firmware archive lives in AppFolder's Firmware folder, not under the installer's
        // base folder.
        var path = firmware.GetFilePath();
        Assert.Equal(AppFolder.JoinPath("Firmware", "Firmware.zip"), path);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        try
        {
            File.WriteAllText(path, "zip");
            firmware.Initialise();
            // The archive alone is not enough: without a beacon file the component stays missing.
            Assert.Equal((InstallerStateType.Missing, 1), (firmware.State, installer.Missing));

            File.WriteAllText(path + ".beacon2", "ab12cd\r\n");
            firmware.Initialise();
            // The hash is read from the beacon with the trailing line break removed.
            Assert.Equal((InstallerStateType.Default, "ab12cd", 0), (firmware.State, firmware.LocalHash, installer.Missing));
        }
        finally
        {
            Directory.Delete(Path.GetDirectoryName(path)!, recursive: true);
        }
    }

    [Fact]
    public void TheDriverLibraryLivesWhereTheCoreDriverSourceReadsIt()
    {
        var drivers = new DeviceDriversComponent(new CountingInstaller(toolFolder_));

        // The component checks the same DeviceDrivers.db path the core source opens; the other
        // tests delete that file, so here the component reports missing.
        Assert.Equal(AppFolder.JoinPath("DeviceDrivers.db"), drivers.GetFilePath());
        drivers.Initialise();
        Assert.Equal(InstallerStateType.Missing, drivers.State);
    }
}
