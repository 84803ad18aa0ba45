/*
 * Holds the Lua script of one tree node, compiles it to bytecode, checks the names it uses, and
 * rewrites those names when a referenced tree node is renamed. The text is kept either as a raw
 * string read from the content model or, once the editor reads TextDocument, as an AvalonEdit
 * document. GetText, GetReader and the rename code each read whichever of the two holds it. Edits
 * restart a one-second DispatcherTimer, so a burst of typing leads to a single compile and
 * analysis. Tree events either run these at once or reuse the cached compile result. The analyser
 * calls back through ILuaLookup to resolve names and through ILuaTextProcessor to report where
 * names occur, and every compiler and analyser error is counted on the parent through
 * INodeErrorAPI.
 */
using ICSharpCode.AvalonEdit.Document;
using BelroTra.Models;
using BelroTra.ViewModels.Controllers;
using BelroTra.ViewModels.Controllers.Modules;
using BelroTra.ViewModels.ControlNodes;
using BelroTra.ViewModels.Theming;
using BelroTra.ViewModels.TreeStructure;
using BelroTra.Views.Lua;
using Scripting.Compiler;
using Scripting.Controllers;
using Scripting.DeviceDrivers;
using Scripting.Utilities;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Threading;
using System.Xml.Linq;
using LuaError = BelroTra.Views.Lua.LuaError;

namespace BelroTra.ViewModels.Scripting
{
  /// <summary>
  /// ISupportPreWriteNotification copies the text back into the model before a save, ILuaLookup
  /// answers the analyser's name checks, and ILuaTextProcessor collects the offsets for a rename.
  /// </summary>
  internal class ScriptDocument : NodeLeaf, ISupportPreWriteNotification, ILuaLookup, ILuaTextProcessor
  {
    #region Members & Properties

    /// <summary>
    /// Element names of the script text and of the bytecode under the parent model element; the
    /// bytecode element is removed on load, not read.
    /// </summary>
    private static readonly XName ScriptXName = "Script";
    private static readonly XName ByteCodeXName = "ByteCode";

    /// <summary>
    /// Starting capacity of both the analyser error list and the rename offset list.
    /// </summary>
    private const int InitialErrorCapacity = 32;

    private readonly LuaCompiler compiler_;
    private readonly LuaAnalyser analyser_;
    /// <summary>
    /// Wraps the Script element; PreWriteNotification writes the current text into it.
    /// </summary>
    private readonly ContentModel scriptModel_;

    /// <summary>
    /// Script text until TextDocument is first read; after that it is null and document_ holds the
    /// text.
    /// </summary>
    private string? rawDocument_;
    private TextDocument? document_;
    /// <summary>
    /// Error segments tracked against document_ so their positions follow edits; created only
    /// together with document_.
    /// </summary>
    private TextSegmentCollection<TextSegment>? documentSegments_;

    /// <summary>
    /// Pending delayed compile; null when none is scheduled.
    /// </summary>
    private DispatcherTimer? schedulerTimer_;

    private string? compilerError_;

    /// <summary>
    /// Copies of the analyser's last errors; the parent's error count includes one per entry, and
    /// each segment is also in documentSegments_ when that exists.
    /// </summary>
    private List<LuaError>? analyserErrors_;
    /// <summary>
    /// Read-only view returned by AnalyserErrors, created together with the list.
    /// </summary>
    private IReadOnlyList<LuaError>? analyserErrorsAdapter_;

    /// <summary>
    /// While not None, the lookups map previousName_ to newName_ and the located callbacks record
    /// offsets of previousName_.
    /// </summary>
    private RenameTarget renameTarget_;
    private string? newName_;
    private string? previousName_;
    /// <summary>
    /// Name of the device or button style that scopes a property, action or visual state rename.
    /// </summary>
    private string? parentName_;
    /// <summary>
    /// Start offsets of previousName_ in the script, in the order the analyser reports them.
    /// </summary>
    private List<int>? renameOffsets_;

    /// <summary>
    /// Every change to the error count goes through the parent node.
    /// </summary>
    private INodeErrorAPI ErrorParent => (INodeErrorAPI)Parent!;

    /// <summary>
    /// Starts true, so a node with no stored script stays empty until text arrives.
    /// </summary>
    private bool isEmpty_ = true;
    /// <summary>
    /// True means compilerSuccess_ and ByteCode match the current text; starting true with success
    /// makes an empty script count as compiled without errors.
    /// </summary>
    private bool compiled_ = true;
    private bool compilerSuccess_ = true;

    /// <summary>
    /// Empty when nothing is compiled or the last compile failed; a non-empty script with empty
    /// bytecode is always recompiled, even on a skipCompile request.
    /// </summary>
    private byte[] ByteCode { get; set; } = Array.Empty<byte>();

    public static XName GetScriptXName() => ScriptXName;

    #endregion

