/*
 * Tests the Lua script analyser, the snippet generator and the compiler's id helpers. Lookup
 * answers the analyser's name and value checks for a fixed solution, and Recorder keeps every
 * function call the analyser hands to a byte code generator, so each snippet's arguments can be
 * compared with what was written. Analyse runs one script, checks that the returned flag agrees
 * with an empty error list, and returns the errors.
 */
using System.Globalization;
using Scripting.Compiler;
using Scripting.Utilities;
using Xunit;

namespace BelroTra.Tests;

public class LuaTests
{
    /// <summary>
    /// A solution with one device, Amp (Volume 0..100, action Power), and one page, Main.
    /// </summary>
    sealed class Lookup : ILuaLookup
    {
        /// <summary>
        /// Checks the device, then the property, then the value, so the first mismatch decides the
        /// result; the valid range is set before any return.
        /// </summary>
        public LuaLookupResult ValidateSetProperty(string device, string property, double value, out RangeStep validRange)
        {
            validRange = new RangeStep(0, 100);
            if (device != "Amp")
                return LuaLookupResult.UnknownDevice;
            if (property != "Volume")
                return LuaLookupResult.UnknownObject;
            return validRange.ValidateValue(value) ? LuaLookupResult.NoError : LuaLookupResult.InvalidValue;
        }

        public LuaLookupResult ValidateAction(string device, string action) =>
            device != "Amp" ? LuaLookupResult.UnknownDevice
            : action != "Power" ? LuaLookupResult.UnknownObject : LuaLookupResult.NoError;

        public LuaLookupResult ValidatePage(string page) =>
            page == "Main" ? LuaLookupResult.NoError : LuaLookupResult.UnknownObject;

        public LuaLookupResult ValidateSetOutput(string port) => LuaLookupResult.NoError;

        /// <summary>
        /// State setters, getters, buttons, visual states, timers and outputs all pass, so errors
        /// here come only from devices, actions, the volume value and pages.
        /// </summary>
        public LuaLookupResult ValidateSetProperty(string device, string property, string state, out IReadOnlyList<string> validStates)
        {
            validStates = [];
            return LuaLookupResult.NoError;
        }

        public LuaLookupResult ValidateGetProperty(string device, string property) => LuaLookupResult.NoError;
        public LuaLookupResult ValidateButton(int button) => LuaLookupResult.NoError;
        public LuaLookupResult ValidateVisualState(string style, string visualState) => LuaLookupResult.NoError;
        public LuaLookupResult ValidateTimer(string timer) => LuaLookupResult.NoError;
    }

    /// <summary>
    /// Keeps each call the analyser hands to the byte code generator.
    /// </summary>
    sealed class Recorder : ILuaByteCodeGenerator
    {
        public List<object?[]> Calls { get; } = [];

        /// <summary>
        /// Keeps only each argument's value; the first element is the function name, as the
        /// expected arrays show.
        /// </summary>
        public void AppendFunction(List<LuaAnalyserArgument> arguments) =>
            Calls.Add(arguments.Select(a => a.Value).ToArray());
    }

    static LuaError[] Analyse(string script)
    {
        var analyser = new LuaAnalyser();
        bool ok = analyser.Analyse(new StringReader(script), new Lookup());
        Assert.Equal(ok, analyser.LastErrors.Count == 0);
        return analyser.LastErrors.ToArray();
    }

    [Fact]
    public void AnalyseReportsAnUnknownNameAndAnOutOfRangeValueAtTheirOffsets()
    {
        const string script = """
            -- volume and power
            function on_press()
                set_property("Amp", "Volume", 150)
                fire_action("Amp", "Eject")
                fire_action("Amp", "Power")
            end
            """;

        // Each error holds the offset of the offending argument in the script, a number that
        // differs per kind of error, and a message; the Power call passes.
        Assert.Equal(
            [new LuaError(script.IndexOf("150"), 3, "invalid value"),
             new LuaError(script.IndexOf("Eject"), 5, "unknown action")],
            Analyse(script));
    }

