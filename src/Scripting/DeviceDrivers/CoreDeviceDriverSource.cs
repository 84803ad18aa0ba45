/*
 * Serves device descriptions and driver source text from a LiteDB file in the application folder.
 * The constructor opens the file read-only if it exists, and every reader checks the shared `db_`
 * field. When that field is null they return empty, null or false. Each port has its own
 * collection of description records, and all driver source sits in one `Drivers` collection keyed
 * by location. The static helpers write such a file: `DeleteDatabase`, then
 * `OpenDatabase(readOnly: false)`, then `StoreDeviceIndex` per port and `StoreDeviceDriver` per
 * distinct location.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using LiteDB;
using Scripting.Utilities;
using SearchOption = System.IO.SearchOption;
using static WpfFramework.Utilities.AppFolder;

namespace Scripting.DeviceDrivers;

internal sealed class CoreDeviceDriverSource: DeviceDriverSource
{
  #region Properties

  /// <summary>
  /// Both file names are resolved against the application folder through `JoinPath`.
  /// </summary>
  private const string DbFileName = "DeviceDrivers.db";
  private const string BeaconFileName = DbFileName + ".beacon2";

  /// <summary>
  /// Null when the file was absent at construction or after disposal.
  /// </summary>
  private LiteDatabase? db_;
  #endregion

  #region Constructors

  public CoreDeviceDriverSource()
  {
    // The database stays open for the object's lifetime and is released in DisposeUnmanaged.
    // Until the installer has fetched the file, the source is empty.
    if (File.Exists(JoinPath(DbFileName)))
      this.db_ = OpenDatabase(readOnly: true);
  }

  #endregion

  #region Methods

  /// <summary>
  /// The field is cleared before the database is disposed, so later queries see null and return
  /// empty results instead of using a disposed instance.
  /// </summary>
  protected override void DisposeUnmanaged()
  {
    base.DisposeUnmanaged();

    var db = this.db_;
    this.db_ = null;
    db?.Dispose();
  }

  /// <summary>
  /// Contents change only when the file is rebuilt, so there is never anything to regenerate here.
  /// </summary>
  protected override void ReGenerateDeviceIndexInternal(out bool updated)
  {
    updated = false;
  }

  public override IEnumerable<DeviceDescriptionInternal> GetDevices(PhysicalPort port)
  {
    // Lazy query: records are read only while the result is enumerated, so the database must still
    // be open then. The library merges its sources in ordinal order, so the records are sorted so.
    if (this.db_ == null)
      return [];
    // The key is rebuilt from the stored full name plus the stored lengths of manufacturer and
    // variant, which `StoreDeviceIndex` writes. The port comes from the caller, and `DriverKey`
    // becomes the description's location.
    return this.db_.GetCollection<DeviceDescriptionRecord>(GetIndexCollectionName(port)).Query().ToEnumerable()
      .OrderBy(record => record.IndexedName, StringComparer.Ordinal)
      .Select(record => new DeviceDescriptionInternal(
        new DeviceKey(record.Name, record.ManufacturerLength, record.VariantLength, port), record.Category,
        record.DriverKey));
  }

  /// <summary>
  /// Same ordering and mapping as the unfiltered overload, keeping only records whose indexed name
  /// contains the filter as an ordinal, case-sensitive substring; for example, "AB" matches "XABY"
  /// but not "xaby".
  /// </summary>
  public override IEnumerable<DeviceDescriptionInternal> GetDevices(string indexedFilter, PhysicalPort port)
  {
    if (this.db_ == null)
      return [];
    return
      this.db_.GetCollection<DeviceDescriptionRecord>(GetIndexCollectionName(port)).Query()
        .Where(record => record.IndexedName.Contains(indexedFilter, StringComparison.Ordinal))
        .ToEnumerable()
        .OrderBy(record => record.IndexedName, StringComparer.Ordinal)
        .Select(record => new DeviceDescriptionInternal(
          new DeviceKey(record.Name, record.ManufacturerLength, record.VariantLength, port), record.Category,
          record.DriverKey));
  }

  public override bool TryGetDevice(string indexedName, PhysicalPort port,
    [NotNullWhen(true)] out DeviceDescriptionInternal device)
  {
    // With no database, `?.` skips the whole chain including the collection-name lookup, so an
    // unlisted port yields false here rather than an exception. An exact ordinal match is
    // required, and with duplicates `FindOne` returns a single record.
    var record = this.db_?.GetCollection<DeviceDescriptionRecord>(GetIndexCollectionName(port))
      .FindOne(record => record.IndexedName.Equals(indexedName, StringComparison.Ordinal));
    if (record != null)
    {
      device = new DeviceDescriptionInternal(new DeviceKey(record.Name, record.ManufacturerLength, record.VariantLength
        ,
        port), record.Category, record.DriverKey);
      return true;
    }

    device = null;
    return false;
  }

  public override void GetDeviceDriversStatus(out bool updated)
  {
    updated = false;
  }

  /// <summary>
  /// Sources live inside the database, so there is no file path to give.
  /// </summary>
  public override string GetSourceFilePath(string location)
  {
    return null;
  }

  public override byte[] GetSourceSignature(string location)
  {
    var record = this.db_?.GetCollection<DeviceDriverRecord>(GetDriverCollectionName())
      .FindOne(record => record.Key.Equals(location, StringComparison.Ordinal));
    // The signature was computed when the driver was stored. An empty array stands for no database
    // or no record with that key.
    return record == null ? Array.Empty<byte>() : record.Signature;
  }

  public override Stream GetSource(string location)
  {
    var record = this.db_?.GetCollection<DeviceDriverRecord>(GetDriverCollectionName())
      .FindOne(record => record.Key.Equals(location, StringComparison.Ordinal));
    // The caller gets a read-only view over the stored bytes.
    return record == null ? null : new MemoryStream(record.Source, writable: false);
  }
  #endregion

  #region Statics

  public static void DeleteDatabase(bool deleteBeacon2 = false)
  {
    // A failure deleting the database file skips the second delete, since both share one try
    // block, and the error is swallowed.
    try
    {
      File.Delete(JoinPath(DbFileName));

      if (deleteBeacon2)
        File.Delete(JoinPath(BeaconFileName));
    }
    catch
    {
      // ignored
    }
  }

  public static LiteDatabase OpenDatabase(bool readOnly = true)
  {
    // Readers use a shared connection. The writer uses a direct connection, which keeps the file
    // open for its exclusive use until disposal; the caller owns and must dispose the returned
    // database.
    var connectionType = readOnly ? "shared" : "direct";
    return new LiteDatabase(
      $"Filename={JoinPath(DbFileName)};Password=DATABASE_PASSWORD_PLACEHOLDER;ReadOnly={readOnly};Connection={connectionType}");
  }

  private static string GetIndexCollectionName(PhysicalPort port)
  {
    // The names are those of the stored collections, so they must not change. Any other port
    // throws.
    return port switch
    {
      PhysicalPort.Serial => "SerialDevices",
      PhysicalPort.Ethernet => "EthernetDevices",
      PhysicalPort.InfraRed => "InfraRedDevices",
      _ => throw new InvalidOperationException()
    };
  }

  private static string GetDriverCollectionName()
  {
    return "Drivers";
  }

  private static byte[] ComputeSourceSignature(byte[] source)
  {
    using var md5 = MD5.Create();
    // MD5 yields a 16-byte digest of the UTF-8 source bytes.
    return md5.ComputeHash(source);
  }

  public static void StoreDeviceIndex(LiteDatabase db, PhysicalPort port,
    IEnumerable<DeviceDescriptionInternal> devices)
  {
    // Records are only inserted, never replaced, so calling this twice for a port on the same
    // database duplicates every device; `CreateLibrary` deletes the file first.
    var index = db.GetCollection<DeviceDescriptionRecord>(GetIndexCollectionName(port));
    foreach (var device in devices)
    {
      var record = new DeviceDescriptionRecord
      {
        Name = device.Name,
        IndexedName = device.IndexedName,
        ManufacturerLength = device.Manufacturer.Length,
        VariantLength = device.Variant.Length,
        Category = device.Category,
        DriverKey = device.Location
      };
      index.Insert(record);
    }

    // The index on `IndexedName` serves the lookups in `TryGetDevice` and the filtered
    // `GetDevices`.
    index.EnsureIndex(x => x.IndexedName);
  }

  public static void StoreDeviceDriver(LiteDatabase db, DeviceDescriptionInternal device, string source)
  {
    // No duplicate check happens here; the caller must pass each location once.
    var index = db.GetCollection<DeviceDriverRecord>(GetDriverCollectionName());
    index.EnsureIndex(x => x.Key);

    var sourceBytes = Encoding.UTF8.GetBytes(source);
    var record = new DeviceDriverRecord
    {
      Key = device.Location,
      Signature = ComputeSourceSignature(sourceBytes),
      Source = sourceBytes
    };
    index.Insert(record);
  }

  #endregion

  #region LiteDB Types

  public class DeviceDescriptionRecord
  {
    /// <summary>
    /// LiteDB treats a property named `Id` as the document id and fills an int id automatically on
    /// insert.
    /// </summary>
    public int Id { get; set; }
    public string Name { get; set; }
    public string IndexedName { get; set; }
    public int ManufacturerLength { get; set; }
    public int VariantLength { get; set; }
    public string Category { get; set; }

    /// <summary>
    /// Holds the `Key` of the matching `DeviceDriverRecord`.
    /// </summary>
    public string DriverKey { get; set; }
  }

  public class DeviceDriverRecord
  {
    public int Id { get; set; }
    public string Key { get; set; }
    public byte[] Signature { get; set; }
    public byte[] Source { get; set; }
  }
  #endregion
}