    public ScriptDocument(INode parent, NodeModel parentModel) : base(parent)
    {
      var controller = parent.GetAncestor<ControllerDocument>()!;
      var controllerDesc = controller.ControllerDesc;

      // The bytecode option is chosen from the controller's family.
      compiler_ = new LuaCompiler
      {
        SimplifiedByteCode = controllerDesc.Family == ControllerFamily.KCS,
      };
      analyser_ = new LuaAnalyser();

      scriptModel_ = new ContentModel(ScriptXName, parentModel.GetChildElement(ScriptXName)) { ParentElement = parentModel };

      // Null content means no stored script: the constructor returns and leaves the node empty,
      // with nothing scheduled.
      rawDocument_ = scriptModel_.GetContent();
      if (rawDocument_ == null)
        return;

      isEmpty_ = false;
      // Any stored ByteCode element is dropped; the scheduled compile rebuilds the bytecode.
      parentModel.GetChildElement(ByteCodeXName)?.Remove();
      // skipCompile is true, but ByteCode is still empty here, so ResetCompiler runs and the timer
      // callback compiles.
      ScheduleCompileAndAnalyze(true);
    }

    #region Solution Saving & Loading

    protected override void OnLoaded(SolutionDocument solution)
    {
      base.OnLoaded(solution);

      if (!IsEmpty)
        ScheduleCompileAndAnalyze(true);
    }

    protected override void OnUnloaded(SolutionDocument solution)
    {
      base.OnUnloaded(solution);

      // Besides stopping a pending run, this clears the compiler and analyser errors, so the
      // parent's count no longer includes them.
      CancelCompileAndAnalyze(true);
    }
    #endregion

    #region Solution Tree Events

    protected override void OnNodeAdded(INode node, bool renameAdd)
    {
      base.OnNodeAdded(node, renameAdd);

      // The text is unchanged, so the cached compile is kept, but the analysis reruns because
      // names may now resolve differently.
      if (!IsEmpty && !renameAdd)
        ScheduleCompileAndAnalyze(true);
    }

    protected override void OnNodeRemoved(INode node)
    {
      base.OnNodeRemoved(node);

      if (!IsEmpty)
        ScheduleCompileAndAnalyze(true);
    }

    protected override void OnNodeRenamed(INode node, string? name, string? previousName)
    {
      base.OnNodeRenamed(node, name, previousName);

      // Renames run at once because the script's references are rewritten in the same step.
      if (!IsEmpty)
        CompileAndAnalyze(node, name!, previousName!, true);
    }

    protected override void OnNodeChanged(INode node)
    {
      base.OnNodeChanged(node);

      if (!IsEmpty)
        CompileAndAnalyze(true);
    }

    #endregion

    #region Events

    public void PreWriteNotification()
    {
      // Runs before a save; empty or whitespace-only text removes the Script content instead of
      // storing it.
      var rawDocument = GetText();
      if (string.IsNullOrWhiteSpace(rawDocument))
        scriptModel_.RemoveContent();
      else
        scriptModel_.SetContent(rawDocument);
    }

    #endregion

    #region Document

    public TextDocument TextDocument
    {
      get
      {
        // Created on first read only; the raw string moves into the document and rawDocument_ is
        // cleared, so one copy of the text exists.
        if (document_ != null)
          return document_;

        if (rawDocument_ == null)
          document_ = new TextDocument();
        else
        {
          document_ = new TextDocument(rawDocument_);
          rawDocument_ = null;
        }

        document_.Changed += Document_Changed;
        document_.TextChanged += Document_TextChanged;

        // Errors found before the document existed are added as segments so their positions follow
        // later edits.
        documentSegments_ = new TextSegmentCollection<TextSegment>();
        if (analyserErrors_ != null && analyserErrors_.Count > 0)
        {
          foreach (var error in analyserErrors_)
            documentSegments_.Add(error.Segment);
        }

        return document_;
      }
    }

    public bool IsEmpty
    {
      get => isEmpty_;
      private set => UpdateProperty(ref isEmpty_, value);
    }

    private void Document_Changed(object? sender, DocumentChangeEventArgs e)
    {
      Debug.Assert(documentSegments_ != null);
      // Shifts every error segment by the edit so it stays on the same code.
      documentSegments_!.UpdateOffsets(e);
    }

    private void Document_TextChanged(object? sender, EventArgs e)
    {
      Debug.Assert(document_ != null);
      IsEmpty = document_!.TextLength == 0;
      // Edits made by RenameDocument arrive while renaming; AnalyseAndRename resets the compiler
      // itself, so they schedule nothing.
      if (!IsRenaming)
        // ReSharper disable once RedundantArgumentDefaultValue
        ScheduleCompileAndAnalyze(false);
      // Each edit asks the solution to call PreWriteNotification before writing, so the model
      // receives the new text.
      Solution!.RequestPreWriteNotification(this);
    }

    public string GetText()
    {
      // The empty flag is checked first, so an empty script returns empty text without touching
      // either store.
      if (isEmpty_)
        return string.Empty;
      if (rawDocument_ != null)
        return rawDocument_;
      return document_!.Text;
    }

