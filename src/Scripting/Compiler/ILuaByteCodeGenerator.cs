/*
 * Accepts analysed argument lists and appends them as functions to generated Lua bytecode.
 */
using System.Collections.Generic;

namespace Scripting.Compiler;

internal interface ILuaByteCodeGenerator
{
    void AppendFunction(List<LuaAnalyserArgument> arguments);
}