    [Fact]
    public void AnalyseSkipsABlockCommentUpToItsClosingBrackets()
    {
        const string script = """
            --[[ switch_page("Ghost")
            ]]
            switch_page("Nowhere")
            """;

        // The call inside the block comment is not checked; only Nowhere, after the closing
        // brackets, gives an error.
        Assert.Equal([new LuaError(script.IndexOf("Nowhere"), 7, "unknown page")], Analyse(script));
    }

    [Fact]
    public void AnAnalyserThatThrewOnOneScriptAnalysesTheNext()
    {
        var analyser = new LuaAnalyser();
        // A boolean where a number is expected throws InvalidCastException out of Analyse instead
        // of being reported as an error.
        Assert.Throws<InvalidCastException>(() =>
            analyser.Analyse(new StringReader("set_property(\"Amp\", \"Volume\", true)"), new Lookup()));

        // The same analyser reports exactly one error for the next script, so nothing from the run
        // that threw is left in LastErrors.
        Assert.False(analyser.Analyse(new StringReader("switch_page(\"Nowhere\")"), new Lookup()));
        Assert.Single(analyser.LastErrors);
    }

    [Fact]
    public void SnippetsReachTheGeneratorAsWrittenWhateverTheCulture()
    {
        var culture = CultureInfo.CurrentCulture;
        // Under de-DE, 2.5 is written as 2,5, so this checks that snippets are written and read
        // the same whatever the current culture.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            // The state setter's empty fourth argument is not passed on, as the second expected
            // call shows.
            string script = LuaGenerator.GetSetPropertySnippet("Amp", "Volume", 2.5, "force")
                + LuaGenerator.GetSetPropertySnippet("Amp", "Input", "Tuner", "")
                + LuaGenerator.GetUpdatePropertySnippet("Amp", "Volume", -5)
                + LuaGenerator.GetTogglePropertySnippet("Amp", "Power", "On", "Off")
                + LuaGenerator.GetSetPropertyPreviousSnippet("Amp", "Volume")
                + LuaGenerator.GetGetPropertySnippet("Amp", "Volume")
                + LuaGenerator.GetFireActionSnippet("Amp", "Eject");
            var recorder = new Recorder();

            Assert.True(new LuaAnalyser().AnalyseForGenerator(new StringReader(script), recorder));

            // Each snippet ends with a line break, and 2.5 keeps its decimal point under de-DE.
            Assert.StartsWith("set_property(\"Amp\", \"Volume\", 2.5, \"force\")\n", script);
            object?[][] expected =
                [
                    ["set_property", "Amp", "Volume", 2.5, "force"],
                    ["set_property", "Amp", "Input", "Tuner"],
                    ["update_property", "Amp", "Volume", -5.0],
                    ["toggle_property", "Amp", "Power", "On", "Off"],
                    ["set_property_previous", "Amp", "Volume"],
                    ["get_property", "Amp", "Volume"],
                    ["fire_action", "Amp", "Eject"],
                ];
            // Numbers reach the generator as doubles, so -5 arrives as -5.0.
            Assert.Equal(expected, recorder.Calls.ToArray());
        }
        finally
        {
            // Restored in finally so that later tests in the process run under the original
            // culture.
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void CompilerIdsAreTheCrc32COfTheirTexts()
    {
        // Each id is the CRC32C of a kind prefix and a name; a visual-state id joins the style
        // part and the state part with ^.
        Assert.Equal(CRC32C.Compute("IOPort:A"), LuaCompiler.GetIOPortId("A"));
        Assert.Equal(CRC32C.Compute("Timer:T1"), LuaCompiler.GetTimerId("T1"));
        Assert.Equal(CRC32C.Compute("Style:Red"), LuaCompiler.GetStyleId("Red"));
        Assert.Equal(CRC32C.Compute("Style:Red^VisualState:Lit"), LuaCompiler.GetVisualStateId("Red", "Lit"));
    }
}
