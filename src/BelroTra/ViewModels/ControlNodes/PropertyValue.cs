/*
 * Holds one property value, which is either a numeric range value or a named state, tagged by its
 * PrototypeType. Values come from a prototype's default, from the typed constructors or from
 * implicit conversions. Reading a value as the other kind through the typed accessors throws
 * InvalidOperationException. PropertyValues provides shared constants.
 */
using System;
using System.Globalization;
using System.Text;
using Scripting.DeviceDrivers;
using Scripting.Utilities;

namespace BelroTra.ViewModels.ControlNodes
{
   /// <summary>
   /// As a record, equality compares the type tag, the number and the state, so two values built
   /// from 1.0 are equal.
   /// </summary>
   internal sealed record PropertyValue : IPropertyValue
   {
      private readonly PrototypeType valueType_;
      private readonly double rangeValue_;
      private readonly string? state_;

      public PrototypeType ValueType => valueType_;

      public bool IsRangeValue => ValueType == PrototypeType.Range;

      /// <summary>
      /// Throws unless the value is a Range value; the explicit double conversion also goes through
      /// here.
      /// </summary>
      public double AsRangeValue
      {
         get
         {
            if (ValueType != PrototypeType.Range)
            {
               throw new InvalidOperationException();
            }

            return rangeValue_;
         }
      }

      public static explicit operator double(PropertyValue value) => value.AsRangeValue;
      /// <summary>
      /// Lets a double stand in for a Range value, for example PropertyValue v = 0.5.
      /// </summary>
      public static implicit operator PropertyValue(double d) => new(d);

      public bool IsState => ValueType == PrototypeType.State;

      public string? AsState
      {
         get
         {
            if (ValueType != PrototypeType.State)
            {
               throw new InvalidOperationException();
            }

            return state_;
         }
      }

      public static explicit operator string?(PropertyValue value) => value.AsState;
      /// <summary>
      /// Any string converts to a State value, even one no prototype lists.
      /// </summary>
      public static implicit operator PropertyValue(string s) => new(s);

      /// <summary>
      /// Starts from the prototype's default: DefaultValue for a range prototype and DefaultState
      /// for a state prototype. Any other prototype throws NotSupportedException.
      /// </summary>
      public PropertyValue(Prototype prototype)
      {
         valueType_ = prototype.PrototypeType;
         switch (prototype)
         {
            case RangePrototype rangePrototype:
               rangeValue_ = rangePrototype.DefaultValue;
               break;
            case StatePrototype statePrototype:
               state_ = statePrototype.DefaultState;
               break;
            default:
               throw new NotSupportedException();
         }
      }

      public PropertyValue(double rangeValue)
      {
         valueType_ = PrototypeType.Range;
         rangeValue_ = rangeValue;
      }
      
      public PropertyValue(string state)
      {
         valueType_ = PrototypeType.State;
         state_ = state;
      }

      public override string? ToString()
      {
         // Range values print with the invariant culture, so 0.5 gives "0.5" under every locale;
         // an Undefined tag throws.
         return ValueType switch
         {
            PrototypeType.Range => rangeValue_.ToString(CultureInfo.InvariantCulture),
            PrototypeType.State => state_,
            PrototypeType.Undefined => throw new InvalidOperationException(),
            _ => throw new NotSupportedException()
         };
      }

      private bool PrintMembers(StringBuilder builder)
      {
         builder.Append("ValueType = ");
         builder.Append(ValueType.ToString());
         builder.Append(", IsRangeValue = ");
         builder.Append(IsRangeValue.ToString());
         builder.Append(", AsRangeValue = ");
         builder.Append(AsRangeValue.ToString());
         builder.Append(", IsState = ");
         builder.Append(IsState.ToString());
         builder.Append(", AsState = ");
         builder.Append(AsState);
         return true;
      }
   }

   internal static class PropertyValues
   {
      
      #region Values

      /// <summary>
      /// Shared constants: True and False are State values holding the texts "True" and "False",
      /// not booleans, and Zero is the Range value 0.0.
      /// </summary>
      public static readonly PropertyValue Zero = new(0.0);
      public static readonly PropertyValue True = new("True");
      public static readonly PropertyValue False = new("False");
      
      #endregion
      
   }
}
