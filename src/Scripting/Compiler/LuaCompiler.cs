using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Scripting.Utilities;

namespace Scripting.Compiler
{
    /// <summary>
    /// Turns a script into device bytecode, either through the external compiler or, in simplified
    /// mode, by mapping recognised calls to fixed instructions of four 4-byte words each.
    /// </summary>
    internal class LuaCompiler : ILuaByteCodeGenerator
    {
        /* DelayByteCode: append a 4-byte value to the byte code buffer that notes to the
        runtime to set a software timer to wake this Lua script from its current sleep */
        public const uint DelayByteCode = 1;

        /* SwitchPageByteCode: append a 4-byte value to the byte code buffer that causes 
        the runtime to switch the frontpanel to the page specified by a 32-bit pageId.
        */
        public const uint SwitchPageByteCode = 0x08;

        /* SetStatePropertyByteCode: sets a property of some device or application to 
        a non-numeric value. The parameters for this instruction are as follows:

        SetStatePropertyByteCode
        uint32: target property ID
        uint32: state to be set
        uint32: flags, indicate how the state should be set, see below
        
        properties may also be set with the SetRangePropertyByteCode function
        which sets a property to a numeric value */
        public const uint SetStatePropertyByteCode = 0x10;

        /* SetRangePropertyByteCode sets a property of some device or application to a
        numeric value. The parameters for this instruction are as follows:

        SetRangePropertyByteCode
        uint32: target property ID
        double: new value of property
        uint32: flags, indicate how the property should be set, see below
        */
        public const uint SetRangePropertyByteCode = 0x11;

        /* SetPropertyPreviousByteCode sets a property to it's previous value, handy if the
        value has been modified by a Fader and you just want it to go back to what it was
        before the Lua script started.
        
        SetPropertyPreviousByteCode
        uint32: target property ID       
        uint32: spare
        uint32: spare
        */
        public const uint SetPropertyPreviousByteCode = 0x12;

        /* UpdateRangePropertyByteCode performs a calc command on a property. The parameters
        are the target property ID and the value.

        UpdateRangePropertyByteCode
        uint32: target property ID
        double: calc value
        uint32: spare
        */
        public const uint UpdateRangePropertyByteCode = 0x13;

        /* ToggleStatePropertyByteCode sets a state property to toggle between two states. The
        parameters are the target property ID, and two states.

        ToggleStatePropertyByteCode
        uint32: target property ID
        uint32: state 1
        uint32: state 2
        */
        public const uint ToggleStatePropertyByteCode = 0x14;
        
        public const uint FireActionByteCode = 0x18;

        /* SetPropertyForceFlag value for flags if the value being sets should be forced on
        the target, this causes the set to write even if the value being set is the same as
        the current value */
        public const uint SetPropertyForceFlag = 1;
        
        public const uint SetPropertyForceAlwaysRunFlag = 17;
        public const uint SetPropertyForceNeverRunFlag = 33;
        public const uint SetPropertyForceRepeat = 4;

        /* SetOutputByteCode sets an output port to a given output state, low or high. The
        parameters are an index into the I/O Port table, and an output state.

        SetOutputByteCode:
        uint32 ioPort (GetIOPortId(ioPort))
        int OutputState (0 for low, 1 for high)
        */
        public const uint SetOutputByteCode = 0x38;

        /* PulseOutputByteCode switches an output port to the specified value (low/high) for a specified
        amount of time, specified in centiseconds (hundreths of a second).

        PulseOutputByteCode:
        uint32 ioPort       (GetIOPortId(ioPort))
        int OutputState     (0 for low, 1 for high)
        int Duration        (duration in centiseconds (hundreths of a second))
        */
        public const uint PulseOutputByteCode = 0x39;

        /* StartTimerByteCode starts a software timer. The parameters are the target timer ID

        StartTimerByteCode:
        uint32 timerId (GetTimerId(timerId))
         */
        public const uint StartTimerByteCode = 0x40;