    public TextReader GetReader()
    {
      if (isEmpty_)
        return TextReader.Null;
      if (rawDocument_ != null)
        return new StringReader(rawDocument_);
      // This reader throws if the document changes while it is being read.
      return new DocumentTextReader(document_!);
    }

    private TextReader GetNotSafeTextReader()
    {
      if (isEmpty_)
        return TextReader.Null;
      if (rawDocument_ != null)
        return new StringReader(rawDocument_);
      // This reader has no version check, so a change during the read goes unnoticed.
      return new NotSafeDocumentTextReader(document_!);
    }

    #endregion

    #region Compiler & Analyser Events

    private static readonly TimeSpan SchedulerDelay = TimeSpan.FromMilliseconds(1000.0);

    // ReSharper disable once RedundantArgumentDefaultValue
    private void ScheduleCompileAndAnalyze(bool skipCompile = false)
    {
      // Stopping here and starting below restarts the full delay on each call; edits 0.4 s apart
      // keep moving the compile back until a whole second passes without one.
      schedulerTimer_?.Stop();
      // With skipCompile the cached result is kept unless a non-empty script has no bytecode,
      // which covers both a script never compiled and one whose last compile failed.
      if (!skipCompile || (!IsEmpty && ByteCode.Length == 0))
        ResetCompiler();

      // This DispatcherTimer constructor starts the timer itself; later calls restart the existing
      // one.
      if (schedulerTimer_ == null)
        schedulerTimer_ = new DispatcherTimer(
          SchedulerDelay,
          DispatcherPriority.Render,
          SchedulerCallback,
          Dispatcher.CurrentDispatcher);
      else
        schedulerTimer_.Start();
    }

    /// <summary>
    /// Runs at once and drops any pending timer, so the scheduled callback does not repeat the
    /// work.
    /// </summary>
    private void CompileAndAnalyze(bool skipCompile)
    {
      if (schedulerTimer_ != null)
      {
        schedulerTimer_.Stop();
        schedulerTimer_ = null;
      }

      if (!skipCompile || (!IsEmpty && ByteCode.Length == 0))
        ResetCompiler();

      // On a failed compile the analyser errors are cleared, so only the compiler error remains
      // counted.
      if (Compile(out _))
        Analyse();
      else
        ClearAnalyserErrors();
    }

    private void CompileAndAnalyze(INode node, string name, string previousName, bool skipCompile)
    {
      if (schedulerTimer_ != null)
      {
        schedulerTimer_.Stop();
        schedulerTimer_ = null;
      }

      if (!skipCompile || (!IsEmpty && ByteCode.Length == 0))
        ResetCompiler();

      if (Compile(out _))
        AnalyseAndRename(node, name, previousName);
      else
        ClearAnalyserErrors();
    }

    private void CancelCompileAndAnalyze(bool unloadedFromSolution = false)
    {
      if (schedulerTimer_ != null)
      {
        schedulerTimer_.Stop();
        schedulerTimer_ = null;
      }

      // Without unloadedFromSolution only the pending timer is stopped and the errors stay.
      if (!unloadedFromSolution)
        return;

      CompilerError = null;
      ClearAnalyserErrors();
    }

    private void SchedulerCallback(object? sender, EventArgs e)
    {
      // The timer fires once: it is stopped and dropped before compiling, so the next schedule
      // creates a fresh one.
      if (schedulerTimer_ != null)
      {
        schedulerTimer_.Stop();
        schedulerTimer_ = null;
      }

      if (Compile(out _))
        Analyse();
      else
        ClearAnalyserErrors();
    }
    #endregion

    #region Compiler

    public string? CompilerError
    {
      get => compilerError_;
      private set
      {
        // Setting the same value changes nothing, which keeps the parent's count from changing
        // twice.
        if (value == compilerError_)
          return;

        var oldError = compilerError_;
        compilerError_ = value;

        // One parent error stands for a non-null message: null to text adds it, text to null
        // removes it, and text to other text only raises the change.
        if (oldError == null)
          ErrorParent.AddError(StatusLevel.Error);
        else if (value == null)
          ErrorParent.RemoveError(StatusLevel.Error);

        RaisePropertyChanged(nameof(CompilerError));
      }
    }

    private void ResetCompiler()
    {
      // Marks the text as not yet compiled, so the next Compile call runs the compiler.
      compiled_ = compilerSuccess_ = false;
      if (ByteCode.Length != 0)
        ByteCode = Array.Empty<byte>();
    }

    /// <summary>
    /// Runs the compiler only when compiled_ is false, otherwise returns the cached outcome;
    /// GetReader is passed as a method so the compiler opens its own reader on the current text.
    /// </summary>
    public bool Compile(out ReadOnlyMemory<byte> byteCode)
    {
      if (!compiled_)
      {
        compiled_ = true;

        compilerSuccess_ = compiler_.Compile(GetReader, analyser_);
        if (compilerSuccess_)
        {
          CompilerError = null;
          ByteCode = compiler_.LastByteCode;
        }
        else
        {
          var errors = compiler_.LastErrors;
          // Only the first compiler error is shown, as "line N: message"; a fixed text is used
          // when the compiler returns none.
          CompilerError = errors.Length != 0 ? $"line {errors[0].line}: {errors[0].message}" : "Unkown Lua error";
          ByteCode = Array.Empty<byte>();
        }
      }

      byteCode = ByteCode;
      return compilerSuccess_;
    }
    #endregion

