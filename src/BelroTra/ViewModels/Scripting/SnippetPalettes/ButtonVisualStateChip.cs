/*
 * Emits a Lua call that either sets a button's visual state by style name and state name or, in
 * reset mode, resets it using only the button. In set mode it keeps two live name lists: the
 * solution's button styles, and the visual states of the selected style. These lists back
 * parameters 1 and 2. A style change refills the state list. Node add, remove and rename
 * notifications keep both lists and their selected values in step with the solution tree. In reset
 * mode the lists stay null, so those handlers only call the base.
 */
using BelroTra.ViewModels.Controllers;
using BelroTra.ViewModels.Theming;
using BelroTra.ViewModels.TreeStructure;
using WpfFramework.Mvvm.Collections;

namespace BelroTra.ViewModels.Scripting.SnippetPalettes;

class ButtonVisualStateChip : ButtonBaseChip
{
    private readonly bool reset_;

    /// <summary>
    /// Both fields stay null in reset mode, and every node handler checks for this before touching
    /// the parameters.
    /// </summary>
    private NotifyingList<string>? styles_;
    private NotifyingList<string>? visualStates_;

    public ButtonVisualStateChip(SnippetGroup group, ControllerDocument controller, bool reset = false)
        : base(controller.ControllerDesc, group, !reset ? "Set Visual State" : "Reset Visual State")
    {
        reset_ = reset;

        if (!reset)
        {
            SetParameters();
            return;
        }

        SetParameters(buttonParameter_);
    }

    private void SetParameters()
    {
        // styles[0] is read below, so set mode needs at least one button style in the library when
        // the chip is built.
        var styles = Solution.StyleLibrary.ButtonStyles;

        styles_ = new NotifyingList<string>(styles.Count);
        styles_.AddRange(styles.Select(style => style.Name));

        // The callback is attached before the first Value is set. While visualStates_ is still
        // null, StyleValueChanged returns early, so the state list is filled from styles[0] just
        // below instead.
        var param1 = new GenericParam(this, "Button Style", styles_)
        {
            ValueChangedCallback = StyleValueChanged
        };
        param1.Value = styles[0].Name;

        var visualStates = styles[0].VisualStates;

        visualStates_ = new NotifyingList<string>(visualStates.Count);
        visualStates_.AddRange(visualStates.Select(visualState => visualState.Name));

        var param2 = new GenericParam(this, "Visual State", visualStates_);

        // This order fixes the indices the rest of the class relies on: Parameters[1] is the style
        // and Parameters[2] is the visual state.
        SetParameters(buttonParameter_, param1, param2);
    }

    private void StyleValueChanged(GenericParam param, string? value)
    {
        if (visualStates_ == null)
            return;

        // Cleared first, so a null or unknown style leaves the state list empty.
        visualStates_.Clear();

        if (value == null)
            return;

        var style = Solution.StyleLibrary.ButtonStyles.FirstOrDefault(style => value == style.Name);

        if (style == null)
            return;

        var visualStates = style.VisualStates;
        visualStates_.AddRange(visualStates.Select(visualState => visualState.Name));

        // Selects the first state of the new style, or null when the style has none.
        Parameters[2].Value = visualStates_.Count == 0 ? null : visualStates_[0];
    }

    protected override void OnNodeAdded(INode node)
    {
        base.OnNodeAdded(node);

        if (styles_ == null || visualStates_ == null)
            return;

        switch (node)
        {
            // A new style is appended. It becomes selected only when nothing was selected, for
            // example after the list had emptied.
            case ButtonStyle:
            {
                string name = node.Name;
                GenericParam parameter = Parameters[1];

                string? previous = parameter.Value;
                styles_.Add(name);

                if (previous != null)
                    return;

                parameter.Value = name;
                break;
            }
            // Only states under the currently selected style matter. The ancestor search finds the
            // owning ButtonStyle, which is compared by name.
            case VisualState visualState:
            {
                string? styleName = Parameters[1].Value;
                if (styleName == null)
                    return;

                if (!SolutionSupport.TryFindAncestor(visualState, out ButtonStyle? style) || styleName != style.Name)
                    return;

                string name = node.Name;
                GenericParam parameter = Parameters[2];

                string? previous = parameter.Value;
                visualStates_.Add(name);

                if (previous != null)
                    return;

                parameter.Value = name;
                break;
            }
        }
    }