        /* StopTimerByteCode stops a software timer. The parameters are the target timer ID

        StopTimerByteCode:
        uint32 timerId (GetTimerId(timerId))
         */
        public const uint StopTimerByteCode = 0x41;
        
        public const uint ButtonSetVisualStateByteCode = 0xA0;
        public const uint ButtonResetVisualStateByteCode = 0xA1;
        public const uint ButtonSetColorByteCode = 0xA2;
        public const uint ButtonSetFlagByteCode = 0xA3;
        public const uint ButtonSetLevelFlagByteCode = 0xA4;
        public const uint ButtonSetFlashByteCode = 0xA8;

        public const uint ButtonFlagAltColor = 0x01;

        public const uint ButtonLevelFlagUserDim = 0x10;
        public const uint ButtonLevelFlagUserBright = 0x08;
        public const uint ButtonLevelFlagUserOff = 0x0400;
        public const uint ButtonLevelFlagMaximum = 0x8000;

        public const uint ButtonFlashNone = 0x00;
        public const uint ButtonFlashOnOff = 0x01;
        public const uint ButtonFlashBrightDim = 0x02;
        public const uint ButtonFlashColorAltColor = 0x03;
        
        public const uint BarSetValueByteCode = 0xB0;
        public const uint BarValueAddByteCode = 0xB1;
        public const uint BarMoveSlugByteCode = 0xB2;
        public const uint BarFlashByteCode = 0xB4;

        public static string? Path;

        public LuaCompiler()
        {
        }

        public bool SimplifiedByteCode { get; init; }
        
        public bool Compile(Func<TextReader> scriptReaderFactory, LuaAnalyser analyser)
        {
            // The wait cursor stays locked for the whole compile, which includes waiting for the
            // external compiler process to exit.
            using (WpfFramework.Utilities.WaitCursor.EnableAndLock())
            {
                // Both results are reset first so that a failed compile never leaves output from
                // an earlier run in place.
                LastByteCode = Array.Empty<byte>();
                LastErrors = Array.Empty<(int line, string message)>();
                if (SimplifiedByteCode) return CompileSimplifiedByteCode(scriptReaderFactory, analyser);
                return CompileStandardByteCode(scriptReaderFactory);
            }
        }

