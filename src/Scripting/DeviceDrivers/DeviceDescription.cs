/*
 * Pairs a `DeviceKey` with a category and a lookup name derived once from the key's name, exposing
 * the key's parts as properties.
 */
using Scripting.Utilities;

namespace Scripting.DeviceDrivers;

internal class DeviceDescription
{
  #region Constructors

  public DeviceDescription(DeviceKey key, string category)
  {
    this.Key = key;
    this.IndexedName = DeviceDriverLibrary.CreateIndexedName(key.Name);
    // Interning lets descriptions with equal categories share one string instance; a null category
    // throws.
    this.Category = string.Intern(category);
  }

  #endregion

  #region Methods

  protected bool Matches(DeviceKey key, string category)
  {
    // `IndexedName` is left out because it is derived from the key.
    return this.Key == key && this.Category == category;
  }

  #endregion

  #region Properties

  public DeviceKey Key { get; }

  public static implicit operator DeviceKey(DeviceDescription d)
  {
    // A null description throws when converted.
    return d.Key;
  }

  public string Name => this.Key.Name;
  public string IndexedName { get; }
  public string Manufacturer => this.Key.Manufacturer;
  public string Model => this.Key.Model;
  public string Variant => this.Key.Variant;
  public PhysicalPort Port => this.Key.Port;
  public string Category { get; }

  #endregion
}
