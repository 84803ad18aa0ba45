using BelroTra.ViewModels.Buttons;
using BelroTra.ViewModels.Controllers;
using BelroTra.ViewModels.Scripting;
using BelroTra.ViewModels.Theming;
using Scripting.DeviceDrivers;
using Scripting.Utilities;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using WpfFramework.Utilities;

namespace BelroTra.ViewModels.MetaCompiler
{
    /// <summary>
    /// Builds the button section of the controller image: one indexed record per button on every
    /// page, each keyed by an id from ControllerTable.
    /// </summary>
    internal class ButtonImageBuilder : ImageBuilder
    {
        public ButtonImageBuilder(ControllerBinary binary, ControllerTable controllerTable)
            : base(binary, controllerTable)
        {
        }

        /// <summary>
        /// Walks pages in container order and buttons in page order, so records are added in that
        /// order. Any button type not matched below throws NotSupportedException, and no image is
        /// produced.
        /// </summary>
        public override bool Build(int capacity, out ReadOnlyMemory<byte> image)
        {
            var pages = Controller.PageContainer.Pages;

            // The total is fixed up front to size the index, so every button must add exactly one
            // record, even if its content is empty.
            var totalButtons = pages.Sum(page => page.Buttons.Count);
            // The buffer holds capacity bytes. It is sized by the caller, not from the records
            // built here.
            IndexedContentBuilder buttonIndexBuilder = new IndexedContentBuilder(new byte[capacity], totalButtons);
            foreach (PageDocument page in pages)
            {
                // Button ids are derived from the page id, so the same button document on another
                // page gets a different id.
                uint pageId = ControllerTable.GetPageId(page);
                foreach (ButtonDocument button in page.Buttons)
                {
                    // The order of these type tests decides which overload runs. A subclass must
                    // be tested before any base type it derives from, or it gets the base record
                    // layout.
                    if (button is BasicButton basicButton)
                    {
                        var (id, content) = BuildButtonRecord(basicButton, pageId);
                        buttonIndexBuilder.AddContent(id, content.Span);
                    }
                    else if (button is MultiLevelButton multiLevelButton)
                    {
                        var (id, content) = BuildButtonRecord(multiLevelButton, pageId);
                        buttonIndexBuilder.AddContent(id, content.Span);
                    }
                    else if (button is ActionButton actionButton)
                    {
                        var (id, content) = BuildButtonRecord(actionButton, pageId);
                        buttonIndexBuilder.AddContent(id, content.Span);
                    }
                    else if (button is MultiActionButton multiActionButton)
                    {
                        var (id, content) = BuildButtonRecord(multiActionButton, pageId);
                        buttonIndexBuilder.AddContent(id, content.Span);
                    }
                    else if (button is ToggleButton toggleButton)
                    {
                        var (id, content) = BuildButtonRecord(toggleButton, pageId);
                        buttonIndexBuilder.AddContent(id, content.Span);
                    }
                    else if (button is RadioButton radioButton)
                    {
                        var (id, content) = BuildButtonRecord(radioButton, pageId);
                        buttonIndexBuilder.AddContent(id, content.Span);
                    }
                    else if (button is HalfSpinButton halfSpinButton)
                    {
                        var (id, content) = BuildButtonRecord(halfSpinButton, pageId);
                        buttonIndexBuilder.AddContent(id, content.Span);
                    }
                    else if (button is SwitchPageButton switchPageButton)
                    {
                        var (id, content) = BuildButtonRecord(switchPageButton, pageId);
                        buttonIndexBuilder.AddContent(id, content.Span);
                    }
                    else if (button is BasicRotaryButton basicRotaryButton)
                    {
                        var (id, content) = BuildButtonRecord(basicRotaryButton, pageId);
                        buttonIndexBuilder.AddContent(id, content.Span);
                    }
                    else if (button is ControlRotaryButton controlRotaryButton)
                    {
                        var (id, content) = BuildButtonRecord(controlRotaryButton, pageId);
                        buttonIndexBuilder.AddContent(id, content.Span);
                    }
                    else
                        throw new NotSupportedException();
                }
            }

            // Finalize returns the packed index and content. Build reports success whenever no
            // exception was thrown.
            image = buttonIndexBuilder.Finalize();
            return true;
        }

