/*
 * Declares an internal EmbeddedAttribute in Microsoft.CodeAnalysis that can be applied to classes,
 * structs, enums, interfaces, delegates and several member kinds. It is excluded from code
 * coverage, and warnings are suppressed for the rest of the file.
 */
namespace Microsoft.CodeAnalysis;

#pragma warning disable

[global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
[global::System.AttributeUsage(
    global::System.AttributeTargets.Class |
    global::System.AttributeTargets.Struct |
    global::System.AttributeTargets.Enum |
    global::System.AttributeTargets.Constructor |
    global::System.AttributeTargets.Method |
    global::System.AttributeTargets.Property |
    global::System.AttributeTargets.Field |
    global::System.AttributeTargets.Event |
    global::System.AttributeTargets.Interface |
    global::System.AttributeTargets.Delegate)]
internal sealed class EmbeddedAttribute : global::System.Attribute { }
