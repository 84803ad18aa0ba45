/*
 * Pairs a span of source text, given by offset and length, with text.
 */
namespace Scripting.Compiler
{
    public readonly record struct LuaError(int Offset, int Length, string Text);
}
