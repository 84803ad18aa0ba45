/*
 * Builds the text of single Lua function calls that set, update, toggle, restore or read a node's
 * property, or fire a node's action. Each call ends in a newline. String arguments are written
 * between double quotes and numbers in invariant form. Each Get method creates its own
 * StringBuilder and hands it to the matching Append extension, which writes into the caller's
 * builder and returns it so several calls can be chained into one script. The IPropertyValue
 * overloads pick the numeric or the quoted-state form from the value before writing.
 */
using System;
using System.Globalization;
using System.Text;
using Scripting.Utilities;

namespace Scripting.Compiler;

internal static class LuaGenerator {
  /// <summary>
  /// Throws InvalidOperationException, through the Append overload, when the value is neither a
  /// range value nor a state.
  /// </summary>
  public static string GetSetPropertySnippet(string node, string property,
      IPropertyValue value, string flags) {
    StringBuilder builder = new StringBuilder();
    AppendSetPropertySnippet(builder, node, property, value, flags);
    return builder.ToString();
  }

  public static string GetSetPropertySnippet(string node, string property,
      double value, string flags) {
    StringBuilder builder = new StringBuilder();
    AppendSetPropertySnippet(builder, node, property, value, flags);
    return builder.ToString();
  }

  public static string GetSetPropertySnippet(string node, string property,
      string state, string flags) {
    StringBuilder builder = new StringBuilder();
    AppendSetPropertySnippet(builder, node, property, state, flags);
    return builder.ToString();
  }

  public static StringBuilder AppendSetPropertySnippet(this StringBuilder builder,
      string node, string property, IPropertyValue value, string flags) {
    // The range check comes first, so a range value is written as a bare number and a state as a
    // quoted string; a value that is neither throws.
    if (value.IsRangeValue)
      return AppendSetPropertySnippet(builder, node, property, value.AsRangeValue,
          flags);
    else if (value.IsState)
      return AppendSetPropertySnippet(builder, node, property, value.AsState, flags);
    else
      throw new InvalidOperationException();
  }

  public static StringBuilder AppendSetPropertySnippet(this StringBuilder builder,
      string node, string property, double value, string flags) {
    // Node, property and state are inserted between quotes as given, so a value containing a
    // double quote or backslash yields a broken Lua string literal. Numbers are written with a
    // decimal point whatever the culture, since a comma would split the argument.
    builder.Append("set_property")
        .Append("(\"")
        .Append(node)
        .Append("\", ")
        .Append("\"")
        .Append(property)
        .Append("\", ")
        .Append(value.ToString(CultureInfo.InvariantCulture));
    // Flags are optional: null or empty leaves out the fourth argument, so node n, property p,
    // value 0.5 and no flags give set_property("n", "p", 0.5).
    if (flags is not null && flags.Length > 0)
      builder.Append(", \"").Append(flags).Append('"');
    builder.Append(")\n");
    return builder;
  }

  public static StringBuilder AppendSetPropertySnippet(this StringBuilder builder,
      string node, string property, string state, string flags) {
    // Same layout as the numeric form except that the state is quoted, so state on with flags f
    // gives set_property("n", "p", "on", "f").
    builder.Append("set_property")
        .Append("(\"")
        .Append(node)
        .Append("\", ")
        .Append("\"")
        .Append(property)
        .Append("\", ")
        .Append("\"")
        .Append(state)
        .Append('"');
    if (flags is not null && flags.Length > 0)
      builder.Append(", \"").Append(flags).Append('"');
    builder.Append(")\n");
    return builder;
  }

  public static string GetUpdatePropertySnippet(string node, string property,
      IPropertyValue value) {
    StringBuilder builder = new StringBuilder();
    AppendUpdatePropertySnippet(builder, node, property, value);
    return builder.ToString();
  }

  public static string GetUpdatePropertySnippet(string node, string property,
      double value) {
    StringBuilder builder = new StringBuilder();
    AppendUpdatePropertySnippet(builder, node, property, value);
    return builder.ToString();
  }

  public static StringBuilder AppendUpdatePropertySnippet(this StringBuilder builder,
      string node, string property, IPropertyValue value) {
    // Only range values can be updated; a state throws here, unlike the set form which accepts
    // both kinds.
    if (value.IsRangeValue)
      return AppendUpdatePropertySnippet(builder, node, property, value.AsRangeValue);
    else
      throw new InvalidOperationException();
  }

  public static StringBuilder AppendUpdatePropertySnippet(this StringBuilder builder,
      string node, string property, double value) {
    // Takes no flags, so the call always carries exactly three arguments.
    builder.Append("update_property")
        .Append("(\"")
        .Append(node)
        .Append("\", ")
        .Append("\"")
        .Append(property)
        .Append("\", ")
        .Append(value.ToString(CultureInfo.InvariantCulture));
    builder.Append(")\n");
    return builder;
  }

  public static string GetSetPropertyPreviousSnippet(string node, string property) {
    StringBuilder builder = new StringBuilder();
    AppendSetPropertyPreviousSnippet(builder, node, property);
    return builder.ToString();
  }

  public static StringBuilder AppendSetPropertyPreviousSnippet(this StringBuilder builder,
      string node, string property) {
    // Restoring the previous value needs only node and property, so no value argument is written.
    builder.Append("set_property_previous")
        .Append("(\"")
        .Append(node)
        .Append("\", ")
        .Append("\"")
        .Append(property)
        .Append("\")\n");
    return builder;
  }

  public static string GetTogglePropertySnippet(string node, string property,
      IPropertyValue state0, IPropertyValue state1) {
    StringBuilder builder = new StringBuilder();
    // Both values are converted with AsState before quoting; no kind check is made here, unlike
    // the set and update forms.
    AppendTogglePropertySnippet(builder, node, property, state0.AsState, state1.AsState);
    return builder.ToString();
  }

  public static string GetTogglePropertySnippet(string node, string property,
      string state0, string state1) {
    StringBuilder builder = new StringBuilder();
    AppendTogglePropertySnippet(builder, node, property, state0, state1);
    return builder.ToString();
  }

  public static StringBuilder AppendTogglePropertySnippet(this StringBuilder builder,
      string node, string property, string state0, string state1) {
    // The two states are written in the order given, e.g. toggle_property("n", "p", "off", "on").
    builder.Append("toggle_property")
        .Append("(\"")
        .Append(node)
        .Append("\", ")
        .Append("\"")
        .Append(property)
        .Append("\", ")
        .Append("\"")
        .Append(state0)
        .Append("\", ")
        .Append("\"")
        .Append(state1)
        .Append("\")\n");
    return builder;
  }

  public static string GetGetPropertySnippet(string node, string property) {
    StringBuilder builder = new StringBuilder();
    AppendGetPropertySnippet(builder, node, property);
    return builder.ToString();
  }

  public static StringBuilder AppendGetPropertySnippet(this StringBuilder builder,
      string node, string property) {
    // Same two-argument shape as set_property_previous, differing only in the function name.
    builder.Append("get_property")
        .Append("(\"")
        .Append(node)
        .Append("\", ")
        .Append("\"")
        .Append(property)
        .Append("\")\n");
    return builder;
  }

  public static string GetFireActionSnippet(string node, string action) {
    StringBuilder builder = new StringBuilder();
    // Unlike the other calls this one has no Append counterpart, so it cannot be chained into a
    // shared builder.
    builder.Append("fire_action(\"").Append(node).Append("\", \"")
        .Append(action).Append("\")\n");
    return builder.ToString();
  }
}
