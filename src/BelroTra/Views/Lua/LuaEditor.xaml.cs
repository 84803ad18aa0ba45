using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using BelroTra.ViewModels.Scripting;
using ICSharpCode.AvalonEdit.Document;
using WpfFramework.Controls;

namespace BelroTra.Views.Lua;

/// <summary>
/// Script editor: shows and edits a ScriptDocument's TextDocument, lists its compiler error and
/// analyser errors, and inserts snippets at the caret.
/// </summary>
partial class LuaEditor : UserControlEx
{
    public static readonly DependencyProperty ScriptProperty = DependencyProperty.Register(
        nameof(Script), typeof(ScriptDocument), typeof(LuaEditor),
        new PropertyMetadata(null, OnScriptChanged));

    public LuaEditor()
    {
        InitializeComponent();
    }

    public ScriptDocument? Script
    {
        get { return (ScriptDocument?)GetValue(ScriptProperty); }
        set { SetValue(ScriptProperty, value); }
    }

    private static void OnScriptChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var editor = (LuaEditor)d;
        if (e.OldValue is ScriptDocument oldScript)
        {
            PropertyChangedEventManager.RemoveHandler(oldScript, editor.Script_PropertyChanged, string.Empty);
            WeakEventManager<TextDocument, EventArgs>.RemoveHandler(oldScript.TextDocument, nameof(TextDocument.TextChanged), editor.Document_TextChanged);
        }
        var script = (ScriptDocument?)e.NewValue;
        if (script != null)
        {
            PropertyChangedEventManager.AddHandler(script, editor.Script_PropertyChanged, string.Empty);
            WeakEventManager<TextDocument, EventArgs>.AddHandler(script.TextDocument, nameof(TextDocument.TextChanged), editor.Document_TextChanged);
        }
        editor.Editor.Text = script?.TextDocument.Text ?? string.Empty;
        editor.ShowAnalyserErrors();
    }

    /// <summary>
    /// The user's typing goes into the document as one Replace of the changed span, so the
    /// document's own handlers compile and analyse it.
    /// </summary>
    private void Editor_TextChanged(object sender, TextChangedEventArgs e)
    {
        var script = Script;
        if (script == null)
            return;

        var document = script.TextDocument;
        var oldText = document.Text;
        var newText = Editor.Text;
        if (newText == oldText)
            return;

        var start = 0;
        var maxLength = Math.Min(oldText.Length, newText.Length);
        while (start < maxLength && oldText[start] == newText[start])
            ++start;
        var end = 0;
        while (end < maxLength - start && oldText[oldText.Length - 1 - end] == newText[newText.Length - 1 - end])
            ++end;

        document.Replace(start, oldText.Length - start - end, newText.Substring(start, newText.Length - start - end));
    }

    /// <summary>
    /// Changes the document makes itself, such as a rename, show at once; the editor's own
    /// changes already match and are skipped.
    /// </summary>
    private void Document_TextChanged(object? sender, EventArgs e)
    {
        var text = ((TextDocument)sender!).Text;
        if (Editor.Text == text)
            return;

        var caret = Editor.CaretIndex;
        Editor.Text = text;
        Editor.CaretIndex = Math.Min(caret, text.Length);
    }

    private void Script_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ScriptDocument.AnalyserErrors))
            ShowAnalyserErrors();
    }

    /// <summary>
    /// The document keeps one error list and raises the same instance, so the list is copied to
    /// show its new content.
    /// </summary>
    private void ShowAnalyserErrors()
    {
        ErrorList.ItemsSource = Script?.AnalyserErrors.ToArray();
    }

    /// <summary>
    /// Selecting an error marks its segment, which has followed the edits since the analysis.
    /// </summary>
    private void ErrorList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ErrorList.SelectedItem is not LuaError error)
            return;

        var segment = error.Segment;
        var length = Editor.Text.Length;
        var start = Math.Min(segment.StartOffset, length);
        Editor.Select(start, Math.Min(segment.Length, length - start));
        Editor.Focus();
    }

    /// <summary>
    /// Replaces the selection, or inserts at the caret, with the snippet.
    /// </summary>
    public void InsertSnippet(string snippet)
    {
        var script = Script;
        if (script == null)
            return;

        var start = Editor.SelectionStart;
        script.TextDocument.Replace(start, Editor.SelectionLength, snippet);
        Editor.CaretIndex = start + snippet.Length;
        Editor.Focus();
    }
}