    #region Analyser

    /// <summary>
    /// Empty until the first analyser errors create the list.
    /// </summary>
    public IReadOnlyList<LuaError> AnalyserErrors => analyserErrorsAdapter_ ?? Array.Empty<LuaError>();

    private void SetAnalyserErrors()
    {
      var analyserErrors = analyserErrors_;
      var errors = analyser_.LastErrors;
      var newErrorCount = errors.Count;

      if (analyserErrors == null)
      {
        // Without a list and without new errors there is nothing to record; the list is created
        // only for the first errors.
        if (newErrorCount == 0)
          return;
        analyserErrors = analyserErrors_ = new List<LuaError>(InitialErrorCapacity);
        analyserErrorsAdapter_ = analyserErrors_.AsReadOnly();
      }
      else if (newErrorCount == analyserErrors.Count)
      {
        // Equal counts with pairwise equal errors return early, leaving segments, the parent's
        // count and notifications untouched.
        var differs = false;
        for (var i = 0; i < newErrorCount; ++i)
        {
          var prevError = analyserErrors[i];
          var newError = errors[i];
          if (!prevError.Equals(newError))
          {
            differs = true;
            break;
          }
        }
        if (!differs)
          return;
      }

      // Taken before clearing; 3 old and 5 new errors give +2, and 4 old and 1 new give -3.
      var difference = errors.Count - analyserErrors.Count;

      if (documentSegments_ != null)
      {
        // Old segments leave the collection before the list is cleared, since the list is the only
        // record of them.
        foreach (var prevError in Enumerable.Reverse(analyserErrors))
          documentSegments_.Remove(prevError.Segment);
      }

      if (analyserErrors.Count != 0)
        analyserErrors.Clear();

      // The errors are stored as new LuaError copies built from the analyser's list.
      foreach (var error in errors)
        analyserErrors.Add(new LuaError(error));

      if (documentSegments_ != null)
      {
        foreach (var error in analyserErrors)
          documentSegments_.Add(error.Segment);
      }

      // The parent's count moves by the net difference only, so equal counts with different
      // content leave it unchanged.
      if (difference < 0)
        ErrorParent.RemoveError(StatusLevel.Error, -difference);
      else if (difference > 0)
        ErrorParent.AddError(StatusLevel.Error, difference);

      RaisePropertyChanged(nameof(AnalyserErrors));
    }

    private void ClearAnalyserErrors()
    {
      // With nothing to clear it returns early and raises no change.
      if (analyserErrors_ == null || analyserErrors_.Count == 0)
        return;

      if (documentSegments_ != null)
      {
        foreach (var error in Enumerable.Reverse(analyserErrors_))
          documentSegments_.Remove(error.Segment);
      }

      // Removes as many parent errors as this list added.
      ErrorParent.RemoveError(StatusLevel.Error, analyserErrors_.Count);
      analyserErrors_.Clear();
      RaisePropertyChanged(nameof(AnalyserErrors));
    }

    private void Analyse()
    {
      // A true result means no errors; the analysis reads through the reader without a version
      // check.
      if (analyser_.Analyse(GetNotSafeTextReader(), this))
        ClearAnalyserErrors();
      else
        SetAnalyserErrors();
    }

    #endregion

    #region ILuaLookup

    LuaLookupResult ILuaLookup.ValidateSetOutput(string portName)
    {
      var controller = Parent!.GetAncestorOrSelf<ControllerDocument>()!;
      var ioPorts = controller.IOPorts;
      if (ioPorts == null)
        return LuaLookupResult.UnknownObject;

      // During a port rename the script still holds the old name while the controller has the new
      // one, so the old name is looked up as the new one.
      if (renameTarget_ == RenameTarget.IOPort && portName.Equals(previousName_, StringComparison.Ordinal))
        portName = newName_!;

      var ioPortDoc = ioPorts.FirstOrDefault(p => p.Name == portName);
      if (ioPortDoc == null)
        return LuaLookupResult.UnknownObject;
      // A port that exists but is not an output gives IncorrectObjectType rather than
      // UnknownObject.
      return ioPortDoc.Mode != IOPortMode.Output ? LuaLookupResult.IncorrectObjectType : LuaLookupResult.NoError;
    }

    LuaLookupResult ILuaLookup.ValidateSetProperty(string deviceName, string propertyName, string state,
      out IReadOnlyList<string> validStates)
    {
      var result = GetProperty(deviceName, propertyName, out var property);
      if (result != LuaLookupResult.NoError)
      {
        validStates = Array.Empty<string>();
        return result;
      }

      // Only state properties accept a string value; validStates is returned even when the value
      // is invalid.
      if (property!.GetPrototypeType() != PrototypeType.State)
      {
        validStates = Array.Empty<string>();
        return LuaLookupResult.IncorrectObjectType;
      }

      var statePrototype = (StatePrototype)property.Prototype;
      validStates = statePrototype.States;
      return validStates.Contains(state) ? LuaLookupResult.NoError : LuaLookupResult.InvalidValue;
    }