        /// <summary>
        /// Record for a basic button: 8 bytes holding the visual state and optional background
        /// colour.
        /// </summary>
        private static (uint Id, ReadOnlyMemory<byte> Content) BuildButtonRecord(BasicButton button, uint pageId)
        {
            uint id = ControllerTable.GetButtonId(button, pageId);

            /*
             * +0: visual state id - uint32
             * +4: background set - uint16
             * +5: R [optional] - byte
             * +6: G [optional] - byte
             * +7: B [optional] - byte
             */
            byte[] data = new byte[8];
            Span<byte> content = data.AsSpan();

            var visualState = button.GetVisualState();
            // A button with no visual state is written with visual state id 0.
            uint visualStateId = visualState != null ? ControllerTable.GetVisualStateId(visualState) : 0;
            CopyTo(visualStateId, content[..]);

            // When no background is set, only the flag is written and the remaining colour bytes
            // stay zero from the array allocation.
            if (!button.BackgroundSet)
            {
                // First two bytes (uint16) is a zero meaning there is no background color
                CopyTo((ushort)0, content[4..]);
            }
            else
            {
                // First two bytes (uint16) is a 1 meaning there is a background color
                CopyTo((ushort)1, content[4..]);

                // 3 bytes, RGB, for the background color
                CopyTo(VisualStateImageBuilder.ToRgb888(button.Background), content[5..]);
            }

            return ((uint)id, data);
        }

        /// <summary>
        /// Record for a multi-level button: one 8-byte entry per state of the property prototype,
        /// in prototype order. An entry holds the visual state id and then the event handler id.
        /// For example, 3 states give 24 bytes.
        /// </summary>
        private static (uint Id, ReadOnlyMemory<byte> Content) BuildButtonRecord(MultiLevelButton button, uint pageId)
        {
            uint id = ControllerTable.GetButtonId(button, pageId);
            var style = button.GetStyle();
            // A missing style or prototype still yields a record for this id, but with zero-length
            // content, so the button count stays consistent.
            if (style == null)
                return (id, Array.Empty<byte>());

            var buttonClass = button.GetPropertyPrototype();
            if (buttonClass == null)
                return (id, Array.Empty<byte>());

            var buttonStates = buttonClass.States;
            // Event handlers are matched to states by name. A state with no handler of that name
            // gets handler id 0.
            var eventHandlers = button.EventHandlerSection.EventHandlers;
            byte[] data = new byte[buttonStates.Count * 8];
            Span<byte> content = data.AsSpan();

            for (int buttonStateId = 0; buttonStateId < buttonStates.Count; buttonStateId++)
            {
                // Each slice starts at its entry's offset and runs to the end of the buffer. The
                // writes below are what limit each entry to 8 bytes.
                var elementContent = content[(buttonStateId * 8)..];
                var buttonState = buttonStates[buttonStateId];

                // Assumes that the named id of the IterableButtonState property is the
                // same as the named id of the ButtonStyle property

                // First four bytes (uint32) are the visual state id
                uint visualStateId = ControllerTable.GetVisualStateId(ButtonStyleFactory.GetVisualState(style, buttonState));
                CopyTo(visualStateId, elementContent[..]);

                // Second four bytes (uint32) is the id of the event handler
                // associated with the current button state
                uint eventHandlerId = GetEventHandlerStateId(buttonState, eventHandlers, id);
                CopyTo(eventHandlerId, elementContent[4..]);
            }

            return (id, data);
        }

        /// <summary>
        /// Record for an action button: 12 bytes, made of the common visual and background header
        /// and then the action id.
        /// </summary>
        private static (uint Id, ReadOnlyMemory<byte> Content) BuildButtonRecord(ActionButton button, uint pageId)
        {
            uint id = ControllerTable.GetButtonId(button, pageId);

            /*
             * +00: visual state id - uint32
             * +04: background set - uint16
             * +05: background R [optional] - byte
             * +06: background G [optional] - byte
             * +07: background B [optional] - byte
             * +08: action id - uint32
             */
            byte[] data = new byte[12];
            Span<byte> content = data.AsSpan();

            var visualState = button.GetVisualState();
            uint visualStateId = visualState != null ? ControllerTable.GetVisualStateId(visualState) : 0;
            CopyTo(visualStateId, content[..]);

            if (!button.BackgroundSet)
            {
                // First two bytes (uint16) is a zero meaning there is no background color
                CopyTo((ushort)0, content[4..]);
            }
            else
            {
                // First two bytes (uint16) is a 1 meaning there is a background color
                CopyTo((ushort)1, content[4..]);

                // 3 bytes, RGB, for the background color
                CopyTo(VisualStateImageBuilder.ToRgb888(button.Background), content[5..]);
            }

            var action = button.GetAction();
            if (action != null)
            {
                uint actionId = ControllerTable.GetActionId(action);
                CopyTo(actionId, content[8..]);
            }
            else
            {
                // 0 in the action field means the button has no action.
                CopyTo(0, content[8..]);
            }

            return (id, data);
        }

