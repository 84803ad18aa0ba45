/*
 * Wraps a (Name, Value) value tuple in a named read-only struct and forwards equality, hashing,
 * ordering, ToString and the tuple interfaces to it, so a pair behaves as its tuple would.
 * Ordering compares Name first and compares Value only when the names are equal, each with its
 * type's default comparer. ToString yields text such as "(Width, 10)".
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;

namespace WpfFramework.Utilities {
  internal readonly struct NameValuePair<TValue>: IComparable, IComparable<NameValuePair<TValue>>, IEquatable<NameValuePair<TValue>>, IComparable<(String, TValue)>, IEquatable<(String, TValue)>, IStructuralComparable, IStructuralEquatable, ITuple {
    private readonly (String Name, TValue Value) tuple_;

    public NameValuePair(String name, TValue value) {
      tuple_ = (name, value);
    }

    public String Name => tuple_.Name;
    public TValue Value => tuple_.Value;
    public override String ToString() {
      return tuple_.ToString();
    }
    public Int32 CompareTo(NameValuePair<TValue> other) {
      return tuple_.CompareTo(other.tuple_);
    }
    public Int32 CompareTo((String, TValue) other) {
      return tuple_.CompareTo(other);
    }
    public Boolean Equals((String, TValue) other) {
      return tuple_.Equals(other);
    }
    public Boolean Equals(NameValuePair<TValue> other) {
      return tuple_.Equals(other.tuple_);
    }
    /// <summary>
    /// A boxed (String, TValue) tuple is not unwrapped here and so compares unequal, unlike in the
    /// typed overload that takes a tuple.
    /// </summary>
    public override Boolean Equals(Object? obj) {
      return obj is NameValuePair<TValue> other && Equals(other);
    }
    public override Int32 GetHashCode() {
      return tuple_.GetHashCode();
    }
    /// <summary>
    /// Forwarding passes the object to the tuple's own comparison, unwrapping a NameValuePair
    /// argument first so that it is compared as a tuple would compare it.
    /// </summary>
    Int32 IComparable.CompareTo(Object? obj) {
      return ((IComparable)tuple_).CompareTo(obj is NameValuePair<TValue> other ? other.tuple_ : obj);
    }
    /// <summary>
    /// These pass the argument on unchanged, so unlike IComparable.CompareTo they expect the other
    /// side to be a (String, TValue) tuple rather than a pair.
    /// </summary>
    Int32 IStructuralComparable.CompareTo(Object? other, IComparer comparer) {
      return ((IStructuralComparable)tuple_).CompareTo(other, comparer);
    }
    Boolean IStructuralEquatable.Equals(Object? other, IEqualityComparer comparer) {
      return ((IStructuralEquatable)tuple_).Equals(other, comparer);
    }
    Int32 IStructuralEquatable.GetHashCode(IEqualityComparer comparer) {
      return ((IStructuralEquatable)tuple_).GetHashCode(comparer);
    }
    Int32 ITuple.Length => ((ITuple)tuple_).Length;
    Object? ITuple.this[Int32 index] => ((ITuple)tuple_)[index];
  }
}
