/*
 * Exercises the device-driver database. Tests write an index and driver texts through
 * CoreDeviceDriverSource's static store methods, read them back through a new source instance, and
 * delete the database in finally so that the next test starts without it. The collection attribute
 * groups these tests with the others that need AppFolder created once per process.
 */
using Scripting.DeviceDrivers;
using Scripting.Utilities;
using WpfFramework.Utilities;
using Xunit;

namespace BelroTra.Tests;

[Collection(AppFolderCollection.Name)]
public class CoreDeviceDriverSourceTests
{
    /// <summary>
    /// Builds a serial device with an empty variant whose location is manufacturer/model.NDRV, for
    /// example Acme/AV-2.NDRV.
    /// </summary>
    static DeviceDescriptionInternal Device(string manufacturer, string model) =>
        new(new DeviceKey(model, manufacturer, "", PhysicalPort.Serial), "Amplifier", $"{manufacturer}/{model}.NDRV");

    [Fact]
    public void ReadsTheLibraryFileSortedByIndexedName()
    {
        // Out of order, and in ordinal order "Ö" comes after "Z", unlike in the culture's.
        DeviceDescriptionInternal[] devices =
            [Device("Öhlbach", "Z2"), Device("Zeta", "Z1"), Device("Acme", "AV-2"), Device("Acme", "AV-1")];
        // The using block closes the writing handle before any source instance opens the file.
        using (var db = CoreDeviceDriverSource.OpenDatabase(readOnly: false))
        {
            CoreDeviceDriverSource.StoreDeviceIndex(db, PhysicalPort.Serial, devices);
            CoreDeviceDriverSource.StoreDeviceDriver(db, devices[2], ".Models := AV-2");
        }

        try
        {
            using var source = new CoreDeviceDriverSource();

            // Indexed names come back as upper-case MANUFACTURER MODEL in ordinal order, which
            // puts ÖHLBACH after ZETA.
            Assert.Equal(["ACME AV-1", "ACME AV-2", "ZETA Z1", "ÖHLBACH Z2"],
                source.GetDevices(PhysicalPort.Serial).Select(d => d.IndexedName));
            // The overload with a prefix keeps only the names that begin with it.
            Assert.Equal(["ZETA Z1", "ÖHLBACH Z2"],
                source.GetDevices("Z", PhysicalPort.Serial).Select(d => d.IndexedName));
            // Devices were stored for the serial port only, so the Ethernet index is empty.
            Assert.Empty(source.GetDevices(PhysicalPort.Ethernet));

            Assert.True(source.TryGetDevice("ACME AV-2", PhysicalPort.Serial, out var device));
            Assert.Equal(("Acme", "AV-2", "Amplifier"), (device.Manufacturer, device.Model, device.Category));
            // GetSource takes the location stored with the device and yields the driver text that
            // was stored for it.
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
        // This test relies on the others having deleted the database in their finally blocks.
        Assert.False(File.Exists(AppFolder.JoinPath("DeviceDrivers.db")));

        using var source = new CoreDeviceDriverSource();

        Assert.Empty(source.GetDevices(PhysicalPort.Serial));
        Assert.False(source.TryGetDevice("ACME AV-2", PhysicalPort.Serial, out _));
    }

    [Fact]
    public void ALegacyDriverIsScannedWithoutItsVariantAndLoadsThroughTheLibrary()
    {
        // A legacy driver text with a Variant line, which the legacy scan has no out parameter
        // for.
        const string Text = ".Models := AV-1\n.Manufacturer := Acme\n.Variant := Pro\n.Category := Amplifier\n.Connection := Serial\n\n!PowerOn := \"PWR1\\r\"\n";
        var file = new FileInfo(Path.Join(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".DSL"));
        File.WriteAllText(file.FullName, Text);
        try
        {
            Assert.True(LegacyDriverParser.ScanDriver(file, out var models, out var manufacturer, out var port, out var category));
            Assert.Equal(["AV-1"], models);
            Assert.Equal(("Acme", PhysicalPort.Serial, "Amplifier"), (manufacturer, port, category));
        }
        finally
        {
            file.Delete();
        }

        // The key has an empty variant although the text declares Pro, and the driver is still
        // found by this key.
        var device = new DeviceDescriptionInternal(new DeviceKey("AV-1", "Acme", "", PhysicalPort.Serial), "Amplifier", "Acme/Amp.DSL");
        using (var db = CoreDeviceDriverSource.OpenDatabase(readOnly: false))
        {
            CoreDeviceDriverSource.StoreDeviceIndex(db, PhysicalPort.Serial, [device]);
            CoreDeviceDriverSource.StoreDeviceDriver(db, device, Text);
        }

        try
        {
            // The library in Standard mode finds the driver by its key through the database just
            // filled.
            var driver = DeviceDriverLibrary.Create(LibraryMode.Standard).GetDeviceDriver(device.Key);
            // Only the !PowerOn line becomes an element; the header lines do not.
            Assert.Equal(["PowerOn"], driver.Elements.Select(e => e.Name));
        }
        finally
        {
            CoreDeviceDriverSource.DeleteDatabase();
        }
    }
}
