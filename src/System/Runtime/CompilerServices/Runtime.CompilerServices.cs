/*
 * Internal declarations of the compiler's nullability attributes, NullableAttribute and
 * NullableContextAttribute, placed in System.Runtime.CompilerServices and hidden from editor
 * browsing.
 */
using System;
using System.ComponentModel;

namespace System.Runtime.CompilerServices;

#pragma warning disable

/// <summary>Used by the compiler to indicate reference type nullability</summary>
[EditorBrowsable(EditorBrowsableState.Never)]
[AttributeUsage(
    AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event |
    AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.GenericParameter,
    AllowMultiple = false, Inherited = false)]
internal sealed class NullableAttribute : Attribute
{
    /// <summary>
    /// Holds one flag per type position. The single-byte constructor wraps its value in a
    /// one-element array.
    /// </summary>
    public readonly byte[] NullableFlags;

    public NullableAttribute( byte a )
    {
        NullableFlags = new[] { a };
    }

    public NullableAttribute( byte[] a )
    {
        // Stores the caller's array itself, not a copy.
        NullableFlags = a;
    }
}

/// <summary>Used by the compiler to indicate reference type nullability</summary>
[EditorBrowsable(EditorBrowsableState.Never)]
[AttributeUsage(
    AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Interface | AttributeTargets.Delegate,
    AllowMultiple = false, Inherited = false)]
internal sealed class NullableContextAttribute : Attribute
{
    /// <summary>
    /// Default nullability for the members of the annotated scope.
    /// </summary>
    public readonly byte Flag;

    public NullableContextAttribute( byte a )
    {
        Flag = a;
    }
}
