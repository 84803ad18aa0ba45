/*
 * Adds to a device description the location of its driver source, and a match that also compares
 * that location.
 */
namespace Scripting.DeviceDrivers;

internal class DeviceDescriptionInternal: DeviceDescription
{
  #region Constructors

  public DeviceDescriptionInternal(DeviceKey key, string category, string location)
    : base(key, category) =>
    this.Location = location;

  #endregion

  #region Methods

  public bool Matches(DeviceKey key, string category, string location)
  {
    return Matches(key, category) && this.Location == location;
  }

  #endregion

  #region Properties

  /// <summary>
  /// Stored as `DriverKey` in the index database and as the driver record's key.
  /// </summary>
  public string Location { get; }
  #endregion
}
