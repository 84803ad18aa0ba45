// Stand-in for the DeviceId.Windows package's OnWindows extension: only the members BelroTra calls.
namespace DeviceId;

public static class WindowsDeviceIdBuilderExtensions
{
  /// <summary>
  /// Lets <paramref name="windowsBuilderConfiguration"/> add Windows components to
  /// <paramref name="builder"/>; on any other system the action is not called.
  /// </summary>
  public static DeviceIdBuilder OnWindows(this DeviceIdBuilder builder, Action<WindowsDeviceIdBuilder> windowsBuilderConfiguration)
  {
    ArgumentNullException.ThrowIfNull(builder);
    ArgumentNullException.ThrowIfNull(windowsBuilderConfiguration);

    if (OperatingSystem.IsWindows())
      windowsBuilderConfiguration(new WindowsDeviceIdBuilder(builder));

    return builder;
  }
}
