/*
 * Holds the fixed English texts used as exception messages, such as the color-format error raised
 * by ColorHelper; each property returns the same literal on every read.
 */
using System;

namespace WpfFramework.Utilities {
  internal static class StringTable {
    public static String INVALID_ARGUMENT => "Invalid argument.";
    public static String NULL_ARGUMENT => "Invalid null argument.";
    public static String ARGUMENT_RANGE_ERROR => "Argument out of range.";
    public static String INVALID_GENERIC_ARGUMENT => "Invalid generic argument.";
    public static String INVALID_PROPERTY_VALUE => "Invalid property value.";
    public static String INCOMPATIBLE_ARGUMENTS => "Incompatible arguments.";
    public static String INVALID_FORMAT => "Invalid format.";
    public static String INVALID_FILE_FORMAT => "Invalid file-format.";
    public static String INVALID_COLOR_FORMAT => "Invalid color format.";
    public static String INVALID_READ_ONLY_ACCESS => "Trying to update a read-only object.";
    public static String MISSING_CLASS_INFO => "Missing class method, property or field.";
  }
}
