/*
 * Wraps an XML element so that a model can register named attributes, read their typed values with
 * fallbacks, and write them back so that the element holds only meaningful attributes. A subclass
 * first calls a Define method for each attribute, which records one XAttribute per name; every
 * Set, Clear, Undefine and replace-mode import looks up that record and throws
 * InvalidOperationException if the name was never defined. A recorded attribute may be detached
 * from the element: writing a meaningful value attaches it, and writing a null or default value
 * detaches it. The record dictionary is the state these methods share, and it is created lazily on
 * the first definition.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Windows.Media;
using System.Xml.Linq;
using WpfFramework.Controls.Types;
using System.Diagnostics.CodeAnalysis;

namespace BelroTra.Models
{
  /// <summary>
  /// Base for models backed by an XElement; the typed Define and Set overloads below share the
  /// private record dictionary and the wrapped Element.
  /// </summary>
  abstract class ModelBase
  {
    public delegate bool ValidateIntFunc(int value);

    public delegate bool ValidateDoubleFunc(double value);

    /// <summary>
    /// Maps each defined attribute name to its record; it stays null until the first Define call,
    /// so lookups treat null as "nothing defined".
    /// </summary>
    private Dictionary<XName, AttributeRecord>? attributeRecords_;

    /// <summary>
    /// With no element given, an empty element named elementName is created and IsNewElement is
    /// set, which makes every later Define ignore existing attributes and start from its default.
    /// </summary>
    protected ModelBase(XName elementName, XElement? element = null) {
      if (element != null) {
        Element = element;
      } else {
        Element = new XElement(elementName);
        IsNewElement = true;
      }
    }

    /// <summary>
    /// In replace mode, only defined attributes are considered. For example, with a and b defined
    /// and a source holding a and x, a is attached and set, x is ignored, and b is removed from the
    /// element while its record is kept for later use.
    /// </summary>
    public void ImportAttributes(XElement sourceElement, bool replaceAttributes = false) {
      XElement thisElement = Element;
      if (!replaceAttributes) {
        foreach (XAttribute sourceAttribute in sourceElement.Attributes()) {
          // In merge mode every source attribute is added or overwritten whether or not it was
          // defined, and no records are touched.
          thisElement.SetAttributeValue(sourceAttribute.Name, sourceAttribute.Value);
        }
      } else {
        // Replace mode needs at least one defined attribute.
        if (attributeRecords_ == null)
          throw new InvalidOperationException();
        // Starts with every defined name; names found in the source are taken out, and whatever is
        // left is removed afterwards.
        HashSet<XName> removeAttributeKeys = attributeRecords_.Keys.ToHashSet();
        foreach (XAttribute sourceAttribute in sourceElement.Attributes()) {
          XName xname = sourceAttribute.Name;
          if (removeAttributeKeys.Remove(xname)) {
            XAttribute attribute = attributeRecords_[xname].Attribute;
            // A detached record attribute is re-attached before its value is copied.
            if (attribute.Parent == null) {
              thisElement.Add(attribute);
            }
            attribute.Value = sourceAttribute.Value;
          }
        }
        foreach (XName key in removeAttributeKeys) {
          XAttribute attribute = attributeRecords_[key].Attribute;
          if (attribute.Parent != null) {
            attribute.Remove();
          }
        }
      }
    }

    /// <summary>
    /// The wrapped element; its attributes are the only stored values, since records only point at
    /// XAttribute objects.
    /// </summary>
    protected XElement Element { get; }

    public bool IsNewElement { get; }

    public delegate void ChangedEventHandler(object sender, XObjectChangeEventArgs e);
    /// <summary>
    /// Subscribes to Element.Changed only when the first handler arrives and unsubscribes when the
    /// last one leaves, so an idle model keeps no handler on the element.
    /// </summary>
    public event ChangedEventHandler Changed {
      add {
        if (Changed_ == null) {
          Element.Changed += Element_Changed;
        }
        Changed_ += value;
      }
      remove {
        Changed_ -= value;
        if (Changed_ == null) {
          Element.Changed -= Element_Changed;
        }
      }
    }

    private event ChangedEventHandler? Changed_;

    /// <summary>
    /// Forwards element change notifications to this model's subscribers with the original sender
    /// and arguments.
    /// </summary>
    private void Element_Changed(object? sender, XObjectChangeEventArgs e) {
      Changed_?.Invoke(sender!, e);
    }

    /// <summary>
    /// Each name can be defined once; a second definition throws until UndefineAttribute removes
    /// the first.
    /// </summary>
    private void AddAttributeRecord(XName name, AttributeRecord record) {
      if (attributeRecords_ != null) {
        if (attributeRecords_.ContainsKey(name)) {
          throw new InvalidOperationException();
        }
      } else {
        attributeRecords_ = new Dictionary<XName, AttributeRecord>();
      }
      attributeRecords_.Add(name, record);
    }

    private AttributeRecord GetAttributeRecord(XName name) {
      if (attributeRecords_ != null && attributeRecords_.TryGetValue(name, out AttributeRecord? record)) {
        return record;
      }
      throw new InvalidOperationException();
    }

    /// <summary>
    /// Throws both when the name is unknown and when it was defined through a different typed
    /// overload, such as asking for a bool record on a name defined as a string.
    /// </summary>
    private TAttributeRecord GetAttributeRecord<TAttributeRecord>(XName name) where TAttributeRecord : AttributeRecord {
      if (attributeRecords_ != null && attributeRecords_.TryGetValue(name, out AttributeRecord? record)) {
        if (record is TAttributeRecord typedRecord) {
          return typedRecord;
        }
      }
      throw new InvalidOperationException();
    }
    
    /// <summary>
    /// Returns the attribute for any record kind, so the int and double setters work on any defined
    /// name.
    /// </summary>
    private XAttribute GetAttribute(XName name) {
      if (attributeRecords_ != null && attributeRecords_.TryGetValue(name, out AttributeRecord? record)) {
        return record.Attribute;
      }
      throw new InvalidOperationException();
    }

    /// <summary>
    /// Reports whether the name was defined, not whether the attribute is present on the element;
    /// ContainsRawAttribute checks presence.
    /// </summary>
    public bool ContainsAttribute(XName name) {
      return attributeRecords_ != null && attributeRecords_.ContainsKey(name);
    }

    public bool ContainsRawAttribute(XName name) {
      return Element.Attribute(name) != null;
    }

    /// <summary>
    /// Detaches the attribute but keeps its record, so a later Set can attach it again.
    /// </summary>
    public void ClearAttribute(XName name) {
      XAttribute attribute = GetAttributeRecord(name).Attribute;
      if (attribute.Parent != null) {
        attribute.Remove();
      }
    }

    /// <summary>
    /// Drops the record as well, which lets the name be defined again.
    /// </summary>
    public void UndefineAttribute(XName name) {
      AttributeRecord record = GetAttributeRecord(name);
      attributeRecords_!.Remove(name);
      XAttribute attribute = record.Attribute;
      if (attribute.Parent != null) {
        attribute.Remove();
      }
    }

    [return: NotNullIfNotNull("filter")]
    public string? GetAttributeValue(XName xname, Func<string?, string?>? filter = null) {
      return GetAttributeValue(Element, xname, filter);
    }

    [return: NotNullIfNotNull("filter")]
    public static string? GetAttributeValue(XElement element, XName xname, Func<string?, string?>? filter = null) {
      XAttribute? attribute = element.Attribute(xname);
      if (attribute == null) {
        return filter?.Invoke(null);
      }
      return filter == null ? attribute.Value : filter(attribute.Value);
    }

    // bool

    public bool DefineAttributeSetDefault(XName name, bool defaultValue) {
      bool value;
      XAttribute attribute;
      // For a new element or a missing attribute, a detached attribute carrying the default is
      // created and not added to the element, so defaults are not written out until a Set call.
      if (IsNewElement || (attribute = Element.Attribute(name)!) == null) {
        attribute = new XAttribute(name, defaultValue.ToString());
        value = defaultValue;
      } else {
        // Text that Boolean.TryParse rejects yields the default, while the record keeps the
        // existing attribute with its original text.
        if (!Boolean.TryParse(attribute.Value, out value)) {
          value = defaultValue;
        }
      }
      AddAttributeRecord(name, new BoolAttribute() { Attribute = attribute, DefaultValue = defaultValue });
      return value;
    }

    /// <summary>
    /// A value equal to the recorded default removes the attribute; for example, with default
    /// false, setting true writes "True" and setting false detaches it.
    /// </summary>
    public void SetAttributeClearOnDefault(XName name, bool value) {
      BoolAttribute record = GetAttributeRecord<BoolAttribute>(name);
      XAttribute attribute = record.Attribute;
      if (value != record.DefaultValue) {
        attribute.Value = value.ToString();
        if (attribute.Parent == null) {
          Element.Add(attribute);
        }
      } else if (attribute.Parent != null) {
        attribute.Remove();
      }
    }

    // int

    public int DefineAttributeSetDefault(XName name, int defaultValue, ValidateIntFunc? validateValue = null) {
      int value;
      XAttribute attribute;
      if (IsNewElement || (attribute = Element.Attribute(name)!) == null) {
        attribute = new XAttribute(name, defaultValue.ToString(CultureInfo.InvariantCulture));
        value = defaultValue;
      } else {
        // Text that fails invariant-culture parsing, or a value the optional validator rejects,
        // yields the default; for example, with a validator allowing only values above 0, "0"
        // returns defaultValue.
        if (!Int32.TryParse(attribute.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ||
            validateValue != null && !validateValue(value)) {
          value = defaultValue;
        }
      }
      AddAttributeRecord(name, new IntAttribute { Attribute = attribute });
      return value;
    }

    public void SetAttribute(XName name, int value) {
      XAttribute attribute = GetAttribute(name);
      attribute.Value = value.ToString(CultureInfo.InvariantCulture);
      if (attribute.Parent == null) {
        Element.Add(attribute);
      }
    }

    // double
    
    public double DefineAttributeSetDefault(XName name, double defaultValue, ValidateDoubleFunc? validateValue = null) {
      double value;
      XAttribute attribute;
      if (IsNewElement || (attribute = Element.Attribute(name)!) == null) {
        attribute = new XAttribute(name, defaultValue.ToString(CultureInfo.InvariantCulture));
        value = defaultValue;
      } else {
        // Parsing uses the invariant culture, so "1.5" is read the same under any locale, and a
        // rejected value falls back to the default.
        if (!Double.TryParse(attribute.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ||
            validateValue != null && !validateValue(value)) {
          value = defaultValue;
        }
      }
      AddAttributeRecord(name, new DoubleAttribute { Attribute = attribute });
      return value;
    }

    public void SetAttribute(XName name, double value) {
      XAttribute attribute = GetAttribute(name);
      attribute.Value = value.ToString(CultureInfo.InvariantCulture);
      if (attribute.Parent == null) {
        Element.Add(attribute);
      }
    }

    // string?

    [return: NotNullIfNotNull("defaultValue")]
    public string? DefineAttributeSetDefault(XName name, string? defaultValue = null, bool emptyIsNull = true) {
      // With emptyIsNull, an empty default is treated as null, and the detached placeholder
      // attribute gets empty text.
      defaultValue = NormalizeStringValue(defaultValue, emptyIsNull);
      string? value;
      XAttribute attribute;
      if (IsNewElement || (attribute = Element.Attribute(name)!) == null) {
        if (defaultValue == null) {
          attribute = new XAttribute(name, String.Empty);
        } else {
          attribute = new XAttribute(name, defaultValue);
        }
        value = defaultValue;
      } else {
        // An existing value is returned as stored, without the empty-to-null normalization.
        value = attribute.Value;
      }
      AddAttributeRecord(name, new StringAttribute { Attribute = attribute, EmptyIsNull = emptyIsNull });
      return value;
    }

    [return: NotNullIfNotNull("initialValue")]
    public string? DefineAttribute(XName name, string? initialValue, bool emptyIsNull = true) {
      initialValue = NormalizeStringValue(initialValue, emptyIsNull);
      string? value;
      XAttribute attribute;
      // Unlike DefineAttributeSetDefault, a non-null initial value is added to the element
      // immediately, while a null one leaves a detached empty attribute.
      if (IsNewElement || (attribute = Element.Attribute(name)!) == null) {
        if (initialValue == null) {
          attribute = new XAttribute(name, String.Empty);
        } else {
          attribute = new XAttribute(name, initialValue);
          Element.Add(attribute);
        }
        value = initialValue;
      } else {
        value = attribute.Value;
      }
      AddAttributeRecord(name, new StringAttribute { Attribute = attribute, EmptyIsNull = emptyIsNull });
      return value;
    }

    /// <summary>
    /// Null, or an empty string when the record has EmptyIsNull, removes the attribute from the
    /// element rather than writing an empty value.
    /// </summary>
    public void SetAttribute(XName name, string? value) {
      StringAttribute record = GetAttributeRecord<StringAttribute>(name);
      XAttribute attribute = record.Attribute;
      value = NormalizeStringValue(value, record.EmptyIsNull);
      if (value != null) {
        attribute.Value = value;
        if (attribute.Parent == null) {
          Element.Add(attribute);
        }
      } else if (attribute.Parent != null) {
        attribute.Remove();
      }
    }

    private static string? NormalizeStringValue(string? value, bool emptyIsNull) {
      if (emptyIsNull && value != null && value.Length == 0) 
        return null;
      return value;
    }

    // IPAddress

    public IPAddress? DefineIPAddressAttribute(XName name) {
      IPAddress? value;
      XAttribute attribute;
      if (IsNewElement || (attribute = Element.Attribute(name)!) == null) {
        attribute = new XAttribute(name, String.Empty);
        value = null;
      } else {
        // Unparseable text leaves value null, and the record still refers to the existing
        // attribute.
        IPAddress.TryParse(attribute.Value, out value);
      }
      AddAttributeRecord(name, new IPAddressAttribute { Attribute = attribute });
      return value;
    }

    /// <summary>
    /// A null address detaches the attribute; otherwise its text form is written and the attribute
    /// is attached.
    /// </summary>
    public void SetAttribute(XName name, IPAddress? address) {
      XAttribute attribute = GetAttributeRecord<IPAddressAttribute>(name).Attribute;
      if (address != null) {
        attribute.Value = address.ToString();
        if (attribute.Parent == null) {
          Element.Add(attribute);
        }
      } else if (attribute.Parent != null) {
        attribute.Remove();
      }
    }

    // Color/index

    public int DefineAttributeSetDefault(XName name, Color defaultArgb, ISwatchColorTable swatch, out Color argb) {
      int index;
      XAttribute attribute;
      if (IsNewElement || (attribute = Element.Attribute(name)!) == null) {
        attribute = new XAttribute(name, defaultArgb.ToString(CultureInfo.InvariantCulture));
        index = -1;
        argb = defaultArgb;
      } else {
        string s = attribute.Value;
        // Integers outside the swatch range are not clamped; they fall through to color parsing.
        if (Int32.TryParse(s, out index) && index >= 0 && index < swatch.Count) {
          argb = swatch[index].ARGB;
        } else {
          // try to parse as a Color
          try {
            index = -1;
            // A FormatException from the converter falls back to the default color with index -1.
            argb = (Color)ColorConverter.ConvertFromString(s);
          } catch (FormatException) {
            index = -1;
            argb = defaultArgb;
          }
        }
      }
      AddAttributeRecord(name, new ColorAttribute { Attribute = attribute });
      return index;
    }

    /// <summary>
    /// Like the Color overload, but the fallback is a swatch index; an in-range defaultIndex is
    /// required, since its swatch entry supplies the fallback color.
    /// </summary>
    public int DefineAttributeSetDefault(XName name, int defaultIndex, ISwatchColorTable swatch, out Color argb) {
      if (defaultIndex < 0 || defaultIndex >= swatch.Count) {
        throw new ArgumentOutOfRangeException(nameof(defaultIndex));
      }
      int index;
      XAttribute attribute;
      if (IsNewElement || (attribute = Element.Attribute(name)!) == null) {
        attribute = new XAttribute(name, defaultIndex.ToString(CultureInfo.InvariantCulture));
        index = defaultIndex;
        argb = swatch[index].ARGB;
      } else {
        string stringValue = attribute.Value;
        if (Int32.TryParse(stringValue, out index)) {
          // An out-of-range integer is replaced by defaultIndex; for example, "20" with 16 entries
          // gives defaultIndex and that entry's color.
          if (index < 0 || index >= swatch.Count) {
            index = defaultIndex;
          }
          argb = swatch[index].ARGB;
        } else {
          // try to parse as a Color
          try {
            argb = (Color)ColorConverter.ConvertFromString(stringValue);
            index = -1;
          } catch (FormatException) {
            index = defaultIndex;
            argb = swatch[index].ARGB;
          }
        }
      }
      AddAttributeRecord(name, new ColorAttribute { Attribute = attribute });
      return index;
    }

    /// <summary>
    /// Stores the index, or the color text when index is -1, using the same encoding the Define
    /// overloads read back.
    /// </summary>
    public void SetAttribute(XName name, int index, Color argb) {
      XAttribute attribute = GetAttributeRecord<ColorAttribute>(name).Attribute;
      attribute.Value = ToValue(index, argb);
      if (attribute.Parent == null) {
        Element.Add(attribute);
      }
    }

    private static string ToValue(int index, Color argb) {
      return index == -1 ? argb.ToString(CultureInfo.InvariantCulture) : index.ToString(CultureInfo.InvariantCulture);
    }

    public static string ToValue(Color argb) {
      return argb.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Holds the XAttribute for one defined name; reading Attribute before it was initialized
    /// throws InvalidOperationException.
    /// </summary>
    private record AttributeRecord {
      private XAttribute? attribute_;

      public XAttribute Attribute {
        get => attribute_ ?? throw new InvalidOperationException();
        init => attribute_ = value;
      }
    }

    /// <summary>
    /// Keeps the default so that SetAttributeClearOnDefault can drop the attribute when the value
    /// matches it.
    /// </summary>
    private record BoolAttribute : AttributeRecord {
      public bool DefaultValue { get; init; }
    }

    private record IntAttribute : AttributeRecord { }

    private record DoubleAttribute : AttributeRecord { }

    /// <summary>
    /// Keeps the empty-to-null choice made at definition so that SetAttribute normalizes values the
    /// same way.
    /// </summary>
    private record StringAttribute : AttributeRecord {
      public bool EmptyIsNull { get; init; }
    }

    private record IPAddressAttribute : AttributeRecord { }

    private record ColorAttribute : AttributeRecord { }
  }
}
