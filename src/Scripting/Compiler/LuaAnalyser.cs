/*
 * Scans a script character by character for call statements of the form name(arg, ...) and hands
 * each completed call to a callback as a list whose first entry is the name. Analyse uses that
 * callback to check each known name's argument count, types and ranges, asking an ILuaLookup about
 * pages, buttons, timers, devices, properties, actions and ports, and collects LuaError entries
 * that LastErrors exposes; it can also report where names occur to an ILuaTextProcessor.
 * AnalyseForGenerator instead passes every completed call to an ILuaByteCodeGenerator's
 * AppendFunction. Both install the reader, lookup and processor in fields for one scan and clear
 * them afterwards, so an instance runs one scan at a time. Tokens are read into one shared
 * 256-character buffer, and malformed input is skipped without being reported.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using CommunityToolkit.HighPerformance.Buffers;
using Scripting.Utilities;

namespace Scripting.Compiler
{
    /// <summary>
    /// A lexical analyser of subsets of Lua scripts.
    /// </summary>
    /// <remarks>
    /// The subsets are limited to "basic_event_scripts" which merely contains a series
    /// of callback functions defined by BelroTra.
    /// </remarks>
    internal class LuaAnalyser
    {
        /// <summary>
        /// Maximum number of characters kept for one token. ParseIdentifier, ParseString, both
        /// block-string parsers and both number parsers return -1 for longer tokens after consuming
        /// them, and GetLuaFunctions then treats the token as unexpected.
        /// </summary>
        const int BufferLength = 256;

        /// <summary>
        /// States of ParseNumber while it reads a decimal literal; the literal is rejected if it
        /// ends in FoundExponent or WantExponentSign, that is, with an exponent marker but no
        /// exponent digits.
        /// </summary>
        enum NumberState
        {
            /// <summary>
            /// Only digits so far after the first character, which is a digit or '-'.
            /// </summary>
            Begin,
            /// <summary>
            /// A '.' was read; digits or an exponent marker may follow, another '.' may not.
            /// </summary>
            FoundPoint,
            /// <summary>
            /// 'e' or 'E' was read; a sign or a digit must follow.
            /// </summary>
            FoundExponent,
            /// <summary>
            /// A sign after the exponent marker was read; at least one digit must follow.
            /// </summary>
            WantExponentSign,
            /// <summary>
            /// At least one exponent digit was read; from here only further digits are accepted.
            /// </summary>
            WantExponent
        }

        /// <summary>
        /// Non-null only while Analyse or AnalyseForGenerator runs; a non-null value makes
        /// SetReader throw, which stops a second scan from starting while one is in progress.
        /// </summary>
        LuaScriptReader reader_;
        /// <summary>
        /// Queried by the Validate methods; null during AnalyseForGenerator, whose callback never
        /// reaches them.
        /// </summary>
        ILuaLookup lookup_;
        /// <summary>
        /// Optional receiver of name locations; null unless the caller of Analyse passes one.
        /// </summary>
        ILuaTextProcessor textProcessor_;
        /// <summary>
        /// Created on the first Analyse call and reused afterwards, cleared at the start of each
        /// later call.
        /// </summary>
        List<LuaError> errors_;
        /// <summary>
        /// Read-only wrapper over errors_, created once alongside it; being a view and not a copy,
        /// a reference obtained earlier from LastErrors shows whatever the latest Analyse left in
        /// the list.
        /// </summary>
        IReadOnlyList<LuaError> errorsAdapter_;

        public LuaAnalyser()
        {
        }

        /// <summary>
        /// Reader, Lookup and TextProcessor only expose the fields set by SetReader; all three are
        /// null outside a scan.
        /// </summary>
        LuaScriptReader Reader
        {
            get => reader_;
        }

        ILuaLookup Lookup
        {
            get => lookup_;
        }

        ILuaTextProcessor TextProcessor
        {
            get => textProcessor_;
        }

        /// <summary>
        /// Installs the per-scan state for Analyse. It must be paired with ClearReader, which
        /// Analyse does in a finally block; otherwise every later call throws
        /// InvalidOperationException.
        /// </summary>
        void SetReader(TextReader reader, ILuaLookup lookup, ILuaTextProcessor textProcessor)
        {
            // This check runs before Analyse enters its try block, so a rejected nested call
            // leaves the running scan's reader in place.
            if (reader_ is not null) throw new InvalidOperationException();

            reader_ = new LuaScriptReader(reader);
            lookup_ = lookup;
            textProcessor_ = textProcessor;
        }

        /// <summary>
        /// Variant for AnalyseForGenerator: no lookup or text processor is set because no
        /// validation runs.
        /// </summary>
        void SetReader(TextReader reader)
        {
            if (reader_ is not null) throw new InvalidOperationException();

            reader_ = new LuaScriptReader(reader);
            lookup_ = null;
            textProcessor_ = null;
        }

        /// <summary>
        /// Resets all three fields, which lets SetReader succeed again; the error list is left
        /// alone and stays readable through LastErrors.
        /// </summary>
        void ClearReader()
        {
            reader_ = null;
            lookup_ = null;
            textProcessor_ = null;
        }

        List<LuaError> Errors
        {
            get => errors_;
        }

        /// <summary>
        /// Errors from the most recent Analyse call, in the order they were added; before the first
        /// call an empty array is returned instead of null.
        /// </summary>
        public IReadOnlyList<LuaError> LastErrors
        {
            get => errorsAdapter_ ?? Array.Empty<LuaError>();
        }

        /// <summary>
        /// Validates every completed call in the script and returns true when no error was
        /// recorded; the details are in LastErrors. Exceptions from the lookup, and
        /// NotImplementedException for lookup results a validator does not map, propagate to the
        /// caller.
        /// </summary>
        public bool Analyse(TextReader scriptReader, ILuaLookup lookup, ILuaTextProcessor textProcessor = null)
        {
            // Lazy creation means an analyser used only for generation never allocates the list;
            // 32 is an initial capacity, not a limit.
            if (errors_ is null)
            {
                errors_ = new List<LuaError>(32);
                errorsAdapter_ = errors_.AsReadOnly();
            }
            else if (errors_.Count > 0)
            {
                // Errors from the previous call are dropped here, so each result covers one script
                // only.
                errors_.Clear();
            }

            // If a validator throws, ClearReader still runs, so this instance accepts later
            // calls to Analyse.
            SetReader(scriptReader, lookup, textProcessor);
            try
            {
                // Each completed call is passed to AnalyseValidateFunc as soon as its ')' is read,
                // so errors accumulate in script order.
                GetLuaFunctions(AnalyseValidateFunc);
            }
            finally
            {
                ClearReader();
            }

            // Only validator errors count. Tokens the scanner skipped as unexpected never add an
            // error, so a script with no recognisable calls also returns true.
            return errors_.Count == 0;
        }

        /// <summary>
        /// Dispatches on the call name in arguments[0] using ordinal, case-sensitive comparison.
        /// Any other name, including an identifier that merely happens to be followed by
        /// parentheses, produces no error. Several names share one validator because their argument
        /// shapes match.
        /// </summary>
        void AnalyseValidateFunc(List<LuaAnalyserArgument> arguments)
        {
            string functionName = arguments[0].AsString();
            if (functionName.Equals("delay", StringComparison.Ordinal))
            {
                ValidateDelayFunc(arguments);
            }
            else if (functionName.Equals("switch_page", StringComparison.Ordinal))
            {
                ValidateSwitchPageFunc(arguments);
            }
            else if (functionName.Equals("start_timer", StringComparison.Ordinal) || functionName.Equals("stop_timer", StringComparison.Ordinal))
            {
                // start_timer and stop_timer both take a single timer name, so they get the same
                // checks.
                ValidateStartTimerFunc(arguments);
            }
            else if (functionName.Equals("set_property", StringComparison.Ordinal))
            {
                ValidateSetPropertyFunc(arguments);
            }
            else if (functionName.Equals("update_property", StringComparison.Ordinal))
            {
                ValidateUpdatePropertyFunc(arguments);
            }
            else if (functionName.Equals("set_property_previous", StringComparison.Ordinal))
            {
                ValidateSetPropertyPreviousFunc(arguments);
            }
            else if (functionName.Equals("toggle_property", StringComparison.Ordinal))
            {
                ValidateTogglePropertyFunc(arguments);
            }
            else if (functionName.Equals("get_property", StringComparison.Ordinal))
            {
                ValidateGetPropertyFunc(arguments);
            }
            else if (functionName.Equals("fire_action", StringComparison.Ordinal))
            {
                ValidateFireActionFunc(arguments);
            }
            else if (functionName.Equals("set_output", StringComparison.Ordinal))
            {
                ValidateSetOuputFunc(arguments);
            }
            else if (functionName.Equals("pulse_output", StringComparison.Ordinal))
            {
                ValidatePulseOuputFunc(arguments);
            }
            else if (functionName.Equals("button_set_visual_state", StringComparison.Ordinal))
            {
                ValidateButtonSetVisualStateFunc(arguments);
            }
            else if (functionName.Equals("button_reset_visual_state", StringComparison.Ordinal))
            {
                ValidateButtonResetVisualStateFunc(arguments);
            }
            else if (functionName.Equals("button_set_colour", StringComparison.Ordinal))
            {
                // button_set_colour and button_set_alt_colour take the same button and colour
                // arguments.
                ValidateButtonSetColorFunc(arguments);
            }
            else if (functionName.Equals("button_set_alt_colour", StringComparison.Ordinal))
            {
                ValidateButtonSetColorFunc(arguments);
            }
            else if (functionName.Equals("button_use_alt", StringComparison.Ordinal))
            {
                // The five flag setters here all take a button and a boolean and share
                // ValidateButtonSetFlagFunc.
                ValidateButtonSetFlagFunc(arguments);
            }
            else if (functionName.Equals("button_set_dim", StringComparison.Ordinal))
            {
                ValidateButtonSetFlagFunc(arguments);
            }
            else if (functionName.Equals("button_set_bright", StringComparison.Ordinal))
            {
                ValidateButtonSetFlagFunc(arguments);
            }
            else if (functionName.Equals("button_set_off", StringComparison.Ordinal))
            {
                ValidateButtonSetFlagFunc(arguments);
            }
            else if (functionName.Equals("button_set_max", StringComparison.Ordinal))
            {
                ValidateButtonSetFlagFunc(arguments);
            }
            else if (functionName.Equals("button_set_flash", StringComparison.Ordinal))
            {
                ValidateButtonSetFlashFunc(arguments);
            }
            else if (functionName.Equals("bar_set_value", StringComparison.Ordinal))
            {
                ValidateBarSetValueFunc(arguments);
            }
            else if (functionName.Equals("bar_value_add", StringComparison.Ordinal))
            {
                ValidateBarValueAddFunc(arguments);
            }
            else if (functionName.Equals("bar_move_slug", StringComparison.Ordinal))
            {
                ValidateBarMoveSlugFunc(arguments);
            }
            else if (functionName.Equals("bar_set_flash", StringComparison.Ordinal))
            {
                ValidateBarSetFlashFunc(arguments);
            }
        }

        /// <summary>
        /// delay(n): n must be a whole number from 1 to 86400000. The integer test runs first, so
        /// delay(0.5) reports "not an integer" and not "out of range".
        /// </summary>
        void ValidateDelayFunc(List<LuaAnalyserArgument> arguments)
        {
            // A wrong argument count or a non-number is reported on the call name, arguments[0],
            // because there may be no argument to point at.
            if (arguments.Count != 2 || !arguments[1].TryAsNumber(out double v))
            {
                var arg = arguments[0];
                this.Errors.Add(new LuaError(arg.Offset, arg.Length, "incorrect arguments"));
            }
            else if (Math.Abs(v - (int)v) > double.Epsilon)
            {
                // Reached when truncation changes the value: for 2.5, (int)2.5 is 2 and the
                // difference 0.5 exceeds double.Epsilon.
                var arg = arguments[1];
                this.Errors.Add(new LuaError(arg.Offset, arg.Length, "not an integer"));
            }
            else if (v < 1.0 || v > 86400000)
            {
                // Reached for whole numbers outside 1..86400000, for example 0 or -5.
                var arg = arguments[1];
                this.Errors.Add(new LuaError(arg.Offset, arg.Length, "out of range"));
            }
        }

        /// <summary>
        /// switch_page(name): one string argument, checked against the lookup's pages.
        /// </summary>
        void ValidateSwitchPageFunc(List<LuaAnalyserArgument> arguments)
        {
            if (arguments.Count != 2 || !(arguments[1].TryAsString(out string v)))
            {
                var arg = arguments[0];
                this.Errors.Add(new LuaError(arg.Offset, arg.Length, "incorrect arguments"));
            }
            else
            {
                var result = this.Lookup.ValidatePage(v);

                // Only UnknownObject is mapped to a message; any other non-NoError result throws
                // NotImplementedException, which ends the whole Analyse call.
                if (result != LuaLookupResult.NoError)
                {
                    if (result == LuaLookupResult.UnknownObject)
                    {
                        var arg = arguments[1];
                        this.Errors.Add(new LuaError(arg.Offset, arg.Length, "unknown page"));
                    }
                    else
                        throw new NotImplementedException();
                }

                // The page location is reported even when the page is unknown, using the offset of
                // the string argument.
                var textProcessor = this.TextProcessor;
                if (textProcessor is not null)
                {
                    var arg = arguments[1];
                    textProcessor.PageLocated(arg.Offset, v);
                }
            }
        }

        /// <summary>
        /// button_set_visual_state(button, style, state): the button and the style/state pair are
        /// looked up separately, so one call can add two errors.
        /// </summary>
        void ValidateButtonSetVisualStateFunc(List<LuaAnalyserArgument> arguments)
        {
            if (arguments.Count != 4 || !(arguments[1].TryAsInteger(out int button)) ||
                !(arguments[2].TryAsString(out string buttonStyle)) ||
                !(arguments[3].TryAsString(out string visualState)))
            {
                var arg = arguments[0];
                this.Errors.Add(new LuaError(arg.Offset, arg.Length, "incorrect arguments"));
            }
            else
            {
                var result = this.Lookup.ValidateButton(button);

                if (result != LuaLookupResult.NoError)
                {
                    if (result == LuaLookupResult.UnknownObject)
                    {
                        var arg = arguments[1];
                        this.Errors.Add(new LuaError(arg.Offset, arg.Length, "unknown button"));
                    }
                    else
                        throw new NotImplementedException();
                }

                // UnknownButtonStyle is reported on the style argument and UnknownObject on the
                // visual-state argument.
                result = this.Lookup.ValidateVisualState(buttonStyle, visualState);

                if (result != LuaLookupResult.NoError)
                {
                    if (result == LuaLookupResult.UnknownButtonStyle)
                    {
                        var arg = arguments[2];
                        this.Errors.Add(new LuaError(arg.Offset, arg.Length, "unknown style"));
                    }
                    else if (result == LuaLookupResult.UnknownObject)
                    {
                        var arg = arguments[3];
                        this.Errors.Add(new LuaError(arg.Offset, arg.Length, "unknown visual state"));
                    }
                    else
                        throw new NotImplementedException();
                }

                // Only the style and state are reported as locations; the button number is not.
                var textProcessor = this.TextProcessor;
                if (textProcessor is not null)
                {
                    var arg = arguments[2];
                    textProcessor.ButtonStyleLocated(arg.Offset, buttonStyle);

                    arg = arguments[3];
                    textProcessor.VisualStateLocated(arg.Offset, buttonStyle, visualState);
                }
            }
        }

        /// <summary>
        /// button_reset_visual_state(button): only the button number is checked.
        /// </summary>
        void ValidateButtonResetVisualStateFunc(List<LuaAnalyserArgument> arguments)
        {
            if (arguments.Count != 2 || !(arguments[1].TryAsInteger(out int button)))
            {
                var arg = arguments[0];
                this.Errors.Add(new LuaError(arg.Offset, arg.Length, "incorrect arguments"));
            }
            else
            {
                var result = this.Lookup.ValidateButton(button);

                if (result != LuaLookupResult.NoError)
                {
                    if (result == LuaLookupResult.UnknownObject)
                    {
                        var arg = arguments[1];
                        this.Errors.Add(new LuaError(arg.Offset, arg.Length, "unknown button"));
                    }
                    else
                        throw new NotImplementedException();
                }
            }
        }

        /// <summary>
        /// Shared by button_set_colour and button_set_alt_colour: a button number plus an integer
        /// colour.
        /// </summary>
        void ValidateButtonSetColorFunc(List<LuaAnalyserArgument> arguments)
        {
            if (arguments.Count != 3 || !(arguments[1].TryAsInteger(out int button)) || !(arguments[2].TryAsInteger(out int color)))
            {
                var arg = arguments[0];
                this.Errors.Add(new LuaError(arg.Offset, arg.Length, "incorrect arguments"));
            }
            else
            {
                var result = this.Lookup.ValidateButton(button);

                if (result != LuaLookupResult.NoError)
                {
                    if (result == LuaLookupResult.UnknownObject)
                    {
                        var arg = arguments[1];
                        this.Errors.Add(new LuaError(arg.Offset, arg.Length, "unknown button"));
                    }
                    else
                        throw new NotImplementedException();
                }

                // The colour must fit in 24 bits, 0 to 0xffffff inclusive; 0x1000000 and every
                // negative value are rejected.
                if (color < 0x0 || color > 0xffffff)
                {
                    var arg = arguments[2];
                    this.Errors.Add(new LuaError(arg.Offset, arg.Length, "invalid color"));
                }
            }
        }

        /// <summary>
        /// Shared by the five flag setters; the boolean's value is never examined, only that
        /// TryAsBool accepts the argument.
        /// </summary>
        void ValidateButtonSetFlagFunc(List<LuaAnalyserArgument> arguments)
        {
            if (arguments.Count != 3 || !(arguments[1].TryAsInteger(out int button)) || !(arguments[2].TryAsBool(out bool b)))
            {
                var arg = arguments[0];
                this.Errors.Add(new LuaError(arg.Offset, arg.Length, "incorrect arguments"));
            }
            else
            {
                var result = this.Lookup.ValidateButton(button);

                if (result != LuaLookupResult.NoError)
                {
                    if (result == LuaLookupResult.UnknownObject)
                    {
                        var arg = arguments[1];
                        this.Errors.Add(new LuaError(arg.Offset, arg.Length, "unknown button"));
                    }
                    else
                        throw new NotImplementedException();
                }
            }
        }

        /// <summary>
        /// Two argument shapes are accepted and tried in order: three arguments with mode "none",
        /// or five with an animated mode, a period and a duration. Anything else, including a
        /// three-argument call whose types do not match, is reported as incorrect arguments on the
        /// name.
        /// </summary>
        void ValidateButtonSetFlashFunc(List<LuaAnalyserArgument> arguments)
        {
            // button_set_flash(button, "none");
            if (arguments.Count == 3 &&
                arguments[1].TryAsInteger(out int button) &&
                arguments[2].TryAsString(out string mode))
            {
                // The button is checked before the mode, so one call can add both an
                // unknown-button and an invalid-mode error.
                LuaLookupResult result = this.Lookup.ValidateButton(button);

                if (result != LuaLookupResult.NoError)
                {
                    if (result == LuaLookupResult.UnknownObject)
                    {
                        this.Errors.Add(new LuaError(
                            arguments[1].Offset, arguments[1].Length,
                            "unknown button"));
                    }
                    else
                        throw new NotImplementedException();
                }

                // Only "none" is valid in the three-argument form; an animated mode given with
                // three arguments falls through to the invalid-mode error.
                if (mode == "none")
                    return;

                this.Errors.Add(new LuaError(arguments[2].Offset, arguments[2].Length, "invalid mode"));
            }

            // button_set_flash(button, "on-off", 1, 1);
            // button_set_flash(button, "bright-dim", 1, 1);
            // button_set_flash(button, "alt-colour", 1, 1);
            else if (arguments.Count == 5 &&
                arguments[1].TryAsInteger(out button) &&
                arguments[2].TryAsString(out mode) &&
                arguments[3].TryAsInteger(out int period) &&
                arguments[4].TryAsInteger(out int duration))
            {
                // button and mode, declared as out variables in the first condition, are still in
                // scope here, so this branch assigns them again instead of declaring new ones.
                LuaLookupResult result = this.Lookup.ValidateButton(button);

                if (result != LuaLookupResult.NoError)
                {
                    if (result == LuaLookupResult.UnknownObject)
                    {
                        this.Errors.Add(new LuaError(
                            arguments[1].Offset, arguments[1].Length,
                            "unknown button"));
                    }
                    else
                        throw new NotImplementedException();
                }

                // Exactly three animated modes are accepted, compared with string ==, which is
                // ordinal and case-sensitive.
                if (!(mode == "on-off" || mode == "bright-dim" || mode == "alt-colour"))
                {
                    this.Errors.Add(new LuaError(arguments[2].Offset, arguments[2].Length, "invalid mode"));
                }

                // The period must be 0 to 3 inclusive; 4, for example, is an invalid period.
                if (period < 0 || period > 3)
                {
                    this.Errors.Add(new LuaError(arguments[3].Offset, arguments[3].Length, "invalid period"));
                }

                // A duration of 0 to 60 inclusive ends validation; any other duration falls
                // through to the error below.
                if (duration >= 0 && duration <= 60)
                    return;

                this.Errors.Add(new LuaError(arguments[4].Offset, arguments[4].Length, "invalid duration"));
            }
            else
            {
                var arg = arguments[0];
                this.Errors.Add(new LuaError(arg.Offset, arg.Length, "incorrect arguments"));
            }
        }

        /// <summary>
        /// bar_set_value(v): an integer from 0 to 100 inclusive.
        /// </summary>
        void ValidateBarSetValueFunc(List<LuaAnalyserArgument> arguments)
        {
            if (arguments.Count != 2 || !(arguments[1].TryAsInteger(out int v)))
            {
                var arg = arguments[0];
                this.Errors.Add(new LuaError(arg.Offset, arg.Length, "incorrect arguments"));
            }
            else if (v < 0 || v > 100)
            {
                var arg = arguments[1];
                this.Errors.Add(new LuaError(arg.Offset, arg.Length, "invalid value"));
            }
        }

        /// <summary>
        /// bar_value_add(d): an integer delta from -100 to 100 inclusive; a negative literal such
        /// as -5 arrives as one number token.
        /// </summary>
        void ValidateBarValueAddFunc(List<LuaAnalyserArgument> arguments)
        {
            if (arguments.Count != 2 || !(arguments[1].TryAsInteger(out int v)))
            {
                var arg = arguments[0];
                this.Errors.Add(new LuaError(arg.Offset, arg.Length, "incorrect arguments"));
            }
            else if (v < -100 || v > 100)
            {
                var arg = arguments[1];
                this.Errors.Add(new LuaError(arg.Offset, arg.Length, "invalid delta"));
            }
        }

        /// <summary>
        /// bar_move_slug(direction): the string must be exactly "up" or "down".
        /// </summary>
        void ValidateBarMoveSlugFunc(List<LuaAnalyserArgument> arguments)
        {
            if (arguments.Count != 2 || !(arguments[1].TryAsString(out string v)))
            {
                var arg = arguments[0];
                this.Errors.Add(new LuaError(arg.Offset, arg.Length, "incorrect arguments"));
            }
            else if (!(v == "up" || v == "down"))
            {
                var arg = arguments[1];
                this.Errors.Add(new LuaError(arg.Offset, arg.Length, "invalid direction"));
            }
        }

        /// <summary>
        /// Two argument shapes are accepted: bar_set_flash(false) and bar_set_flash(true, period,
        /// duration). The boolean must match the shape, so bar_set_flash(true) or
        /// bar_set_flash(false, 1, 1) adds "invalid setting" on the boolean.
        /// </summary>
        void ValidateBarSetFlashFunc(List<LuaAnalyserArgument> arguments)
        {
            // bar_set_flash(false)
            if (arguments.Count == 2 &&
                arguments[1].TryAsBool(out bool b))
            {
                if (b == true)
                {
                    var arg = arguments[1];
                    this.Errors.Add(new LuaError(arg.Offset, arg.Length, "invalid setting"));
                }
            }

            // bar_set_flash(true, 1, 1)
            else if (arguments.Count == 4 &&
                arguments[1].TryAsBool(out b) &&
                arguments[2].TryAsInteger(out int period) &&
                arguments[3].TryAsInteger(out int duration))
            {
                if (b == false)
                {
                    var arg = arguments[1];
                    this.Errors.Add(new LuaError(arg.Offset, arg.Length, "invalid setting"));
                }

                // Same limits as button_set_flash: period 0..3 and duration 0..60, each inclusive.
                if (period < 0 || period > 3)
                {
                    this.Errors.Add(new LuaError(arguments[2].Offset, arguments[2].Length, "invalid period"));
                }

                if (duration >= 0 && duration <= 60)
                    return;

                this.Errors.Add(new LuaError(arguments[3].Offset, arguments[3].Length, "invalid duration"));
            }
            else
            {
                var arg = arguments[0];
                this.Errors.Add(new LuaError(arg.Offset, arg.Length, "incorrect arguments"));
            }
        }

        /// <summary>
        /// Shared by start_timer and stop_timer: one timer name, looked up and then reported as a
        /// location even when it is unknown.
        /// </summary>
        void ValidateStartTimerFunc(List<LuaAnalyserArgument> arguments)
        {
            if (arguments.Count != 2 || !(arguments[1].TryAsString(out string v)))
            {
                var arg = arguments[0];
                this.Errors.Add(new LuaError(arg.Offset, arg.Length, "incorrect arguments"));
            }
            else
            {
                var result = this.Lookup.ValidateTimer(v);

                if (result != LuaLookupResult.NoError)
                {
                    if (result == LuaLookupResult.UnknownObject)
                    {
                        var arg = arguments[1];
                        this.Errors.Add(new LuaError(arg.Offset, arg.Length, "unknown timer"));
                    }
                    else
                        throw new NotImplementedException();
                }

                var textProcessor = this.TextProcessor;
                if (textProcessor is not null)
                {
                    var arg = arguments[1];
                    textProcessor.TimerLocated(arg.Offset, v);
                }
            }
        }

        /// <summary>
        /// set_property(device, property, value[, flags]): the value may be a string or anything
        /// else, which is read as a number, and the lookup decides whether it suits the property.
        /// The list or range ValidateSetProperty returns through its out parameter is discarded
        /// here.
        /// </summary>
        void ValidateSetPropertyFunc(List<LuaAnalyserArgument> arguments)
        {
            if ((arguments.Count != 4 && arguments.Count != 5) ||
                !(arguments[1].TryAsString(out string deviceName)) ||
                !(arguments[2].TryAsString(out string propertyName)))
            {
                var arg = arguments[0];
                this.Errors.Add(new LuaError(arg.Offset, arg.Length, "incorrect arguments"));
            }
            else
            {
                LuaLookupResult result;

                // A string value selects the text overload of ValidateSetProperty; every other
                // value goes through AsNumber and the numeric overload.
                if (arguments[3].TryAsString(out string textValue))
                {
                    result = this.Lookup.ValidateSetProperty(deviceName, propertyName, textValue, out IReadOnlyList<string> _);
                }
                else
                {
                    double value = arguments[3].AsNumber();
                    result = this.Lookup.ValidateSetProperty(deviceName, propertyName, value, out RangeStep _);
                }
                
                // UnknownDevice is reported on the device argument and UnknownObject on the
                // property; both type and value problems are reported on the value argument.
                if (result != LuaLookupResult.NoError)
                {
                    if (result == LuaLookupResult.UnknownDevice)
                    {
                        var arg = arguments[1];
                        this.Errors.Add(new LuaError(arg.Offset, arg.Length, "unknown device"));
                    }
                    else if (result == LuaLookupResult.UnknownObject)
                    {
                        var arg = arguments[2];
                        this.Errors.Add(new LuaError(arg.Offset, arg.Length, "unknown property"));
                    }
                    else if (result == LuaLookupResult.IncorrectObjectType)
                    {
                        var arg = arguments[3];
                        this.Errors.Add(new LuaError(arg.Offset, arg.Length, "incorrect property type"));
                    }
                    else if (result == LuaLookupResult.InvalidValue)
                    {
                        var arg = arguments[3];
                        this.Errors.Add(new LuaError(arg.Offset, arg.Length, "invalid value"));
                    }
                    else
                        throw new NotImplementedException();
                }

                // The optional fifth argument must be one of four exact flag strings. A non-string
                // there is reported as incorrect arguments on the call name, in addition to any
                // lookup error already added.
                if (arguments.Count == 5)
                {
                    if (!(arguments[4].TryAsString(out string flags)))
                    {
                        var arg = arguments[0];
                        this.Errors.Add(new LuaError(arg.Offset, arg.Length, "incorrect arguments"));
                    }
                    else if (!(flags == "repeat" || flags == "force" || flags == "force+run" || flags == "force-run"))
                    {
                        var arg = arguments[4];
                        this.Errors.Add(new LuaError(arg.Offset, arg.Length, "incorrect flags"));
                    }
                }

                // Device and property locations are reported whatever the lookup returned.
                var textProcessor = this.TextProcessor;
                if (textProcessor is not null)
                {
                    var arg = arguments[1];
                    textProcessor.DeviceLocated(arg.Offset, deviceName);

                    arg = arguments[2];
                    textProcessor.PropertyLocated(arg.Offset, deviceName, propertyName);
                }
            }
        }

        /// <summary>
        /// update_property(device, property, number): unlike set_property, the value must be a
        /// number and there is no flags argument.
        /// </summary>
        void ValidateUpdatePropertyFunc(List<LuaAnalyserArgument> arguments)
        {
            if (arguments.Count != 4 ||
                !(arguments[1].TryAsString(out string deviceName)) ||
                !(arguments[2].TryAsString(out string propertyName)) ||
                !(arguments[3].TryAsNumber(out double value)))
            {
                var arg = arguments[0];
                this.Errors.Add(new LuaError(arg.Offset, arg.Length, "incorrect arguments"));
            }
            else
            {
                var result = this.Lookup.ValidateSetProperty(deviceName, propertyName, value, out RangeStep _);

                // InvalidValue adds no error here, because the last branch throws only for results
                // other than it; the other three results are reported as in set_property.
                if (result != LuaLookupResult.NoError)
                {
                    if (result == LuaLookupResult.UnknownDevice)
                    {
                        var arg = arguments[1];
                        this.Errors.Add(new LuaError(arg.Offset, arg.Length, "unknown device"));
                    }
                    else if (result == LuaLookupResult.UnknownObject)
                    {
                        var arg = arguments[2];
                        this.Errors.Add(new LuaError(arg.Offset, arg.Length, "unknown property"));
                    }
                    else if (result == LuaLookupResult.IncorrectObjectType)
                    {
                        var arg = arguments[3];
                        this.Errors.Add(new LuaError(arg.Offset, arg.Length, "incorrect property type"));
                    }
                    else if (result != LuaLookupResult.InvalidValue)
                        throw new NotImplementedException();
                }

                var textProcessor = this.TextProcessor;
                if (textProcessor is not null)
                {
                    var arg = arguments[1];
                    textProcessor.DeviceLocated(arg.Offset, deviceName);

                    arg = arguments[2];
                    textProcessor.PropertyLocated(arg.Offset, deviceName, propertyName);
                }
            }
        }

        /// <summary>
        /// set_property_previous takes the same device and property pair as get_property and is
        /// checked the same way.
        /// </summary>
        void ValidateSetPropertyPreviousFunc(List<LuaAnalyserArgument> arguments)
        {
            ValidateGetPropertyFunc(arguments);
        }

        /// <summary>
        /// toggle_property(device, property, first, second): both states are checked as text values
        /// of the property, the second only if the first passes.
        /// </summary>
        void ValidateTogglePropertyFunc(List<LuaAnalyserArgument> arguments)
        {
            if (arguments.Count != 5 ||
                !(arguments[1].TryAsString(out string deviceName)) ||
                !(arguments[2].TryAsString(out string propertyName)) ||
                !(arguments[3].TryAsString(out string firstState)) ||
                !(arguments[4].TryAsString(out string secondState)))
            {
                var arg = arguments[0];
                this.Errors.Add(new LuaError(arg.Offset, arg.Length, "incorrect arguments"));
            }
            else
            {
                // errorArgumentIndex follows the state being checked, so type or value errors
                // point at the state that failed; it becomes 4 just before the second lookup.
                int errorArgumentIndex = 3;
                var result = this.Lookup.ValidateSetProperty(deviceName, propertyName, firstState, out IReadOnlyList<string> _);

                if (result == LuaLookupResult.NoError)
                {
                    errorArgumentIndex = 4;
                    result = this.Lookup.ValidateSetProperty(deviceName, propertyName, secondState, out IReadOnlyList<string> _);
                }

                // At most one error is added per call, because the second lookup runs only after
                // the first returned NoError.
                if (result != LuaLookupResult.NoError)
                {
                    if (result == LuaLookupResult.UnknownDevice)
                    {
                        var arg = arguments[1];
                        this.Errors.Add(new LuaError(arg.Offset, arg.Length, "unknown device"));
                    }
                    else if (result == LuaLookupResult.UnknownObject)
                    {
                        var arg = arguments[2];
                        this.Errors.Add(new LuaError(arg.Offset, arg.Length, "unknown property"));
                    }
                    else if (result == LuaLookupResult.IncorrectObjectType)
                    {
                        var arg = arguments[errorArgumentIndex];
                        this.Errors.Add(new LuaError(arg.Offset, arg.Length, "incorrect property type"));
                    }
                    else if (result == LuaLookupResult.InvalidValue)
                    {
                        var arg = arguments[errorArgumentIndex];
                        this.Errors.Add(new LuaError(arg.Offset, arg.Length, "invalid value"));
                    }
                    else
                        throw new NotImplementedException();
                }

                var textProcessor = this.TextProcessor;
                if (textProcessor is not null)
                {
                    var arg = arguments[1];
                    textProcessor.DeviceLocated(arg.Offset, deviceName);

                    arg = arguments[2];
                    textProcessor.PropertyLocated(arg.Offset, deviceName, propertyName);
                }
            }
        }

        /// <summary>
        /// get_property(device, property); set_property_previous is validated here as well.
        /// </summary>
        void ValidateGetPropertyFunc(List<LuaAnalyserArgument> arguments)
        {
            if (arguments.Count != 3 ||
                !(arguments[1].TryAsString(out string deviceName)) ||
                !(arguments[2].TryAsString(out string propertyName)))
            {
                var arg = arguments[0];
                this.Errors.Add(new LuaError(arg.Offset, arg.Length, "incorrect arguments"));
            }
            else
            {
                var result = this.Lookup.ValidateGetProperty(deviceName, propertyName);

                if (result != LuaLookupResult.NoError)
                {
                    if (result == LuaLookupResult.UnknownDevice)
                    {
                        var arg = arguments[1];
                        this.Errors.Add(new LuaError(arg.Offset, arg.Length, "unknown device"));
                    }
                    else if (result == LuaLookupResult.UnknownObject)
                    {
                        var arg = arguments[2];
                        this.Errors.Add(new LuaError(arg.Offset, arg.Length, "unknown property"));
                    }
                    else
                        throw new NotImplementedException();
                }

                var textProcessor = this.TextProcessor;
                if (textProcessor is not null)
                {
                    var arg = arguments[1];
                    textProcessor.DeviceLocated(arg.Offset, deviceName);

                    arg = arguments[2];
                    textProcessor.PropertyLocated(arg.Offset, deviceName, propertyName);
                }
            }
        }

        /// <summary>
        /// fire_action(device, action): the pair is checked with ValidateAction, and both names are
        /// reported as locations.
        /// </summary>
        void ValidateFireActionFunc(List<LuaAnalyserArgument> arguments)
        {
            if (arguments.Count != 3 ||
                !(arguments[1].TryAsString(out string deviceName)) ||
                !(arguments[2].TryAsString(out string actionName)))
            {
                var arg = arguments[0];
                this.Errors.Add(new LuaError(arg.Offset, arg.Length, "incorrect arguments"));
            }
            else
            {
                var result = this.Lookup.ValidateAction(deviceName, actionName);

                if (result != LuaLookupResult.NoError)
                {
                    if (result == LuaLookupResult.UnknownDevice)
                    {
                        var arg = arguments[1];
                        this.Errors.Add(new LuaError(arg.Offset, arg.Length, "unknown device"));
                    }
                    else if (result == LuaLookupResult.UnknownObject)
                    {
                        var arg = arguments[2];
                        this.Errors.Add(new LuaError(arg.Offset, arg.Length, "unknown action"));
                    }
                    else
                        throw new NotImplementedException();
                }

                var textProcessor = this.TextProcessor;
                if (textProcessor is not null)
                {
                    var arg = arguments[1];
                    textProcessor.DeviceLocated(arg.Offset, deviceName);

                    arg = arguments[2];
                    textProcessor.ActionLocated(arg.Offset, deviceName, actionName);
                }
            }
        }

        /// <summary>
        /// set_output(port, level): two strings; the checks are shared with pulse_output.
        /// </summary>
        void ValidateSetOuputFunc(List<LuaAnalyserArgument> arguments)
        {
            if (arguments.Count == 3 &&
                arguments[1].TryAsString(out string port) &&
                arguments[2].TryAsString(out string level))
            {
                ValidateSetOuputFuncHelper(arguments, port, level);
            }
            else
            {
                var arg = arguments[0];
                this.Errors.Add(new LuaError(arg.Offset, arg.Length, "incorrect arguments"));
            }
        }

        /// <summary>
        /// pulse_output(port, level, n): like set_output, plus a number that must be a whole value
        /// from 1 to 86400000, as for delay.
        /// </summary>
        void ValidatePulseOuputFunc(List<LuaAnalyserArgument> arguments)
        {
            if (arguments.Count == 4 &&
                arguments[1].TryAsString(out string port) &&
                arguments[2].TryAsString(out string level) &&
                arguments[3].TryAsNumber(out double pulse))
            {
                ValidateSetOuputFuncHelper(arguments, port, level, pulse);
            }
            else
            {
                var arg = arguments[0];
                this.Errors.Add(new LuaError(arg.Offset, arg.Length, "incorrect arguments"));
            }
        }

        /// <summary>
        /// pulse is examined only when the call has four arguments, so the default 0.0 used for
        /// set_output never reaches the range check.
        /// </summary>
        void ValidateSetOuputFuncHelper(List<LuaAnalyserArgument> arguments, string port, string level, double pulse = 0.0)
        {
            // ValidateSetOutput receives only the port; the level is checked locally below.
            var result = this.Lookup.ValidateSetOutput(port);

            if (result != LuaLookupResult.NoError)
            {
                if (result == LuaLookupResult.UnknownObject)
                {
                    this.Errors.Add(new LuaError(
                        arguments[1].Offset, arguments[1].Length,
                        "unknown io port"));
                }
                else if (result == LuaLookupResult.IncorrectObjectType)
                {
                    this.Errors.Add(new LuaError(
                        arguments[1].Offset, arguments[1].Length,
                        "incorrect io port configuration"));
                }
                else
                    throw new NotImplementedException();
            }

            // The level must be exactly "low" or "high", case-sensitive.
            if (!(level.Equals("low", StringComparison.Ordinal) || level.Equals("high", StringComparison.Ordinal)))
            {
                this.Errors.Add(new LuaError(
                    arguments[2].Offset, arguments[2].Length,
                    "invalid level"));
            }

            if (arguments.Count == 4)
            {
                // Same whole-number test as delay: for 1.5 the difference from 1 is 0.5, which is
                // reported as not an integer.
                if (Math.Abs(pulse - (int)pulse) > double.Epsilon)
                {
                    var arg = arguments[3];
                    this.Errors.Add(new LuaError(arg.Offset, arg.Length, "not an integer"));
                }
                else if (pulse < 1.0 || pulse > 86400000)
                {
                    var arg = arguments[3];
                    this.Errors.Add(new LuaError(arg.Offset, arg.Length, "out of range"));
                }
            }

            // Produce locations
            var textProcessor = this.TextProcessor;
            // Only the port is reported as a location, and it is reported even if the lookup
            // rejected it.
            if (textProcessor is not null)
            {
                textProcessor.IOPortLocated(arguments[1].Offset, port);
            }
        }

        /// <summary>
        /// Passes each completed call to the generator without any validation and returns true in
        /// every case. The error list is neither cleared nor filled, so LastErrors still shows the
        /// last Analyse result.
        /// </summary>
        public bool AnalyseForGenerator(TextReader scriptReader, ILuaByteCodeGenerator generator)
        {
            SetReader(scriptReader);
            try
            {
                // The lambda forwards the shared argument list, which GetLuaFunctions clears right
                // after AppendFunction returns.
                GetLuaFunctions(arguments => generator.AppendFunction(arguments));
            }
            finally
            {
                ClearReader();
            }

            return true;
        }

        /// <summary>
        /// arguments holds the call being built: index 0 is the name and later entries are the
        /// literal arguments. isArgument is true right after a name or value and false right after
        /// '(' or ',', so each token can check that it is allowed where it stands. A call reaches
        /// callback only when its ')' arrives in a valid position; any unexpected token discards
        /// the partial call.
        /// </summary>
        void GetLuaFunctions(Action<List<LuaAnalyserArgument>> callback)
        {
            // Rented buffer of BufferLength characters, disposed by the using declaration when the
            // method returns. Every token overwrites it, so each argument is built from its slice
            // before the next token is read.
            using var ownedBuffer = SpanOwner<char>.Allocate(BufferLength);
            Span<char> buffer = ownedBuffer.Span;
            // The same list is reused for every call, so a callback that keeps a reference to it
            // sees it cleared.
            var arguments = new List<LuaAnalyserArgument>(16);
            bool isArgument = false;
            int rawC;

            while ((rawC = Reader.Read()) != -1)
            {
                char c = (char)rawC;
                // Whitespace, newlines included, only separates tokens; statements need no
                // terminator.
                if (char.IsWhiteSpace(c))
                    continue;

                // One character of lookahead decides between hex and decimal numbers, comments and
                // negative numbers, and the two block-string forms.
                int rawPeekedC = Reader.Peek();
                bool unexpected = false;

                // Identifiers: true and false become boolean arguments, and any other name starts
                // a new call.
                if (char.IsLetter(c) || c == '_')
                {
                    int length = ParseIdentifier(c, buffer);
                    if (length == -1)
                    {
                        unexpected = true;
                    }
                    else
                    {
                        ReadOnlySpan<char> bufferSlice = buffer.Slice(0, length);
                        // The token's offset is the reader's position after the identifier, moved
                        // back by the identifier's length.
                        int offset = Reader.Offset - length;

                        if (bufferSlice.Equals("false", StringComparison.Ordinal))
                        {
                            // A boolean is allowed only inside parentheses after '(' or ','; with
                            // no call started, or straight after a name or another value, it is
                            // unexpected.
                            if (arguments.Count == 0 || isArgument)
                            {
                                unexpected = true;
                            }
                            else
                            {
                                arguments.Add(new LuaAnalyserArgument(offset, false));
                                isArgument = true;
                            }
                        }
                        else if (bufferSlice.Equals("true", StringComparison.Ordinal))
                        {
                            if (arguments.Count == 0 || isArgument)
                            {
                                unexpected = true;
                            }
                            else
                            {
                                arguments.Add(new LuaAnalyserArgument(offset, true));
                                isArgument = true;
                            }
                        }
                        else
                        {
                            // Any other identifier abandons a call in progress and starts a new
                            // one. In "function f()" the word function is replaced by f, so [f] is
                            // passed on when ')' arrives.
                            if (arguments.Count != 0)
                            {
                                arguments.Clear();
                            }
                            arguments.Add(new LuaAnalyserArgument(offset, bufferSlice));
                            isArgument = true;
                        }
                    }
                }
                else if (c == '\'' || c == '\"')
                {
                    // ParseString consumes up to the matching quote; its offset is the position
                    // just after the opening quote.
                    var (offset, length) = ParseString(c, buffer);
                    if (length == -1 || arguments.Count == 0 || isArgument)
                    {
                        unexpected = true;
                    }
                    else
                    {
                        arguments.Add(new LuaAnalyserArgument(offset, buffer.Slice(0, length)));
                        isArgument = true;
                    }
                }
                else if (c == '0' && (rawPeekedC == 'x' || rawPeekedC == 'X'))
                {
                    // 0x or 0X starts a hex literal; the buffer keeps the prefix, so
                    // CreateHexNumber receives text such as "0x1F".
                    int length = ParseHexNumber(c, buffer);
                    if (length == -1 || arguments.Count == 0 || isArgument)
                    {
                        unexpected = true;
                    }
                    else
                    {
                        int offset = Reader.Offset - length;

                        arguments.Add(LuaAnalyserArgument.CreateHexNumber(offset, buffer.Slice(0, length)));
                        isArgument = true;
                    }
                }
                else if (char.IsDigit(c))
                {
                    // Decimal literals, integer or floating, with an optional exponent;
                    // ParseNumber decides where one ends.
                    int length = ParseNumber(c, buffer);
                    if (length == -1 || arguments.Count == 0 || isArgument)
                    {
                        unexpected = true;
                    }
                    else
                    {
                        int offset = Reader.Offset - length;

                        arguments.Add(LuaAnalyserArgument.CreateNumber(offset, buffer.Slice(0, length)));
                        isArgument = true;
                    }
                }
                else if (c == '(')
                {
                    // '(' is valid only right after the call name with nothing else collected:
                    // "f(" passes, while "f(1(" or a '(' with no name before it is unexpected.
                    if (arguments.Count != 1 || !(isArgument))
                        unexpected = true;
                    else
                        isArgument = false;
                }
                else if (c == ',')
                {
                    // ',' needs at least one argument already present and must follow a value, so
                    // "f(,1)" and "f(1,,2)" are unexpected.
                    if (arguments.Count <= 1 || !(isArgument))
                        unexpected = true;
                    else
                        isArgument = false;
                }
                else if (c == ')')
                {
                    // Two shapes close a call: an empty call "f()", with only the name and
                    // isArgument false, or a call with arguments whose last token was a value. A
                    // name followed directly by ')', or "f(1,)", is unexpected.
                    if (arguments.Count != 1 || isArgument)
                    {
                        if (!(arguments.Count > 1 && isArgument))
                            unexpected = true;
                    }

                    if (!unexpected)
                    {
                        // The callback runs synchronously and the list is emptied once it returns.
                        // isArgument keeps its value; with the list empty only an identifier is
                        // accepted next, and that sets isArgument again.
                        callback(arguments);
                        arguments.Clear();
                    }
                }
                else if (c == '-' && rawPeekedC == '-') // comments
                {
                    // Comments may sit between any two tokens, even inside a call, without
                    // changing the call being built.
                    SkipComment(c);
                }
                else if (c == '-' && char.IsDigit((char)rawPeekedC))
                {
                    // A '-' directly followed by a digit starts a negative number, with the '-' as
                    // the first character of the token; a '-' followed by anything else is
                    // unexpected.
                    int length = ParseNumber(c, buffer);
                    if (length == -1 || arguments.Count == 0 || isArgument)
                    {
                        unexpected = true;
                    }
                    else
                    {
                        int offset = Reader.Offset - length;

                        // Negative numbers become ordinary number arguments with the '-' included
                        // in their text.
                        arguments.Add(LuaAnalyserArgument.CreateNumber(offset, buffer.Slice(0, length)));
                        isArgument = true;
                    }
                }
                else if (c == '[' && rawPeekedC == '[')
                {
                    // "[[" starts a long string with no '=' level.
                    var (offset, length) = ParseBlockString(c, buffer);
                    if (length == -1 || arguments.Count == 0 || isArgument)
                    {
                        unexpected = true;
                    }
                    else
                    {
                        arguments.Add(new LuaAnalyserArgument(offset, buffer.Slice(0, length)));
                        isArgument = true;
                    }
                }
                else if (c == '[' && rawPeekedC == '=')
                {
                    // "[=" starts a long string with a level, such as [==[ ... ]==];
                    // ParseExBlockString returns -1 if the run of '=' is not followed by '['.
                    var (offset, length) = ParseExBlockString(c, buffer);
                    if (length != -1 && arguments.Count != 0 && !isArgument)
                    {
                        arguments.Add(new LuaAnalyserArgument(offset, buffer.Slice(0, length)));
                        isArgument = true;
                    }
                    else
                    {
                        unexpected = true;
                    }
                }
                else
                {
                    // Any other character, for example '.', ':', '=' or '{', is unexpected.
                    unexpected = true;
                }

                // Unexpected tokens are dropped without recording an error, and any partial call
                // is discarded so that later tokens start fresh.
                if (unexpected && arguments.Count != 0)
                {
                    arguments.Clear();
                    isArgument = false;
                }
            }
        }

        /// <summary>
        /// Called with the first '-' consumed and the second only peeked. A "--[[" comment runs to
        /// the first "]]" or the end of input; any other comment runs to the end of the line, and
        /// its '\n' is consumed with it.
        /// </summary>
        void SkipComment(char a)
        {
            Reader.Read(); // skip second '-'
            // The character after "--" is consumed here in both cases; for a line comment it may
            // already be the newline that ends it.
            int rawC = Reader.Read();

            if (rawC == '[' && Reader.Peek() == '[')
            {
                Reader.Read(); // '['

                int level = 0;

                // level counts consecutive ']', so the block comment ends at the first "]]", as in
                // Lua (the usual "--]]" ends there too); reaching the end of input also ends it.
                while ((rawC = Reader.Read()) != -1)
                {
                    // For "a]]" the counter goes 0, 1, 2 and the loop stops after the second ']',
                    // leaving the reader just past the comment.
                    level = rawC == ']' ? level + 1 : 0;

                    if (level == 2)
                        break;
                }
            }
            else
            {
                while (rawC != '\n' && rawC != -1)
                    rawC = Reader.Read();
            }
        }

        /// <summary>
        /// Reads the rest of an identifier after its first character c, which the caller already
        /// consumed; letters, digits and '_' continue it. Returns the length, or -1 past
        /// BufferLength, in which case the whole identifier is still consumed.
        /// </summary>
        int ParseIdentifier(char c, Span<char> buffer)
        {
            int length = 0;
            buffer[length++] = c;

            bool hasStringBufferOverflown = false;

            while (true)
            {
                // Peeking before reading leaves the character that ends the identifier for the
                // main loop, such as the '(' of "f(".
                int rawPeekedC = Reader.Peek();
                if (rawPeekedC == -1)
                    break;

                c = (char)rawPeekedC;
                if (!(char.IsLetterOrDigit(c) || c == '_'))
                    break;
                Reader.Read();

                if (length < BufferLength)
                {
                    buffer[length++] = c;
                }
                else
                {
                    hasStringBufferOverflown = true;
                }
            }

            return hasStringBufferOverflown ? -1 : length;
        }

        (int Offset, int Length) ParseString(char typeC, Span<char> buffer)
        {
            // Called after the opening quote typeC was consumed. The content is stored raw: escape
            // sequences stay as written, and a backslash only stops the next character from
            // closing the string. Returns (0, -1) when the input ends first or the content exceeds
            // BufferLength.
            int offset = Reader.Offset;
            int length = 0;
            bool escaped = false; // escape char '\'
            bool hasStringBufferOverflown = false;

            while (true)
            {
                int rawC = Reader.Read();
                if (rawC == -1)
                    return (0, -1);

                // Only the same quote character closes the string, so 'a"b' contains a double
                // quote as content.
                if (rawC == typeC && escaped == false)
                    break;

                if (length < BufferLength)
                {
                    buffer[length++] = (char)rawC;
                }
                else
                {
                    hasStringBufferOverflown = true;
                }

                // The flag toggles so that a backslash pair does not escape what follows: in "a\\"
                // the second backslash clears it and the quote closes the string, while "a\"b"
                // keeps the quote and holds the four characters a\"b.
                escaped = !escaped && rawC == '\\';
            }

            return hasStringBufferOverflown ? (0, -1) : (offset, length);
        }

        (int Offset, int Length) ParseBlockString(char a, Span<char> buffer)
        {
            // Called with the first '[' consumed and the second peeked; this reads the second. The
            // content starts right after "[[" and is kept verbatim, including any leading newline.
            Reader.Read(); // skip '['
            int offset = Reader.Offset;

            int length = 0;
            bool hasStringBufferOverflown = false;

            while (true)
            {
                int rawC = Reader.Read();
                if (rawC == -1)
                    return (0, -1);

                // A single ']' not followed by another is content; the first "]]" ends the string,
                // and its second ']' is consumed after the loop. For example, "[[a]b]]" yields
                // a]b.
                if (rawC == ']' && Reader.Peek() == ']')
                    break;

                if (length < BufferLength)
                {
                    buffer[length++] = (char)rawC;
                }
                else
                {
                    hasStringBufferOverflown = true;
                }
            }

            Reader.Read(); // skip ']' (x2)

            return hasStringBufferOverflown ? (0, -1) : (offset, length);
        }

        (int Offset, int Length) ParseExBlockString(char a, Span<char> buffer)
        {
            // Counts the '=' signs after the first '[', which the caller consumed; the closing
            // bracket must repeat the same count. At least one '=' is present because the caller
            // only calls this after peeking one.
            int sequenceNumber = 0;
            int rawC;

            while ((rawC = Reader.Peek()) == '=')
            {
                ++sequenceNumber;
                Reader.Read();
            }

            // Without a second '[' this is not a long string; the character found is left unread
            // for the main loop, though the '=' signs have been consumed.
            if (rawC != '[')
                return (0, -1);

            Reader.Read(); // skip '['
            int offset = Reader.Offset;
            int length = 0;
            // state follows the closing sequence: 0 while waiting for ']', 1 after a ']', then one
            // more per '=' until it exceeds sequenceNumber, after which the next ']' ends the
            // string.
            int state = 0; // 0 = skip to first ']'
            bool hasStringBufferOverflown = false;

            while (true)
            {
                rawC = Reader.Read();
                if (rawC == -1)
                    return (0, -1);

                // Closing characters are stored as well and subtracted at the end, because a
                // sequence is known to close the string only when its final ']' arrives.
                if (length < BufferLength)
                {
                    buffer[length++] = (char)rawC;
                }
                else
                {
                    hasStringBufferOverflown = true;
                }

                if (state == 0)
                {
                    if (rawC == ']')
                        ++state;
                }
                else if (state <= sequenceNumber)
                {
                    // A ']' inside a partial closing sequence restarts the count at 1, so with two
                    // '=' the text "]]==]" still closes at its end.
                    if (rawC == '=')
                        ++state;
                    else if (rawC == ']')
                        state = 1;
                    else
                        state = 0;
                }
                else
                {
                    // state is sequenceNumber + 1 here, so only ']' closes; anything else, an
                    // extra '=' included, resets it to 0.
                    if (rawC == ']')
                    {
                        if (hasStringBufferOverflown)
                            return (0, -1);

                        // Drops the stored ']', run of '=' and final ']': for "[==[ab]==]" the
                        // length is 6, and 6 - (2 + 2) leaves ab.
                        return (offset, length - (sequenceNumber + 2));
                    }
                    state = 0;
                }
            }
        }

        /// <summary>
        /// Reads a decimal literal whose first character c, a digit or '-', was already consumed,
        /// tracking NumberState. Returns the length, or -1 for a misplaced '.', exponent marker or
        /// sign, a missing exponent, or overflow. "1.5e-3" passes through FoundPoint,
        /// FoundExponent, WantExponentSign and WantExponent and returns 6.
        /// </summary>
        int ParseNumber(char c, Span<char> buffer)
        {
            // https://en.cppreference.com/w/cpp/language/floating_literal
            // https://en.cppreference.com/w/cpp/language/integer_literal

            // parse the integer or float number
            // we'll process it later

            int length = 0;
            buffer[length++] = c;

            bool hasStringBufferOverflown = false;
            var state = NumberState.Begin;

            while (true)
            {
                // Characters are only peeked until accepted, so the one that ends the number stays
                // in the reader.
                int rawPeekedC = Reader.Peek();
                if (rawPeekedC == -1)
                    break;

                c = (char)rawPeekedC;
                if (char.IsDigit(c))
                {
                    if (state == NumberState.FoundExponent || state == NumberState.WantExponentSign)
                        state = NumberState.WantExponent;
                }
                else if (c == '.')
                {
                    // A second point, or a point after the exponent, rejects the literal with the
                    // '.' left unread; "1.2.3" stops after 1.2 and returns -1.
                    if (state != NumberState.Begin) return -1;
                    state = NumberState.FoundPoint;
                }
                else if (c == 'e' || c == 'E')
                {
                    if (state != NumberState.Begin && state != NumberState.FoundPoint)
                        return -1;

                    state = NumberState.FoundExponent;
                }
                else if (c == '-' || c == '+')
                {
                    // A sign is accepted only right after the exponent marker, so "5-3" returns -1
                    // with the '-' left unread.
                    if (state != NumberState.FoundExponent)
                        return -1;

                    state = NumberState.WantExponentSign;
                }
                else
                    break;

                if (length < BufferLength)
                {
                    buffer[length++] = (char)rawPeekedC;
                }
                else
                {
                    hasStringBufferOverflown = true;
                }

                Reader.Read();
            }

            // A number ending right after 'e' or a sign, such as "1e" or "1e+", is rejected, while
            // "1." is accepted.
            return !hasStringBufferOverflown && state != NumberState.FoundExponent && state != NumberState.WantExponentSign ? length : -1;
        }

        /// <summary>
        /// Reads a hex literal: the caller consumed the '0' and peeked 'x' or 'X', which is read
        /// here. Hexadecimal digits follow, and at least one is required, so the length must be 3
        /// or more; "0x" alone returns -1. No fraction or exponent is read, so "0x1.8" stops before
        /// the '.'.
        /// </summary>
        int ParseHexNumber(char c, Span<char> buffer)
        {
            // https://en.cppreference.com/w/cpp/language/floating_literal
            // https://en.cppreference.com/w/cpp/language/integer_literal

            int length = 0;
            buffer[length++] = c;

            // parse x, X

            int rawC = Reader.Read();
            // The prefix character is stored too, so CreateHexNumber receives the literal as
            // written.
            buffer[length++] = (char)rawC;

            bool hasStringBufferOverflown = false;

            while (true)
            {
                rawC = Reader.Peek();
                if (rawC == -1)
                    break;

                c = (char)rawC;
                if (!(char.IsDigit(c) || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F')))
                    break;

                if (length < BufferLength)
                {
                    buffer[length++] = (char)rawC;
                }
                else
                {
                    hasStringBufferOverflown = true;
                }

                Reader.Read();
            }

            return length >= 3 && !hasStringBufferOverflown ? length : -1;
        }
    }
}
