namespace Scripting.DeviceDrivers
{
    using System.Collections.Generic;
    using System.IO;
    using Scripting.Utilities;

    //---- class LegacyDriverParser
    /// <summary>
    /// Legacy .DSL drivers are read by DriverParser; they have no variant, so a scan drops it.
    /// </summary>
    internal static class LegacyDriverParser
    {
        public static bool ScanDriver(FileInfo file, out IReadOnlyCollection<string> models, out string manufacturer, out PhysicalPort port, out string category)
        {
            return DriverParser.ScanDriver(file, out models, out manufacturer, out _, out port, out category);
        }

        public static DeviceDriver CreateDeviceDriver(DeviceKey device, string sourcePath, byte[] sourceSignature, Stream stream)
        {
            return DriverParser.CreateDeviceDriver(device, sourcePath, sourceSignature, stream);
        }
    }
}