    LuaLookupResult ILuaLookup.ValidateSetProperty(string deviceName, string propertyName, double value,
      out RangeStep validRange)
    {
      var result = GetProperty(deviceName, propertyName, out var property);
      if (result != LuaLookupResult.NoError)
      {
        validRange = default;
        return result;
      }

      // Only range properties accept a number; the range is returned even when the value falls
      // outside it.
      if (property!.GetPrototypeType() != PrototypeType.Range)
      {
        validRange = default;
        return LuaLookupResult.IncorrectObjectType;
      }

      var rangePrototype = (RangePrototype)property.Prototype;
      validRange = rangePrototype.GetRange();
      return validRange.ValidateValue(value) ? LuaLookupResult.NoError : LuaLookupResult.InvalidValue;
    }

    LuaLookupResult ILuaLookup.ValidateGetProperty(string deviceName, string propertyName)
    {
      return GetProperty(deviceName, propertyName, out _);
    }

    LuaLookupResult ILuaLookup.ValidateAction(string deviceName, string actionName)
    {
      return GetAction(deviceName, actionName, out _);
    }
    #endregion

    #region Lua utilities

    /// <summary>
    /// Searches the control nodes of the whole solution, not only this controller, and reports
    /// UnknownDevice rather than UnknownObject.
    /// </summary>
    private LuaLookupResult GetDevice(string deviceName, out IControlNode? device)
    {
      if (renameTarget_ == RenameTarget.Device && deviceName.Equals(previousName_, StringComparison.Ordinal))
        deviceName = newName_!;

      device = Solution!.GetControlNodes().FirstOrDefault(n => n.Name == deviceName);
      return device != null ? LuaLookupResult.NoError : LuaLookupResult.UnknownDevice;
    }

    private LuaLookupResult GetProperty(string deviceName, string propertyName, out IProperty? property)
    {
      var result = GetDevice(deviceName, out var device);
      if (result != LuaLookupResult.NoError)
      {
        property = null;
        return result;
      }

      if (renameTarget_ == RenameTarget.Property && propertyName.Equals(previousName_, StringComparison.Ordinal))
        propertyName = newName_!;

      property = device!.GetProperties().FirstOrDefault(p => p.Name == propertyName);
      return property != null ? LuaLookupResult.NoError : LuaLookupResult.UnknownObject;
    }

    private LuaLookupResult GetAction(string deviceName, string actionName, out IAction? action)
    {
      var result = GetDevice(deviceName, out var device);
      if (result != LuaLookupResult.NoError)
      {
        action = null;
        return result;
      }

      if (renameTarget_ == RenameTarget.Action && actionName.Equals(previousName_, StringComparison.Ordinal))
        actionName = newName_!;

      action = device!.GetActions().FirstOrDefault(p => p.Name == actionName);
      return action != null ? LuaLookupResult.NoError : LuaLookupResult.UnknownObject;
    }

    LuaLookupResult ILuaLookup.ValidatePage(string pageName)
    {
      return GetPage(pageName, out _);
    }

    private LuaLookupResult GetPage(string pageName, out PageDocument? page)
    {
      // Pages, like ports and timers, come from this script's own controller.
      var controller = Parent!.GetAncestorOrSelf<ControllerDocument>()!;
      var pages = controller.Pages;
      if (renameTarget_ == RenameTarget.Page && pageName.Equals(previousName_, StringComparison.Ordinal))
        pageName = newName_!;

      page = pages.FirstOrDefault(t => t.Name == pageName);
      return page != null ? LuaLookupResult.NoError : LuaLookupResult.UnknownObject;
    }

    LuaLookupResult ILuaLookup.ValidateButton(int buttonNumber)
    {
      var controller = Parent!.GetAncestorOrSelf<ControllerDocument>()!;
      var controllerDesc = controller.ControllerDesc;
      // Buttons are numbered from 1: with ButtonCount 4, the values 1 to 4 pass, and 0 and 5 give
      // UnknownObject.
      return buttonNumber >= 1 && buttonNumber <= controllerDesc.ButtonCount
        ? LuaLookupResult.NoError
        : LuaLookupResult.UnknownObject;
    }

    LuaLookupResult ILuaLookup.ValidateVisualState(string styleName, string visualStateName)
    {
      return GetVisualState(styleName, visualStateName, out _);
    }

    private LuaLookupResult GetVisualState(string styleName, string visualStateName, out VisualState? visualState)
    {
      var result = GetButtonStyle(styleName, out var buttonStyle);
      if (result != LuaLookupResult.NoError)
      {
        visualState = null;
        return result;
      }

      if (renameTarget_ == RenameTarget.VisualState && visualStateName.Equals(previousName_, StringComparison.Ordinal))
        visualStateName = newName_!;

      visualState = buttonStyle!.VisualStates.FirstOrDefault(p => p.Name == visualStateName);
      return visualState != null ? LuaLookupResult.NoError : LuaLookupResult.UnknownObject;
    }

