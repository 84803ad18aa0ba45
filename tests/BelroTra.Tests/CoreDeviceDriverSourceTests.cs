using Scripting.DeviceDrivers;
using Scripting.Utilities;
using WpfFramework.Utilities;
using Xunit;

namespace BelroTra.Tests;

[Collection(AppFolderCollection.Name)]
public class CoreDeviceDriverSourceTests
{
    static DeviceDescriptionInternal Device(string manufacturer, string model) =>
        new(new DeviceKey(model, manufacturer, "", PhysicalPort.Serial), "Amplifier", $"{manufacturer}/{model}.NDRV");

    [Fact]
    public void ReadsTheLibraryFileSortedByIndexedName()
    {
        // Out of order, and in ordinal order "Ö" comes after "Z", unlike in the culture's.
        DeviceDescriptionInternal[] devices =
            [Device("Öhlbach", "Z2"), Device("Zeta", "Z1"), Device("Acme", "AV-2"), Device("Acme", "AV-1")];
        using (var db = CoreDeviceDriverSource.OpenDatabase(readOnly: false))
        {
            CoreDeviceDriverSource.StoreDeviceIndex(db, PhysicalPort.Serial, devices);
            CoreDeviceDriverSource.StoreDeviceDriver(db, devices[2], ".Models := AV-2");
        }

        try
        {
            using var source = new CoreDeviceDriverSource();

            Assert.Equal(["ACME AV-1", "ACME AV-2", "ZETA Z1", "ÖHLBACH Z2"],
                source.GetDevices(PhysicalPort.Serial).Select(d => d.IndexedName));
            Assert.Equal(["ZETA Z1", "ÖHLBACH Z2"],
                source.GetDevices("Z", PhysicalPort.Serial).Select(d => d.IndexedName));
            Assert.Empty(source.GetDevices(PhysicalPort.Ethernet));

            Assert.True(source.TryGetDevice("ACME AV-2", PhysicalPort.Serial, out var device));
            Assert.Equal(("Acme", "AV-2", "Amplifier"), (device.Manufacturer, device.Model, device.Category));
            using var reader = new StreamReader(source.GetSource(device.Location));
            Assert.Equal(".Models := AV-2", reader.ReadToEnd());
        }
        finally
        {
            CoreDeviceDriverSource.DeleteDatabase();
        }
    }

    [Fact]
    public void WithoutTheLibraryFileTheSourceIsEmpty()
    {
        Assert.False(File.Exists(AppFolder.JoinPath("DeviceDrivers.db")));

        using var source = new CoreDeviceDriverSource();

        Assert.Empty(source.GetDevices(PhysicalPort.Serial));
        Assert.False(source.TryGetDevice("ACME AV-2", PhysicalPort.Serial, out _));
    }
}
