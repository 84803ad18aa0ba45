namespace Scripting.DeviceDrivers
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using Scripting.Utilities;

    //---- class LegacyDriverParser
    /// <summary>
    /// Legacy .DSL drivers are not read: a scan reports that the file cannot be parsed, so the
    /// caller logs it and leaves the file out of the index.
    /// </summary>
    internal static class LegacyDriverParser
    {
        public static bool ScanDriver(FileInfo file, out IReadOnlyCollection<string> models, out string manufacturer, out PhysicalPort port, out string category)
        {
            models = Array.Empty<string>();
            manufacturer = string.Empty;
            port = PhysicalPort.Undefined;
            category = string.Empty;
            return false;
        }

        public static DeviceDriver CreateDeviceDriver(DeviceKey device, string sourcePath, byte[] sourceSignature, Stream stream)
        {
            throw new NotSupportedException();
        }
    }
}