    private LuaLookupResult GetButtonStyle(string styleName, out Theming.ButtonStyle? style)
    {
      if (renameTarget_ == RenameTarget.ButtonStyle && styleName.Equals(previousName_, StringComparison.Ordinal))
        styleName = newName_!;

      // Styles come from the solution's style library and a miss reports UnknownButtonStyle.
      style = Solution!.StyleLibrary.ButtonStyles.FirstOrDefault(n => n.Name == styleName);
      return style != null ? LuaLookupResult.NoError : LuaLookupResult.UnknownButtonStyle;
    }

    LuaLookupResult ILuaLookup.ValidateTimer(string timerName)
    {
      return GetTimer(timerName, out _);
    }

    private LuaLookupResult GetTimer(string timerName, out TimerDocument? timer)
    {
      var controller = Parent!.GetAncestorOrSelf<ControllerDocument>()!;
      var timers = controller.Timers;
      if (renameTarget_ == RenameTarget.Timer && timerName.Equals(previousName_, StringComparison.Ordinal))
        timerName = newName_!;

      timer = timers.FirstOrDefault(t => t.Name == timerName);
      return timer != null ? LuaLookupResult.NoError : LuaLookupResult.UnknownObject;
    }

    #endregion

    #region Renaming

    private bool IsRenaming => renameTarget_ != RenameTarget.None;

    private void AnalyseAndRename(INode node, string name, string previousName)
    {
      // Each branch stores the old and new names, plus a scope name where needed, before the
      // rename pass reads them.
      if (node is IControlNode)
      {
        newName_ = name;
        previousName_ = previousName;

        AnalyseAndRename(RenameTarget.Device);
      }
      else if (node is IOPortDocument controllerIoPort)
      {
        // Ports, pages and timers are per controller, so only renames inside this script's
        // controller are handled; others do nothing here.
        var controller = Parent!.GetAncestorOrSelf<ControllerDocument>()!;
        var controllerParent = controllerIoPort.GetAncestor<ControllerDocument>()!;
        if (ReferenceEquals(controller, controllerParent))
        {
          newName_ = name;
          previousName_ = previousName;

          AnalyseAndRename(RenameTarget.IOPort);
        }
      }
      else if (node is IProperty property)
      {
        newName_ = name;
        previousName_ = previousName;
        // The owning device's name limits the rename to references made under that device.
        parentName_ = property.ControlNode!.Name;

        AnalyseAndRename(RenameTarget.Property);
      }
      else if (node is IAction action)
      {
        newName_ = name;
        previousName_ = previousName;
        parentName_ = action.ControlNode!.Name;

        AnalyseAndRename(RenameTarget.Action);
      }
      else if (node is PageDocument pageDoc)
      {
        var controller = Parent!.GetAncestorOrSelf<ControllerDocument>()!;
        var controllerParent = pageDoc.GetAncestor<ControllerDocument>()!;
        if (ReferenceEquals(controller, controllerParent))
        {
          newName_ = name;
          previousName_ = previousName;

          AnalyseAndRename(RenameTarget.Page);
        }
      }
      else if (node is ButtonStyle)
      {
        newName_ = name;
        previousName_ = previousName;

        AnalyseAndRename(RenameTarget.ButtonStyle);
      }
      else if (node is VisualState visualState)
      {
        // A visual state without a ButtonStyle ancestor is left alone.
        if (visualState.TryFindAncestor<ButtonStyle>(out var style))
        {
          newName_ = name;
          previousName_ = previousName;
          parentName_ = style.Name;

          AnalyseAndRename(RenameTarget.VisualState);
        }
      }
      else if (node is TimerDocument timerDoc)
      {
        var controller = Parent!.GetAncestorOrSelf<ControllerDocument>()!;
        var controllerParent = timerDoc.GetAncestor<ControllerDocument>()!;
        if (ReferenceEquals(controller, controllerParent))
        {
          newName_ = name;
          previousName_ = previousName;

          AnalyseAndRename(RenameTarget.Timer);
        }
      }
      else
        Analyse();
    }