        /// <summary>
        /// Pass setLastByteCode as false to run the external compiler only for its syntax check;
        /// its output is then discarded.
        /// </summary>
        private bool CompileStandardByteCode(Func<TextReader> scriptReaderFactory, bool setLastByteCode = true)
        {
            try
            {
                // A null Path makes the throw land in the catch below, so the compile simply
                // reports failure.
                var path = Path ?? throw new InvalidOperationException();
                // Arguments "-s -o - -" read the script from stdin and write the compiled chunk to
                // stdout, with debug information stripped.
                using var proc = Process.Start(new ProcessStartInfo
                {
                    FileName = path,
                    Arguments = "-s -o - -",
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                });
                if (proc is null) return false;

                // Stdout is drained on its own task while stderr is read below, so neither pipe can
                // fill up and stall the compiler. The base stream is copied, not the text reader,
                // so the binary chunk is never decoded as characters.
                var stdOutTask = Task.Run(() =>
                {
                    var memoryStream = new MemoryStream();
                    proc.StandardOutput.BaseStream.CopyTo(memoryStream);
                    return memoryStream.ToArray();
                });

                var procStdin = proc.StandardInput;
                using (var r = scriptReaderFactory())
                {
                    int read;
                    while ((read = r.Read()) != -1) procStdin.Write((char)read);
                    // Stdin has to be closed before stderr is read, because the compiler only
                    // finishes once it sees end of input.
                    procStdin.Close();

                    var stdErrData = proc.StandardError.ReadToEnd();
                    if (stdErrData.Length > 0)
                    {
                        var errorMatch = ErrorRegex.Match(stdErrData);
                        // Only the first stdin:line: message is kept. Stderr text that does not
                        // match leaves LastErrors empty, even though the exit code can still
                        // report failure.
                        if (errorMatch.Success)
                        {
                            // The line group can match an empty string, and int.Parse then throws;
                            // the catch below turns that into a plain failed compile.
                            var lineNum = int.Parse(errorMatch.Groups["line"].Value, CultureInfo.InvariantCulture);
                            LastErrors = new (int line, string message)[] {(lineNum, errorMatch.Groups["error"].Value)};
                        }
                    }

                    var stdOutData = stdOutTask.Result;
                    if (setLastByteCode)
                        LastByteCode = stdOutData;
                }

                if (!proc.HasExited) proc.WaitForExit();
                // Success depends only on the exit code, not on whether anything was written to
                // stderr.
                return proc.ExitCode == 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Simplified mode runs the external compiler once for syntax only, then reads the script a
        /// second time and analyses it into instructions. The reader factory has to return a fresh
        /// reader on each call.
        /// </summary>
        private bool CompileSimplifiedByteCode(Func<TextReader> scriptReaderFactory, LuaAnalyser analyser)
        {
            // A non-null builder means another simplified compile is already running on this
            // instance, so nested or concurrent use is refused.
            if (byteCodeBuilder_ != null) throw new InvalidOperationException();
            /* so compile once to detect syntax errors */
            if (!CompileStandardByteCode(scriptReaderFactory, false)) return false;
            using (var r = scriptReaderFactory())
            {
                byteCodeBuilder_ = new List<byte>(32);
                try
                {
                    var success = analyser.AnalyseForGenerator(r, this);
                    if (success)
                    {
                        // LastByteCode is set only when analysis succeeds; otherwise it stays empty
                        // from the reset in Compile.
                        LastByteCode = byteCodeBuilder_.ToArray();
                    }

                    return success;
                }
                finally
                {
                    byteCodeBuilder_.Clear();
                    // The builder is set back to null, even if the generator throws, so that
                    // AppendFunction throws if it is called outside a simplified compile.
                    byteCodeBuilder_ = null;
                }
            }
        }

        /// <summary>
        /// Called by the analyser once for each call it finds. arguments[0] is the function name
        /// and the rest are the call's arguments. Unknown names are ignored and add no bytes.
        /// </summary>
        void ILuaByteCodeGenerator.AppendFunction(List<LuaAnalyserArgument> arguments)
        {
            if (byteCodeBuilder_ == null) throw new InvalidOperationException();

            string function = arguments[0].AsString();
            if (function.Equals("delay", StringComparison.Ordinal)) { AppendDelayFunc(arguments); return; }
            if (function.Equals("switch_page", StringComparison.Ordinal)) { AppendSwitchPageFunc(arguments); return; }
            if (function.Equals("start_timer", StringComparison.Ordinal) ||
                function.Equals("stop_timer", StringComparison.Ordinal)) { AppendStartStopTimerFunc(arguments); return; }
            if (function.Equals("set_property", StringComparison.Ordinal)) { AppendSetPropertyFunc(arguments); return; }
            if (function.Equals("update_property", StringComparison.Ordinal)) { AppendUpdatePropertyFunc(arguments); return; }
            if (function.Equals("set_property_previous", StringComparison.Ordinal)) { AppendSetPropertyPreviousFunc(arguments); return; }
            if (function.Equals("toggle_property", StringComparison.Ordinal)) { AppendTogglePropertyFunc(arguments); return; }
            if (function.Equals("fire_action", StringComparison.Ordinal)) { AppendFireActionFunc(arguments); return; }
            if (function.Equals("set_output", StringComparison.Ordinal)) { AppendSetOutputFunc(arguments); return; }
            if (function.Equals("pulse_output", StringComparison.Ordinal)) { AppendPulseOutputFunc(arguments); return; }
            if (function.Equals("button_set_visual_state", StringComparison.Ordinal)) { AppendButtonSetVisualStateFunc(arguments); return; }
            if (function.Equals("button_reset_visual_state", StringComparison.Ordinal)) { AppendButtonResetVisualStateFunc(arguments); return; }
            if (function.Equals("button_set_colour", StringComparison.Ordinal)) { AppendButtonSetColorFunc(arguments, false); return; }
            if (function.Equals("button_set_alt_colour", StringComparison.Ordinal)) { AppendButtonSetColorFunc(arguments, true); return; }
            if (function.Equals("button_use_alt", StringComparison.Ordinal)) { AppendButtonSetFlagFunc(arguments, ButtonFlagAltColor); return; }
            if (function.Equals("button_set_dim", StringComparison.Ordinal)) { AppendButtonSetLevelFlagFunc(arguments, ButtonLevelFlagUserDim); return; }
            if (function.Equals("button_set_bright", StringComparison.Ordinal)) { AppendButtonSetLevelFlagFunc(arguments, ButtonLevelFlagUserBright); return; }
            if (function.Equals("button_set_off", StringComparison.Ordinal)) { AppendButtonSetLevelFlagFunc(arguments, ButtonLevelFlagUserOff); return; }
            if (function.Equals("button_set_max", StringComparison.Ordinal)) { AppendButtonSetLevelFlagFunc(arguments, ButtonLevelFlagMaximum); return; }
            if (function.Equals("button_set_flash", StringComparison.Ordinal)) { AppendButtonSetFlashFunc(arguments); return; }
            if (function.Equals("bar_set_value", StringComparison.Ordinal)) { AppendBarSetValueFunc(arguments); return; }
            if (function.Equals("bar_value_add", StringComparison.Ordinal)) { AppendBarValueAddFunc(arguments); return; }
            if (function.Equals("bar_move_slug", StringComparison.Ordinal)) { AppendBarMoveSlugFunc(arguments); return; }
            if (function.Equals("bar_set_flash", StringComparison.Ordinal)) { AppendBarSetFlashFunc(arguments); return; }
        }

        /* delay(seconds) */
        private void AppendDelayFunc(List<LuaAnalyserArgument> arguments)
        {
            // Calls with a wrong argument count or type add nothing, so output is silently skipped
            // rather than reported. Every handler below follows this rule.
            if (arguments.Count != 2) return;
            if (!arguments[1].TryAsInteger(out var seconds)) return;
            Append(DelayByteCode);
            // The integer is written straight to the buffer without any scaling. delay(2.5) fails
            // TryAsInteger and produces no instruction.
            Append(seconds);
            Append(0);
            Append(0);
        }

        /* switch_page(page) */
        private void AppendSwitchPageFunc(List<LuaAnalyserArgument> arguments)
        {
            if (arguments.Count != 2) return;
            if (!arguments[1].TryAsString(out var page)) return;
            var pageId = GetPageId(page);
            Append(SwitchPageByteCode);
            Append(pageId);
            Append(0);
            Append(0);
        }

        /* start_timer(timer)
         * stop_timer(timer)
         */
        private void AppendStartStopTimerFunc(List<LuaAnalyserArgument> arguments)
        {
            if (arguments.Count != 2) return;
            if (!arguments[1].TryAsString(out var timer)) return;
            // arguments[0] is known to be start_timer or stop_timer, because AppendFunction sends
            // only those two names here.
            var isStart = arguments[0].AsString().Equals("start_timer", StringComparison.Ordinal);
            var bytecode = isStart ? StartTimerByteCode : StopTimerByteCode;
            var timerId = GetTimerId(timer);
            Append(bytecode);
            Append(timerId);
            Append(0);
            Append(0);
        }

        /* set_property(device, property, action)
         * set_property(device, property, value)
         * set_property(device, property, action, option)
         * set_property(device, property, value, option)
         */
        private void AppendSetPropertyFunc(List<LuaAnalyserArgument> arguments)
        {
            // Count includes the function name, so 4 means three script arguments and 5 means
            // four.
            if (arguments.Count != 4 && arguments.Count != 5) return;
            if (!arguments[1].TryAsString(out var device)) return;
            if (!arguments[2].TryAsString(out var property)) return;
            uint mode = 0;
            if (arguments.Count == 5)
            {
                if (arguments[4].TryAsString(out var modeStr))
                {
                    // A mode string that is not recognised, or a fifth argument that is not a
                    // string, falls back to flags 0.
                    mode = modeStr switch
                    {
                        "force" => SetPropertyForceFlag,
                        "force+run" => SetPropertyForceAlwaysRunFlag,
                        "force-run" => SetPropertyForceNeverRunFlag,
                        "repeat" => SetPropertyForceRepeat,
                        _ => 0,
                    };
                }
            }

            var propertyId = GetPropertyId(device, property);
            // A string fourth argument becomes a state set using its CRC. Anything else goes to
            // the range form, where AsNumber throws if the value is a bool.
            if (arguments[3].TryAsString(out var state))
            {
                Append(SetStatePropertyByteCode);
                Append(propertyId);
                var stateId = GetStateId(state);
                Append(stateId);
                Append(mode);
            }
            else
            {
                Append(SetRangePropertyByteCode);
                Append(propertyId);
                // Although the layout comment says double, the value is written as a 4-byte float,
                // so every instruction stays four words long.
                Append(arguments[3].AsNumber());
                Append(mode);
            }
        }

        /* update_property(device, property, value) */
        private void AppendUpdatePropertyFunc(List<LuaAnalyserArgument> arguments)
        {
            if (arguments.Count != 4) return;
            if (!arguments[1].TryAsString(out var device)) return;
            if (!arguments[2].TryAsString(out var property)) return;
            if (!arguments[3].TryAsNumber(out var value)) return;
            var propertyId = GetPropertyId(device, property);
            Append(UpdateRangePropertyByteCode);
            Append(propertyId);
            // This number is also written as a float. For example, 0.1 is stored as its nearest
            // float value, not as a double.
            Append(value);
            Append(0);
        }

        /* set_property_previous(device, property) */
        private void AppendSetPropertyPreviousFunc(List<LuaAnalyserArgument> arguments)
        {
            if (arguments.Count != 3) return;
            if (!arguments[1].TryAsString(out var device)) return;
            if (!arguments[2].TryAsString(out var property)) return;
            var propertyId = GetPropertyId(device, property);
            Append(SetPropertyPreviousByteCode);
            Append(propertyId);
            Append(0);
            Append(0);
        }

        /* toggle_property(device, property, state_1, state_2) */
        private void AppendTogglePropertyFunc(List<LuaAnalyserArgument> arguments)
        {
            if (arguments.Count != 5) return;
            if (!arguments[1].TryAsString(out var device)) return;
            if (!arguments[2].TryAsString(out var property)) return;
            if (!arguments[3].TryAsString(out var state1)) return;
            if (!arguments[4].TryAsString(out var state2)) return;
            // Writing the opcode before the ids are computed is fine, because the Get...Id helpers
            // only hash and never append anything.
            Append(ToggleStatePropertyByteCode);
            var propertyId = GetPropertyId(device, property);
            Append(propertyId);
            var stateId = GetStateId(state1);
            Append(stateId);
            stateId = GetStateId(state2);
            Append(stateId);
        }

        /* fire_action(device, action) */
        private void AppendFireActionFunc(List<LuaAnalyserArgument> arguments)
        {
            if (arguments.Count != 3) return;
            if (!arguments[1].TryAsString(out var device)) return;
            if (!arguments[2].TryAsString(out var action)) return;
            var actionId = GetActionId(device, action);
            Append(FireActionByteCode);
            Append(actionId);
            Append(0);
            Append(0);
        }

        /* set_output(ioPort, outputState) */
        private void AppendSetOutputFunc(List<LuaAnalyserArgument> arguments)
        {
            if (arguments.Count != 3) return;
            if (!arguments[1].TryAsString(out var ioPort)) return;
            if (!arguments[2].TryAsString(out var state)) return;
            var thisIOPort = GetIOPortId(ioPort);
            // Only the exact text "low" gives 0. Any other string, including "LOW", gives high.
            var outputState = state.Equals("low", StringComparison.Ordinal) ? 0 : 1;
            Append(SetOutputByteCode);
            Append(thisIOPort);
            Append(outputState);
            Append(0);
        }

        /* pulse_output(ioPort, outputState, duration) */
        private void AppendPulseOutputFunc(List<LuaAnalyserArgument> arguments)
        {
            if (arguments.Count != 4) return;
            if (!arguments[1].TryAsString(out var ioPort)) return;
            if (!arguments[2].TryAsString(out var state)) return;
            if (!arguments[3].TryAsInteger(out var duration)) return;
            var thisIOPort = GetIOPortId(ioPort);
            var outputState = state.Equals("low", StringComparison.Ordinal) ? 0 : 1;
            Append(PulseOutputByteCode);
            Append(thisIOPort);
            Append(outputState);
            // The duration is passed through unchanged, in centiseconds. For example, 150 means
            // 1.5 seconds.
            Append(duration);
        }

        /* button_set_visual_state(buttonid, style, style_state) */
        private void AppendButtonSetVisualStateFunc(List<LuaAnalyserArgument> arguments)
        {
            if (arguments.Count != 4) return;
            if (!arguments[1].TryAsInteger(out var controlId)) return;
            if (!arguments[2].TryAsString(out var style)) return;
            if (!arguments[3].TryAsString(out var styleState)) return;
            var styleStateId = GetVisualStateId(style, styleState);
            Append(ButtonSetVisualStateByteCode);
            Append(controlId);
            Append(styleStateId);
            Append(0);
        }

        /* button_reset_visual_state(buttonid) */
        private void AppendButtonResetVisualStateFunc(List<LuaAnalyserArgument> arguments)
        {
            if (arguments.Count != 2) return;
            if (!arguments[1].TryAsInteger(out var controlId)) return;
            Append(ButtonResetVisualStateByteCode);
            Append(controlId);
            Append(0);
            Append(0);
        }

        /* button_set_colour(buttonId, colour) */
        /* button_set_alt_colour(buttonId, colour) */
        private void AppendButtonSetColorFunc(List<LuaAnalyserArgument> arguments, bool altColor)
        {
            if (arguments.Count != 3) return;
            if (!arguments[1].TryAsInteger(out var controlId)) return;
            if (!arguments[2].TryAsInteger(out var color)) return;
            Append(ButtonSetColorByteCode);
            Append(controlId);
            Append(color);
            // The last word chooses the slot: 1 sets the alternate colour and 0 sets the main one.
            Append(altColor ? 1 : 0);
        }

        /* button_use_alt(buttonId, useAltColour) */
        private void AppendButtonSetFlagFunc(List<LuaAnalyserArgument> arguments, uint flag)
        {
            if (arguments.Count != 3) return;
            if (!arguments[1].TryAsInteger(out var controlId)) return;
            if (!arguments[2].TryAsBool(out var value)) return;
            Append(ButtonSetFlagByteCode);
            Append(controlId);
            Append(value ? 1 : 0);
            Append(flag);
        }

        /* button_set_dim(buttonId, dim) */
        /* button_set_bright(buttonId, bright) */
        /* button_set_off(buttonId, off) */
        /* button_set_max(buttonId, max) */
        private void AppendButtonSetLevelFlagFunc(List<LuaAnalyserArgument> arguments, uint flag)
        {
            if (arguments.Count != 3) return;
            if (!arguments[1].TryAsInteger(out var controlId)) return;
            if (!arguments[2].TryAsBool(out var value)) return;
            Append(ButtonSetLevelFlagByteCode);
            Append(controlId);
            Append(value ? 1 : 0);
            Append(flag);
        }

        /* button_set_flash(buttonId, 'none') */
        /* button_set_flash(buttonId, 'on-off', duration_on, duration_off) */
        /* button_set_flash(buttonId, 'bright-dim', oper, delta) */
        /* button_set_flash(buttonId, 'alt-colour', duration_on, duration_off) */
        private void AppendButtonSetFlashFunc(List<LuaAnalyserArgument> arguments)
        {
            if (arguments.Count == 3)
            {
                if (!arguments[1].TryAsInteger(out var controlId)) return;
                if (!arguments[2].TryAsString(out var state)) return;
                // With three arguments only 'none' is accepted; any other mode needs both
                // durations.
                if (state != "none") return;
                Append(ButtonSetFlashByteCode);
                Append(controlId);
                Append(ButtonFlashNone);
                Append(0);
            }
            else if (arguments.Count == 5)
            {
                if (!arguments[1].TryAsInteger(out var controlId)) return;
                if (!arguments[2].TryAsString(out var state)) return;
                if (!arguments[3].TryAsInteger(out var durationOn)) return;
                if (!arguments[4].TryAsInteger(out var durationOff)) return;
                uint flashType;
                if (state == "on-off")
                {
                    flashType = ButtonFlashOnOff;
                }
                else if (state == "bright-dim")
                {
                    flashType = ButtonFlashBrightDim;
                }
                else if (state == "alt-colour")
                {
                    flashType = ButtonFlashColorAltColor;
                }
                else
                {
                    return;
                }

                // The fourth word packs the low 8 bits of each value: on goes in bits 8 to 15 and
                // off in bits 16 to 23. For example, on=10 and off=20 give 0x00140A00. Values
                // above 255 are cut to their low byte.
                int extra = (durationOn & 0xFF) << 8;
                extra |= (durationOff & 0xFF) << 16;
                Append(ButtonSetFlashByteCode);
                Append(controlId);
                Append(flashType);
                Append(extra);
            }
        }

        /* bar_set_value(value) */
        private void AppendBarSetValueFunc(List<LuaAnalyserArgument> arguments)
        {
            if (arguments.Count != 2) return;
            if (!arguments[1].TryAsNumber(out var value)) return;
            Append(BarSetValueByteCode);
            // The fraction is dropped by truncating toward zero, so 7.9 becomes 7 and -2.5 becomes
            // -2.
            Append((int)value);
            Append(0);
            Append(0);
        }

        /* bar_value_add(value) */
        private void AppendBarValueAddFunc(List<LuaAnalyserArgument> arguments)
        {
            if (arguments.Count != 2) return;
            if (!arguments[1].TryAsNumber(out var value)) return;
            Append(BarValueAddByteCode);
            Append((int)value);
            Append(0);
            Append(0);
        }

        /* bar_move_slug(direction) */
        private void AppendBarMoveSlugFunc(List<LuaAnalyserArgument> arguments)
        {
            if (arguments.Count != 2) return;
            if (!arguments[1].TryAsString(out var direction)) return;
            int dirCode;
            // Direction must be exactly "up" (1) or "down" (-1); any other text adds nothing.
            if (direction == "up") dirCode = 1;
            else if (direction == "down") dirCode = -1;
            else return;
            Append(BarMoveSlugByteCode);
            Append(dirCode);
            Append(0);
            Append(0);
        }

        /* bar_set_flash(enable) */
        /* bar_set_flash(enable, pulseRate, offRate) */
        private void AppendBarSetFlashFunc(List<LuaAnalyserArgument> arguments)
        {
            if (arguments.Count == 2)
            {
                // The two-argument form only switches flashing off: it accepts false and writes
                // all zeros. bar_set_flash(true) adds nothing.
                if (!arguments[1].TryAsBool(out var disable) || disable) return;
                Append(BarFlashByteCode);
                Append(0);
                Append(0);
                Append(0);
            }
            else if (arguments.Count == 4)
            {
                // Only an enable of true is accepted here. Bit 0 marks the flash as on, and the
                // two rates take bits 8 to 15 and 16 to 23 with their low bytes only. For example,
                // rates 5 and 3 give 0x00030501.
                if (!arguments[1].TryAsBool(out var enable) || !enable) return;
                if (!arguments[2].TryAsInteger(out var pulseRateOn)) return;
                if (!arguments[3].TryAsInteger(out var pulseRateOff)) return;
                int extra = 1;
                extra |= (pulseRateOn & 0xFF) << 8;
                extra |= (pulseRateOff & 0xFF) << 16;
                Append(BarFlashByteCode);
                Append(extra);
                Append(0);
                Append(0);
            }
        }

        /// <summary>
        /// BitConverter writes in the host's byte order, so the output is little-endian on common
        /// .NET platforms.
        /// </summary>
        private void Append(int value) => byteCodeBuilder_!.AddRange(BitConverter.GetBytes(value));
        private void Append(uint value) => byteCodeBuilder_!.AddRange(BitConverter.GetBytes(value));
        private void Append(float value) => byteCodeBuilder_!.AddRange(BitConverter.GetBytes(value));
        /// <summary>
        /// Doubles are narrowed to float so that every operand stays 4 bytes wide.
        /// </summary>
        private void Append(double value) => Append((float)value);

        /// <summary>
        /// The id is the CRC32C of "type:name" chained across its parts. For example, an IOPort
        /// named "A" hashes the text "IOPort:A".
        /// </summary>
        private static uint CreateId(string type, string name)
        {
            uint id = CRC32C.Compute(type, 0);
            id = CRC32C.Compute(ColonSeperator, id);
            id = CRC32C.Compute(name, id);
            return id;
        }

        /// <summary>
        /// Extends a parent id with "^type:name", starting from the parent's CRC. A property id
        /// therefore depends on both its device and its own name.
        /// </summary>
        private static uint CreateId(string type, string name, uint baseId)
        {
            uint id = CRC32C.Compute(HatSeperator, baseId);
            id = CRC32C.Compute(type, id);
            id = CRC32C.Compute(ColonSeperator, id);
            id = CRC32C.Compute(name, id);
            return id;
        }

        public static uint GetIOPortId(string port) => CreateId("IOPort", port);

        private static uint GetPropertyId(string device, string property)
        {
            uint id = CreateId("ControlAgent", device);
            id = CreateId("Property", property, id);
            return id;
        }

        /// <summary>
        /// State ids hash the bare state name, with no type prefix or parent, so the same name
        /// gives the same id on every device.
        /// </summary>
        private static uint GetStateId(string state) => CRC32C.Compute(state, 0);

        private static uint GetActionId(string device, string action)
        {
            uint id = CreateId("ControlAgent", device);
            id = CreateId("Action", action, id);
            return id;
        }

        private static uint GetActionControlId(string device, string action) => GetActionId(device, action);

        public static uint GetTimerId(string timer) => CreateId("Timer", timer);

        private static uint GetPageId(string page) => CreateId("Page", page);

        public static uint GetStyleId(string style) => CreateId("Style", style);

        public static uint GetVisualStateId(string style, string visualState)
        {
            uint id = GetStyleId(style);
            id = CreateId("VisualState", visualState, id);
            return id;
        }

        /// <summary>
        /// The line number is taken from the first "stdin:&lt;n&gt;:" on a line, and the rest of
        /// that line is kept as the message.
        /// </summary>
        private static readonly Regex ErrorRegex = new Regex(@"^.*?stdin\:(?'line'\d*)\:\s*(?'error'.*?)(\r\n)?$");
        private static readonly byte[] ColonSeperator = new[] {Convert.ToByte(':')};
        private static readonly byte[] HatSeperator = new[] {Convert.ToByte('^')};

        /// <summary>
        /// Non-null only while a simplified compile is running.
        /// </summary>
        private List<byte>? byteCodeBuilder_;

        public byte[] LastByteCode { get; private set; } = Array.Empty<byte>();

        /// <summary>
        /// The line number the compiler reported, with its message.
        /// </summary>
        public (int line, string message)[] LastErrors { get; private set; } = Array.Empty<(int, string)>();
    }
}
