/*
 * Validation hooks a Lua compiler calls to check ports, device properties, actions, pages,
 * buttons, visual states and timers, each returning a LuaLookupResult.
 */
using System.Collections.Generic;
using Scripting.Utilities;

namespace Scripting.Compiler;

internal interface ILuaLookup
{
    LuaLookupResult ValidateSetOutput(string port);

    /// <summary>
    /// The state-valued overload also outputs the list of valid states.
    /// </summary>
    LuaLookupResult ValidateSetProperty(string device, string property, string state,
        out IReadOnlyList<string> validStates);
    
    /// <summary>
    /// The numeric overload outputs the valid range and step instead.
    /// </summary>
    LuaLookupResult ValidateSetProperty(string device, string property, double value,
        out RangeStep validRange);
    
    LuaLookupResult ValidateGetProperty(string device, string property);
    
    LuaLookupResult ValidateAction(string device, string action);
    
    LuaLookupResult ValidatePage(string page);

    LuaLookupResult ValidateButton(int button);

    LuaLookupResult ValidateVisualState(string style, string visualState);
    
    LuaLookupResult ValidateTimer(string timer);
}