        /// <summary>
        /// Record for a multi-action button: 8 bytes per prototype state, holding the visual state
        /// id and the id of the action of the button state with the same name.
        /// </summary>
        private static (uint Id, ReadOnlyMemory<byte> Content) BuildButtonRecord(MultiActionButton button, uint pageId)
        {
            uint id = ControllerTable.GetButtonId(button, pageId);

            var style = button.GetStyle();
            if (style == null)
                return (id, Array.Empty<byte>());

            var buttonClass = button.GetPropertyPrototype();
            if (buttonClass == null)
                return (id, Array.Empty<byte>());

            var buttonStates = buttonClass.States;

            // The button's own states are looked up by name for each prototype state. Their order
            // here does not affect the record layout.
            var multiActionButtonStates = button.States;
            byte[] data = new byte[buttonStates.Count * 8];
            Span<byte> content = data.AsSpan();

            for (int buttonStateId = 0; buttonStateId < buttonStates.Count; buttonStateId++)
            {
                var elementContent = content[(buttonStateId * 8)..];
                var buttonState = buttonStates[buttonStateId];

                // Assumes that the named id of the IterableButtonState property is the
                // same as the named id of the ButtonStyle property

                // First four bytes (uint32) are the visual state id
                uint visualStateId = ControllerTable.GetVisualStateId(ButtonStyleFactory.GetVisualState(style, buttonState));
                CopyTo(visualStateId, elementContent[..]);

                // Second four bytes (uint32) is the id of the resulting MultiActionState
                // associated with the current button state
                uint actionStateId = GetMultiActionButtonStateId(buttonState, multiActionButtonStates);
                CopyTo(actionStateId, elementContent[4..]);
            }

            return (id, data);
        }

        /// <summary>
        /// Record for a toggle button: 8 bytes per prototype state. Each entry holds the visual
        /// state id and the id of the state the toggle moves to from that state.
        /// </summary>
        private static (uint Id, ReadOnlyMemory<byte> Content) BuildButtonRecord(ToggleButton button, uint pageId)
        {
            uint id = ControllerTable.GetButtonId(button, pageId);

            var style = button.GetStyle();
            if (style == null)
                return (id, Array.Empty<byte>());

            var buttonClass = button.GetPropertyPrototype();
            if (buttonClass == null)
                return (id, Array.Empty<byte>());

            var buttonStates = buttonClass.States;

            var toggleButtonState = button.States;
            // The first valid and included state is the fallback target. If there is none, the
            // record is empty.
            var firstValidAndIncludedButtonState = toggleButtonState.FirstOrDefault(buttonState => buttonState.IsValid && buttonState.IsIncluded);
            if (firstValidAndIncludedButtonState == null)
                return (id, Array.Empty<byte>());
            // This is computed once and reused for every entry as the wrap-around target.
            uint firstValidAndIncludedButtonStateId = ControllerTable.GetStateId(firstValidAndIncludedButtonState.State);

            byte[] data = new byte[buttonStates.Count * 8];
            Span<byte> content = data.AsSpan();

            for (int buttongStateId = 0; buttongStateId < buttonStates.Count; buttongStateId++)
            {
                var elementContent = content[(buttongStateId * 8)..];
                var buttonState = buttonStates[buttongStateId];

                // Assumes that the named id of the IterableButtonState property is the
                // same as the named id of the ButtonStyle property

                // First four bytes (uint32) are the visual state id
                uint visualStateId = ControllerTable.GetVisualStateId(ButtonStyleFactory.GetVisualState(style, buttonState));
                CopyTo(visualStateId, elementContent[..]);

                // Second four bytes (uint32) is the id of the resulting state
                // associated with the current button state
                uint StateId = GetToggleButtonStateId(buttonState, toggleButtonState, firstValidAndIncludedButtonStateId);
                CopyTo(StateId, elementContent[4..]);
            }

            return (id, data);
        }