    private void AnalyseAndRename(RenameTarget renameTarget)
    {
      // Set before the analysis so the lookups map the old name and the located callbacks record
      // offsets.
      renameTarget_ = renameTarget;

      // This object serves both as the lookup and as the text processor.
      if (analyser_.Analyse(GetNotSafeTextReader(), this, this))
        ClearAnalyserErrors();
      else
        SetAnalyserErrors();

      if (renameOffsets_ != null && renameOffsets_.Count > 0)
      {
        if (rawDocument_ != null)
        {
          // Raw text without errors is rewritten as a string; with errors the editor document is
          // created first, so the error segments exist and shift with the replacements.
          if (analyserErrors_ == null || analyserErrors_.Count == 0)
          {
            rawDocument_ = RenameRawDocument(rawDocument_);
            // No editor document raises TextChanged here, so the save is requested directly.
            Solution!.RequestPreWriteNotification(this);
          }
          else
            RenameDocument(TextDocument);
        }
        else
          RenameDocument(document_!);

        // The list is cleared for the next rename, and its capacity is kept.
        renameOffsets_.Clear();
        // The bytecode holds the previous names; the next Compile builds it from the renamed text.
        ResetCompiler();
      }

      // Cleared afterwards so the lookups stop mapping names and the callbacks stop recording.
      renameTarget_ = RenameTarget.None;
      newName_ = null;
      previousName_ = null;
      parentName_ = null;
    }

    private string RenameRawDocument(string document)
    {
      var newName = newName_!;
      var previousName = previousName_!;
      var renameOffsets = renameOffsets_!;

      var documentSpan = document.AsSpan();
      var documentOffset = 0;

      // Capacity is the final length: with 2 offsets, "dev" renamed to "lamp" adds 2 characters.
      var newDocument =
        new StringBuilder(documentSpan.Length + (renameOffsets.Count * (newName.Length - previousName.Length)));

      // Expects ascending offsets. For "a=dev; b=dev" with offsets 2 and 9 it appends "a=",
      // "lamp", "; b=", "lamp", giving "a=lamp; b=lamp".
      foreach (var offset in renameOffsets)
      {
        var nextChunk = offset - documentOffset;
        if (nextChunk != 0)
          newDocument.Append(documentSpan.Slice(documentOffset, documentOffset + nextChunk - documentOffset));

        newDocument.Append(newName);

        // Continues after the old name, which is skipped in the output.
        documentOffset = offset + previousName.Length;
      }

      if (documentOffset < documentSpan.Length)
        newDocument.Append(documentSpan.Slice(documentOffset, documentSpan.Length - documentOffset));

      return newDocument.ToString();
    }

    private void RenameDocument(TextDocument document)
    {
      var newName = newName_!;
      var previousName = previousName_!;
      var renameOffsets = renameOffsets_!;

      // Replacing from the last offset backwards keeps the earlier offsets valid, since each
      // replacement only shifts the text after it.
      renameOffsets.Reverse();

      // The replacements are grouped into one document update.
      document.BeginUpdate();
      foreach (var offset in renameOffsets)
        document.Replace(offset, previousName.Length, newName);
      document.EndUpdate();
    }
    #endregion

    #region ILuaTextProcessor

    void ILuaTextProcessor.DeviceLocated(int offset, string deviceName)
    {
      // Each located callback records an offset only when the rename target matches and the name
      // equals the old name.
      if (renameTarget_ != RenameTarget.Device)
        return;

      if (!deviceName.Equals(previousName_, StringComparison.Ordinal))
        return;

      AddRenameOffset(offset);
    }

    void ILuaTextProcessor.IOPortLocated(int offset, string portName)
    {
      if (renameTarget_ != RenameTarget.IOPort)
        return;

      if (!portName.Equals(previousName_, StringComparison.Ordinal))
        return;

      AddRenameOffset(offset);
    }

    void ILuaTextProcessor.PropertyLocated(int offset, string deviceName, string propertyName)
    {
      if (renameTarget_ != RenameTarget.Property)
        return;

      // Properties also need the device name to match, so a property with the same name on another
      // device is not renamed.
      if (!deviceName.Equals(parentName_, StringComparison.Ordinal))
        return;
      if (!propertyName.Equals(previousName_, StringComparison.Ordinal))
        return;

      AddRenameOffset(offset);
    }

    void ILuaTextProcessor.ActionLocated(int offset, string deviceName, string actionName)
    {
      if (renameTarget_ != RenameTarget.Action)
        return;

      // As with properties, the action must belong to the device being renamed under.
      if (!deviceName.Equals(parentName_, StringComparison.Ordinal))
        return;
      if (!actionName.Equals(previousName_, StringComparison.Ordinal))
        return;

      AddRenameOffset(offset);
    }

    void ILuaTextProcessor.PageLocated(int offset, string pageName)
    {
      if (renameTarget_ != RenameTarget.Page)
        return;

      if (!pageName.Equals(previousName_, StringComparison.Ordinal))
        return;

      AddRenameOffset(offset);
    }

    void ILuaTextProcessor.ButtonStyleLocated(int offset, string styleName)
    {
      if (renameTarget_ != RenameTarget.ButtonStyle)
        return;

      if (!styleName.Equals(previousName_, StringComparison.Ordinal))
        return;

      AddRenameOffset(offset);
    }

    void ILuaTextProcessor.VisualStateLocated(int offset, string styleName, string visualStateName)
    {
      if (renameTarget_ != RenameTarget.VisualState)
        return;

      // Visual states must belong to the renamed state's button style.
      if (!styleName.Equals(parentName_, StringComparison.Ordinal))
        return;
      if (!visualStateName.Equals(previousName_, StringComparison.Ordinal))
        return;

      AddRenameOffset(offset);
    }

