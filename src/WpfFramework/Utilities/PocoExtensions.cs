/*
 * Gathers small extension helpers for plain objects: null and numeric-type tests, cached default
 * values for value types, string comparisons in two modes, a sentinel-based IPAddress check,
 * span-based and predicate-based lookups in lists and sets, KeyValuePair deconstruction and
 * display text for enum members. The helpers are independent except that the list and Any variants
 * call the single-string comparisons. The only shared state is the default-value cache.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;

namespace WpfFramework.Utilities {
  internal static class PocoExtensions {
    private static readonly Dictionary<Type, Object> defaultValueCache_ = new();
    /// <summary>
    /// Lets a caller test and bind a reference in one expression, as in if(x.IsObject(out var y));
    /// the output is the input itself.
    /// </summary>
    public static Boolean IsObject<T>(this T @ref, [NotNullWhen(true)] out T? @object) where T : class {
      @object = @ref;
      return @object != null;
    }


    public static Boolean IsNumericType(this Object @object) {
      return IsNumericType(@object.GetType());
    }

    public static Boolean IsNumericType(this Type type) {
      // The IsEnum test is needed because Type.GetTypeCode reports an enum by its underlying
      // integer code. Char and Boolean are not counted as numeric.
      return type.IsEnum == false && Type.GetTypeCode(type) switch {
        TypeCode.Int32 => true,
        TypeCode.Int64 => true,
        TypeCode.Int16 => true,
        TypeCode.SByte => true,
        TypeCode.UInt32 => true,
        TypeCode.UInt64 => true,
        TypeCode.UInt16 => true,
        TypeCode.Byte => true,
        TypeCode.Single => true,
        TypeCode.Double => true,
        TypeCode.Decimal => true,
        _ => false
      };
    }

    /// <summary>
    /// Value types get a zero-initialised instance from Activator.CreateInstance, built once per
    /// type and then served boxed from the static cache. Reference types always yield null without
    /// touching the cache.
    /// </summary>
    public static Object? GetDefaultValue(this Type type) {
      if(type.IsValueType) {
        if(!defaultValueCache_.TryGetValue(type, out Object? value)) {
          value = Activator.CreateInstance(type);
          defaultValueCache_.Add(type, value!);
        }
        return value;
      }
      return null;
    }

    public static Boolean EqualsIgnoreCase(this String? @string, String? other) {
      return String.Equals(@string, other, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// InvariantCulture comparison is culture-neutral but still case-sensitive, so "a" and "A"
    /// differ here, while the IgnoreCase variants match them by ordinal rules.
    /// </summary>
    public static Boolean EqualsIgnoreCulture(this String? @string, String? other) {
      return String.Equals(@string, other, StringComparison.InvariantCulture);
    }

    /// <summary>
    /// The Any variants return false for an empty list and stop at the first match.
    /// </summary>
    public static Boolean EqualsAnyIgnoreCase(this String @string, params String[] list) {
      return list.Any(member => @string.EqualsIgnoreCase(member));
    }

    public static Boolean EqualsAnyIgnoreCulture(this String @string, params String[] list) {
      return list.Any(member => @string.EqualsIgnoreCulture(member));
    }

    public static Boolean StartsWithIgnoreCase(this String @string, String value) {
      return @string.StartsWith(value, StringComparison.OrdinalIgnoreCase);
    }

    public static Boolean StartsWithIgnoreCulture(this String @string, String value) {
      return @string.StartsWith(value, StringComparison.InvariantCulture);
    }

    public static Boolean StartsWithAnyIgnoreCase(this String @string, params String[] list) {
      return list.Any(member => @string.StartsWithIgnoreCase(member));
    }

    public static Boolean StartsWithAnyIgnoreCulture(this String @string, params String[] list) {
      return list.Any(member => @string.StartsWithIgnoreCulture(member));
    }

    public static Boolean EndsWithIgnoreCase(this String @string, String value) {
      return @string.EndsWith(value, StringComparison.OrdinalIgnoreCase);
    }

    public static Boolean EndsWithIgnoreCulture(this String @string, String value) {
      return @string.EndsWith(value, StringComparison.InvariantCulture);
    }

    public static Boolean EndsWithAnyIgnoreCase(this String @string, params String[] list) {
      return list.Any(member => @string.EndsWithIgnoreCase(member));
    }

    public static Boolean EndsWithAnyIgnoreCulture(this String @string, params String[] list) {
      return list.Any(member => @string.EndsWithIgnoreCulture(member));
    }

    public static Boolean ContainsIgnoreCase(this String @string, String pattern) {
      return @string.Contains(pattern, StringComparison.OrdinalIgnoreCase);
    }

    public static Boolean ContainsIgnoreCulture(this String @string, String pattern) {
      return @string.Contains(pattern, StringComparison.InvariantCulture);
    }

    public static Boolean ContainsIgnoreCase(this IEnumerable<String> list, String @string) {
      return list.Any(member => @string.EqualsIgnoreCase(member));
    }

    public static Boolean ContainsIgnoreCulture(this IEnumerable<String> list, String @string) {
      return list.Any(member => @string.EqualsIgnoreCulture(member));
    }

    public static readonly IPAddress InvalidAddress = new(0);

    public static Boolean IsValidAddress(this IPAddress? address) {
      return (address != null && address!= InvalidAddress);
    }

    public static Boolean IsInvalidAddress(this IPAddress? address) {
      return (address == InvalidAddress);
    }

    /// <summary>
    /// Maps the sentinel to null and passes any other address, including null, through unchanged.
    /// </summary>
    public static IPAddress? FilterAddress(this IPAddress? address) {
      return (address != InvalidAddress) ? address : null;
    }

    /// <summary>
    /// Matches item ordinally and case-sensitively against each entry without allocating a string,
    /// returning the first index or -1. Separate overloads for arrays, List, IList and
    /// IReadOnlyList exist because arrays and List&lt;String&gt; implement both list interfaces,
    /// and a call on them would otherwise be ambiguous.
    /// </summary>
    public static Int32 IndexOf(this String[] list, ReadOnlySpan<Char> item) {
      for(int index = 0; index<list.Length; ++index) {
        if(item.SequenceEqual(list[index])) {
          return index;
        }
      }
      return -1;
    }

    public static Int32 IndexOf(this List<String> list, ReadOnlySpan<Char> item) {
      for(int index = 0; index<list.Count; ++index) {
        if(item.SequenceEqual(list[index])) {
          return index;
        }
      }
      return -1;
    }

    public static Int32 IndexOf(this IList<String> list, ReadOnlySpan<Char> item) {
      for(int index = 0; index<list.Count; ++index) {
        if(item.SequenceEqual(list[index])) {
          return index;
        }
      }
      return -1;
    }

    public static Int32 IndexOf(this IReadOnlyList<String> list, ReadOnlySpan<Char> item) {
      for(int index = 0; index<list.Count; ++index) {
        if(item.SequenceEqual(list[index])) {
          return index;
        }
      }
      return -1;
    }

    /// <summary>
    /// Both set lookups scan every member linearly with an ordinal span comparison instead of using
    /// the set's hashing, so a lookup costs up to one comparison per member.
    /// </summary>
    public static Boolean Contain(this HashSet<String> set, ReadOnlySpan<Char> item) {
      foreach(String member in set) {
        if(item.SequenceEqual(member)) {
          return true;
        }
      }
      return false;
    }

    public static Boolean Contains(this ISet<String> set, ReadOnlySpan<Char> item) {
      foreach(String member in set) {
        if(item.SequenceEqual(member)) {
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Uses EqualityComparer&lt;T&gt;.Default, so it honours IEquatable&lt;T&gt;, and a null item
    /// matches a null entry.
    /// </summary>
    public static Int32 IndexOf<T>(this IReadOnlyList<T> list, T item) {
      for(int index = 0; index<list.Count; ++index) {
        if(EqualityComparer<T>.Default.Equals(item, list[index])) {
          return index;
        }
      }
      return -1;
    }

    /// <summary>
    /// Returns the index of the first element the predicate accepts, or -1 when none does or the
    /// list is empty.
    /// </summary>
    public static Int32 IndexOf<T>(this List<T> list, Predicate<T> predicate) {
      for(int index = 0; index<list.Count; ++index) {
        if(predicate.Invoke(list[index])) {
          return index;
        }
      }
      return -1;
    }

    public static Int32 IndexOf<T>(this IList<T> list, Predicate<T> predicate) {
      for(int index = 0; index<list.Count; ++index) {
        if(predicate.Invoke(list[index])) {
          return index;
        }
      }
      return -1;
    }

    public static Int32 IndexOf<T>(this IReadOnlyList<T> list, Predicate<T> predicate) {
      for(int index = 0; index<list.Count; ++index) {
        if(predicate.Invoke(list[index])) {
          return index;
        }
      }
      return -1;
    }

    public static void Deconstruct<TKey, TValue>(this KeyValuePair<TKey, TValue> k, out TKey key, out TValue value) {
      key = k.Key;
      value = k.Value;
    }

    /// <summary>
    /// A DescriptionAttribute on the member supplies the text. Otherwise a space is inserted before
    /// each capital that does not start a word, so DarkRed becomes "Dark Red" and HTTPServer
    /// becomes "H T T P Server". A combined flags value has no single member, so it falls through
    /// to the regex.
    /// </summary>
    public static String ToDescriptionString(this Enum @enum, Boolean expandCamelCase = true) {
      string memberName = @enum.ToString();
      MemberInfo[] mi = @enum.GetType().GetMember(memberName);
      if(mi != null && mi.Length > 0) {
        Object[] attributes = mi[0].GetCustomAttributes(typeof(DescriptionAttribute), false);
        if(attributes != null && attributes.Length > 0)
          return ((DescriptionAttribute)attributes.First()).Description;
      }
      return expandCamelCase ? Regex.Replace(memberName, @"(\B[A-Z])", " $1") : memberName;
    }
  }
}
