/*
 * Holds one analysed call argument: its source offset and length, plus a value that is a string, a
 * double or a bool. Each constructor fixes the value's type, and all numbers, hex included, are
 * stored as double. The As methods cast and throw on a type mismatch, while the Try methods test
 * the type and return false instead. Integer access accepts only doubles with no fractional part.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using CommunityToolkit.HighPerformance.Buffers;

namespace Scripting.Compiler
{
    internal readonly record struct LuaAnalyserArgument
    {
        public int Offset { get; }
        public int Length { get; }
        public object? Value { get; }

        public LuaAnalyserArgument(int offset, string value)
        {
            Offset = offset;
            Length = value.Length;
            Value = value;
        }

        public LuaAnalyserArgument(int offset, ReadOnlySpan<char> value)
        {
            Offset = offset;
            Length = value.Length;
            // Equal non-empty spans get one shared pooled string instance; an empty span maps
            // straight to string.Empty.
            Value = value.Length == 0 ? string.Empty : StringPool.Shared.GetOrAdd(value);
        }
        
        public string AsString() => (string) Value!;
        public bool TryAsString([NotNullWhen(true)] out string? value)
        {
            value = Value as string;
            return value != null;
        }
        
        public LuaAnalyserArgument(int offset, int length, double value)
        {
            Offset = offset;
            Length = length;
            Value = value;
        }

        public static LuaAnalyserArgument CreateNumber(int offset, ReadOnlySpan<char> value) =>
            new(offset, value.Length, double.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture));
        public static LuaAnalyserArgument CreateHexNumber(int offset, ReadOnlySpan<char> value) =>
            new(offset, value.Length, (double)uint.Parse(value[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture));
        
        public double AsNumber() => (double) Value!;
        public bool TryAsNumber(out double value)
        {
            if (Value is double d)
            {
                value = d;
                return true;
            }

            value = Double.NaN;
            return false;
        }

        public int AsInteger()
        {
            double v = AsNumber();
            int re = (int) v;
            // The cast to int drops any fraction, so 2.5 becomes 2, differs from the original and
            // throws, while 3.0 returns 3.
            if ((int) v != v) throw new InvalidCastException();
            return re;
        }

        public bool TryAsInteger(out int value)
        {
            if (Value is double dbl)
            {
                var i = (int) dbl;
                if (i == dbl)
                {
                    value = i;
                    return true;
                }
            }

            value = default;
            return false;
        }

        public LuaAnalyserArgument(int offset, bool value)
        {
            Offset = offset;
            // 4 and 5 are the lengths of the literals true and false.
            Length = value ? 4 : 5;
            Value = value;
        }

        public bool AsBool() => (bool) Value!;
        public bool TryAsBool(out bool value)
        {
            if (Value is bool v)
            {
                value = v;
                return true;
            }

            value = default;
            return false;
        }
    }
}