    void ILuaTextProcessor.TimerLocated(int offset, string timerName)
    {
      if (renameTarget_ != RenameTarget.Timer)
        return;

      if (!timerName.Equals(previousName_, StringComparison.Ordinal))
        return;

      AddRenameOffset(offset);
    }

    private void AddRenameOffset(int offset)
    {
      // The list is created on the first recorded offset.
      if (renameOffsets_ == null)
        renameOffsets_ = new List<int>(InitialErrorCapacity);

      renameOffsets_.Add(offset);
    }

    #endregion

    #region Inner Types

    /// <summary>
    /// Holds a marked flag and a text segment that must be set before it is read.
    /// </summary>
    private abstract class TrackerBase
    {
      private TextSegment? segment_;

      public bool Marked { get; set; }
      public void Mark() => Marked = true;
      public void UnMark() => Marked = false;

      [AllowNull]
      public TextSegment Segment
      {
        // Reading an unset segment throws; AllowNull lets the setter take null to unset it.
        get => segment_ ?? throw new InvalidOperationException();
        set => segment_ = value;
      }
    }

    /// <summary>
    /// Reads an AvalonEdit document as a TextReader and fails if the document changes during the
    /// read.
    /// </summary>
    private sealed class DocumentTextReader : TextReader
    {
      private readonly TextDocument document_;
      private readonly ITextSourceVersion version_;

      private readonly int length_;

      private int cursor_;

      public DocumentTextReader(TextDocument document)
      {
        document_ = document;
        // Version and length are taken once, so the reader covers the text as it was at creation.
        version_ = document.Version!;
        length_ = document.TextLength;
      }

      public override int Peek()
      {
        // A non-zero age comparison means the document was edited since the reader was made, so
        // the read throws.
        if (document_.Version!.CompareAge(version_) != 0)
          throw new InvalidOperationException();
        // Returns -1 at the end of the captured length, as TextReader does.
        if (cursor_ == length_)
          return -1;

        return document_.GetCharAt(cursor_);
      }

      public override int Read()
      {
        if (document_.Version!.CompareAge(version_) != 0)
          throw new InvalidOperationException();
        if (cursor_ == length_)
          return -1;

        return document_.GetCharAt(cursor_++);
      }

      public override int Read(char[] buffer, int index, int count)
      {
        // Argument checks follow the TextReader contract before any character is read.
        if (buffer == null)
          throw new ArgumentNullException(nameof(buffer));
        if (index < 0)
          throw new ArgumentOutOfRangeException(nameof(index));
        if (count < 0)
          throw new ArgumentOutOfRangeException(nameof(count));
        if (buffer.Length - index < count)
          throw new ArgumentOutOfRangeException();
        if (document_.Version!.CompareAge(version_) != 0)
          throw new InvalidOperationException();

        // Reads at most what remains: with length 10, cursor 7 and count 5 it copies 3 and returns
        // 3, and 0 at the end.
        var readCount = Math.Min(length_ - cursor_, count);
        var docOffset = cursor_;
        for (var i = 0; i < readCount; ++i)
          buffer[index + i] = document_.GetCharAt(docOffset + i);

        cursor_ += readCount;
        return readCount;
      }

      public override int Read(Span<char> buffer)
      {
        if (document_.Version!.CompareAge(version_) != 0)
          throw new InvalidOperationException();

        var readCount = Math.Min(length_ - cursor_, buffer.Length);
        var docOffset = cursor_;
        for (var i = 0; i < readCount; ++i)
          // ReSharper disable once ArrangeRedundantParentheses
          buffer[i] = document_.GetCharAt(docOffset + i);

        cursor_ += readCount;
        return readCount;
      }

      /// <summary>
      /// Read already fills as many characters as remain, so ReadBlock uses it unchanged.
      /// </summary>
      public override int ReadBlock(char[] buffer, int index, int count) => Read(buffer, index, count);

      public override int ReadBlock(Span<char> buffer) => Read(buffer);
    }

    /// <summary>
    /// Same reads without a version check; only Peek and single-character Read are overridden, so
    /// bulk reads use TextReader's base path, which calls Read for each character.
    /// </summary>
    private sealed class NotSafeDocumentTextReader : TextReader
    {
      private readonly TextDocument document_;

      private readonly int length_;

      private int cursor_;

      public NotSafeDocumentTextReader(TextDocument document)
      {
        document_ = document;
        length_ = document.TextLength;
      }

      public override int Peek()
      {
        if (cursor_ == length_)
          return -1;

        return document_.GetCharAt(cursor_);
      }

      public override int Read()
      {
        if (cursor_ == length_)
          return -1;

        return document_.GetCharAt(cursor_++);
      }
    }

    private enum RenameTarget
    {
      /// <summary>
      /// No rename in progress; IsRenaming tests for this value.
      /// </summary>
      None,
      Device,
      IOPort,
      Property,
      Action,
      Page,
      ButtonStyle,
      VisualState,
      Timer
    }
    #endregion
  }
}