        /// <summary>
        /// Record for a radio button: 12 bytes, made of the header and then the id of the state
        /// value it selects, or 0 when no state is set.
        /// </summary>
        private static (uint Id, ReadOnlyMemory<byte> Content) BuildButtonRecord(RadioButton button, uint pageId)
        {
            uint id = ControllerTable.GetButtonId(button, pageId);

            /*
             * +00: visual state id - uint32
             * +04: background set - uint16
             * +05: background R [optional] - byte
             * +06: background G [optional] - byte
             * +07: background B [optional] - byte
             * +08: state id - uint32
             */
            byte[] data = new byte[12];
            Span<byte> content = data.AsSpan();

            var visualState = button.GetVisualState();
            uint visualStateId = visualState != null ? ControllerTable.GetVisualStateId(visualState) : 0;
            CopyTo(visualStateId, content[..]);

            if (!button.BackgroundSet)
            {
                // First two bytes (uint16) is a zero meaning there is no background color
                CopyTo((ushort)0, content[4..]);
            }
            else
            {
                // First two bytes (uint16) is a 1 meaning there is a background color
                CopyTo((ushort)1, content[4..]);

                // 3 bytes, RGB, for the background color
                CopyTo(VisualStateImageBuilder.ToRgb888(button.Background), content[5..]);
            }

            var state = button.State;
            if (state != null)
            {
                uint stateId = ControllerTable.GetStateId(state.GetValue());
                CopyTo(stateId, content[8..]);
            }
            else
            {
                CopyTo(0, content[8..]);
            }

            return (id, data);
        }

        /// <summary>
        /// Record for a half-spin button: 20 bytes, made of the header and then the step, minimum
        /// and maximum of its range.
        /// </summary>
        private static (uint Id, ReadOnlyMemory<byte> Content) BuildButtonRecord(HalfSpinButton button, uint pageId)
        {
            uint id = ControllerTable.GetButtonId(button, pageId);

            /*
             * +00: visual state id - uint32
             * +04: background set - uint16
             * +05: background R [optional] - byte
             * +06: background G [optional] - byte
             * +07: background B [optional] - byte
             * +08: step - double
             * +12: min - double
             * +16: max - double
             */
            byte[] data = new byte[20];
            Span<byte> content = data.AsSpan();

            var visualState = button.GetVisualState();
            uint visualStateId = visualState != null ? ControllerTable.GetVisualStateId(visualState) : 0;
            CopyTo(visualStateId, content[..]);

            if (!button.BackgroundSet)
            {
                // First two bytes (uint16) is a zero meaning there is no background color
                CopyTo((ushort)0, content[4..]);
            }
            else
            {
                // First two bytes (uint16) is a 1 meaning there is a background color
                CopyTo((ushort)1, content[4..]);

                // 3 bytes, RGB, for the background color
                CopyTo(VisualStateImageBuilder.ToRgb888(button.Background), content[5..]);
            }

            // The range values are written at the offsets 8, 12 and 16 of a 20-byte array. Keep
            // these offsets in step with the layout comment above and with the device's reader.
            RangeStep range = button.GetRange();
            CopyTo(range.Step, content[8..]);
            CopyTo(range.Minimum, content[12..]);
            CopyTo(range.Maximum, content[16..]);

            return (id, data);
        }

        /// <summary>
        /// Record for a page-switch button: 12 bytes, made of the header and then the target page
        /// id.
        /// </summary>
        private static (uint Id, ReadOnlyMemory<byte> Content) BuildButtonRecord(SwitchPageButton button, uint pageId)
        {
            uint id = ControllerTable.GetButtonId(button, pageId);

            /*
             * +00: visual state id - uint32
             * +04: background set - uint16
             * +05: background R [optional] - byte
             * +06: background G [optional] - byte
             * +07: background B [optional] - byte
             * +08: next page - uint32
             */
            byte[] data = new byte[12];
            Span<byte> content = data.AsSpan();

            var visualState = button.GetVisualState();
            uint visualStateId = visualState != null ? ControllerTable.GetVisualStateId(visualState) : 0;
            CopyTo(visualStateId, content[..]);

            if (!button.BackgroundSet)
            {
                // First two bytes (uint16) is a zero meaning there is no background color
                CopyTo((ushort)0, content[4..]);
            }
            else
            {
                // First two bytes (uint16) is a 1 meaning there is a background color
                CopyTo((ushort)1, content[4..]);

                // 3 bytes, RGB, for the background color
                CopyTo(VisualStateImageBuilder.ToRgb888(button.Background), content[5..]);
            }

            PageDocument? nextPage = button.NextPagePointer.Page;
            if (nextPage != null)
            {
                uint nextPageId = ControllerTable.GetPageId(nextPage);
                CopyTo(nextPageId, content[8..]);
            }
            else
            {
                // A button whose page pointer does not resolve to a page is written with next page
                // id 0.
                CopyTo(0, content[8..]);
            }

            return (id, data);
        }

