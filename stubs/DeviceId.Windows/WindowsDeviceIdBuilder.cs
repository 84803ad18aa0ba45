// Stand-in for the DeviceId.Windows package's WindowsDeviceIdBuilder: only the members BelroTra calls.
using DeviceId.Components;
using Microsoft.Win32;

namespace DeviceId;

/// <summary>Adds Windows-only components to the <see cref="DeviceIdBuilder"/> it wraps.</summary>
public class WindowsDeviceIdBuilder
{
  private const string CryptographyKeyPath = @"SOFTWARE\Microsoft\Cryptography";
  private const string MachineGuidValueName = "MachineGuid";

  private readonly DeviceIdBuilder baseBuilder_;

  public WindowsDeviceIdBuilder(DeviceIdBuilder baseBuilder)
  {
    baseBuilder_ = baseBuilder ?? throw new ArgumentNullException(nameof(baseBuilder));
  }

  /// <summary>
  /// Adds the id Windows keeps for this machine installation (the MachineGuid value under
  /// HKLM\SOFTWARE\Microsoft\Cryptography). Does nothing on other systems.
  /// </summary>
  public WindowsDeviceIdBuilder AddWindowsDeviceId()
  {
    if (OperatingSystem.IsWindows())
      baseBuilder_.AddComponent("WindowsDeviceId", new DeviceIdComponent(ReadMachineGuid));
    return this;
  }

  /// <summary>The machine guid, or null when Windows has none to give.</summary>
  private static string? ReadMachineGuid()
  {
    if (!OperatingSystem.IsWindows())
      return null;

    // The 64-bit view is read explicitly: a 32-bit process would otherwise be redirected to
    // WOW6432Node, where the value does not exist.
    var view = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Default;
    using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
    using var key = baseKey.OpenSubKey(CryptographyKeyPath);
    // A null value leaves the component out of the id, as the DeviceId formatters do for null.
    return key?.GetValue(MachineGuidValueName) as string;
  }
}