    protected override void OnNodeRemoved(INode node)
    {
        base.OnNodeRemoved(node);

        if (styles_ == null || visualStates_ == null)
            return;

        switch (node)
        {
            case ButtonStyle buttonStyle:
            {
                string name = buttonStyle.Name;
                // Styles whose names are not in the list are ignored.
                int index = styles_.IndexOf(name);

                if (index == -1)
                    return;

                GenericParam parameter = Parameters[1];
                // The selection is read before the entry is removed, so it can be compared with
                // the removed name.
                string? selectedValue = parameter.GetRawValue();

                styles_.RemoveAt(index);

                // The selection is kept unless it was the removed style or was empty. In those
                // cases it falls to the first remaining style, or to null when none remain.
                if (selectedValue != null && !name.Equals(selectedValue, StringComparison.Ordinal))
                    return;

                parameter.Value = styles_.Count == 0 ? null : styles_[0];
                break;
            }
            case VisualState visualState:
            {
                string? styleName = Parameters[1].Value;
                if (styleName == null)
                    return;

                if (!SolutionSupport.TryFindAncestor(visualState, out ButtonStyle? style) || styleName != style.Name)
                    return;

                string name = visualState.Name;
                int index = visualStates_.IndexOf(name);

                if (index == -1)
                    return;

                GenericParam parameter = Parameters[2];
                string? selectedValue = parameter.GetRawValue();

                visualStates_.RemoveAt(index);

                // States follow the same fallback rule as styles: first remaining state, or null.
                if (selectedValue != null && !name.Equals(selectedValue, StringComparison.Ordinal))
                    return;

                parameter.Value = visualStates_.Count == 0 ? null : visualStates_[0];
                break;
            }
        }
    }

    protected override void OnNodeRenamed(INode node, BroadcastRenameArgs args)
    {
        base.OnNodeRenamed(node, args);

        if (styles_ == null || visualStates_ == null)
            return;

        switch (node)
        {
            case ButtonStyle buttonStyle:
            {
                string previousName = args.PreviousName;
                // The entry is found by its old name and replaced in place, so its position in the
                // list does not change.
                int index = styles_.IndexOf(previousName);

                if (index == -1)
                    return;

                string name = args.Name;
                GenericParam parameter = Parameters[1];

                string? selectedValue = parameter.GetRawValue();
                styles_[index] = name;

                // The selection follows the rename only when it held the old name or was empty.
                // For example, a selected "Red" renamed to "Crimson" becomes "Crimson".
                if (selectedValue != null && !previousName.Equals(selectedValue, StringComparison.Ordinal))
                    return;

                parameter.Value = name;
                break;
            }
            case VisualState visualState:
            {
                string? styleName = Parameters[1].Value;
                if (styleName == null)
                    return;

                if (!SolutionSupport.TryFindAncestor(visualState, out ButtonStyle? style) || styleName != style.Name)
                    return;

                string previousName = args.PreviousName;
                int index = visualStates_.IndexOf(previousName);

                if (index == -1)
                    return;

                string name = args.Name;
                GenericParam parameter = Parameters[2];

                string? selectedValue = parameter.GetRawValue();
                visualStates_[index] = name;

                if (selectedValue != null && !previousName.Equals(selectedValue, StringComparison.Ordinal))
                    return;

                parameter.Value = name;
                break;
            }
        }
    }

    protected override string OnGetLuaSnippet()
    {
        // Set mode emits the button, style and state, while reset mode emits the button alone.
        if (!reset_)
        {
            string styleValue = Parameters[1].GetValue();
            string visualStateValue = Parameters[2].GetValue();

            return $"button_set_visual_state({ButtonValue}, {styleValue}, {visualStateValue})\n";
        }

        return $"button_reset_visual_state({ButtonValue})\n";
    }
}