        /// <summary>
        /// Record for a basic rotary button: 4 zero bytes, so the record still has non-empty
        /// content.
        /// </summary>
        private static (uint Id, ReadOnlyMemory<byte> Content) BuildButtonRecord(BasicRotaryButton rotary, uint pageId)
        {
            uint id = ControllerTable.GetButtonId(rotary, pageId);

            // No special data associated with Rotary Buttons; but other button definitions
            // like this one might need it.
            byte[] data = new byte[4];
            data.AsSpan().Fill(0);

            return (id, data);
        }

        /// <summary>
        /// Record for a control rotary button: 20 bytes. It has no visual or background header, so
        /// its layout differs from the other single-record buttons.
        /// </summary>
        private static (uint Id, ReadOnlyMemory<byte> Content) BuildButtonRecord(ControlRotaryButton rotary, uint pageId)
        {
            uint id = ControllerTable.GetButtonId(rotary, pageId);

            /*
             * +00: enable mute change - uint16
             * +02: reserved - uint16
             * +04: step - double
             * +08: min - double
             * +12: max - double
             * +16: value to mute at - double
             */
            byte[] data = new byte[20];
            Span<byte> content = data.AsSpan();

            // The enable field holds 8 when mute-on-press is enabled and 0 otherwise. It is not a
            // boolean 1.
            ushort enableValueText = rotary.EnableMuteOnPress ? (ushort)8 : (ushort)0;

            CopyTo(enableValueText, content[..]);
            // The reserved field is always written as 0.
            CopyTo((ushort)0, content[2..]);

            var range = rotary.GetRange();
            CopyTo(range.Step, content[4..]);
            CopyTo(range.Minimum, content[8..]);
            CopyTo(range.Maximum, content[12..]);
            CopyTo(rotary.MuteOnPressValue, content[16..]);

            return (id, data);
        }

        /// <summary>
        /// Returns the id of the first event handler whose name equals the state name, scoped by
        /// the button id, or 0 when none matches. Name comparison is ordinal and case-sensitive.
        /// </summary>
        internal static uint GetEventHandlerStateId(string propertyState, IReadOnlyList<EventHandlerDocument> eventHandlers, uint id)
        {
            for (int eventHandlerId = 0; eventHandlerId < eventHandlers.Count; eventHandlerId++)
            {
                EventHandlerDocument eventHandler = eventHandlers[eventHandlerId];
                if (eventHandler.Name == propertyState)
                    return ControllerTable.GetEventHandlerId(eventHandler, id);
            }
            return 0;
        }

        /// <summary>
        /// Returns the action id of the first state named propertyState. Returns 0 if that state
        /// has no action or no state matches.
        /// </summary>
        internal static uint GetMultiActionButtonStateId(string propertyState, IReadOnlyList<MultiActionState> buttonStates)
        {
            for (int buttonStateId = 0; buttonStateId < buttonStates.Count; buttonStateId++)
            {
                var buttonState = buttonStates[buttonStateId];

                var action = buttonState.Action;
                if (buttonState.Name == propertyState)
                    return action != null ? ControllerTable.GetActionId(action) : 0;
            }
            return 0;
        }

        /// <summary>
        /// Gives the state a toggle moves to: the next valid and included state after the one named
        /// propertyState. For example, with states A, B (invalid) and C, A goes to C and C wraps to
        /// firstStateId. An unknown name also yields firstStateId.
        /// </summary>
        internal static uint GetToggleButtonStateId(string propertyState, IReadOnlyList<ToggleState> buttonStates, uint firstStateId)
        {
            var index = buttonStates.IndexOf(buttonState => buttonState.Name == propertyState);
            if (index == -1)
                return firstStateId;

            for (int i = (index + 1); i < buttonStates.Count; i++)
            {
                var nextButtonState = buttonStates[i];
                if (nextButtonState.IsValid && nextButtonState.IsIncluded)
                {
                    // The target id is looked up from the state's State value, as the fallback in
                    // the toggle record was.
                    uint nextStateId = ControllerTable.GetStateId(nextButtonState.State);
                    return nextStateId;
                }
            }

            // If there is no state after the requested property id, then
            // just reuse the property id for that button at state=0.
            return firstStateId;
        }
    }
}
