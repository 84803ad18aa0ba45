/*
 * Shared base for rotary buttons. It offers the two rotary types for type selection and fixes the
 * names and order of three event handlers. Create always builds a BasicRotaryButton. The getters
 * read the event handler section by position and return a handler only when it sits at the
 * expected index under the expected name, so a missing or reordered handler yields null.
 */
using BelroTra.Models;
using BelroTra.ViewModels.Scripting;
using WpfFramework.Mvvm;

namespace BelroTra.ViewModels.Buttons
{
    internal abstract class RotaryButtonBase : ButtonDocument
    {
        private static readonly NameValueClass<ButtonType>[] standardTypesList_
            = new NameValueClass<ButtonType>[]
        {
            new NameValueClass<ButtonType>("Basic Rotary", ButtonType.BasicRotary),
            new NameValueClass<ButtonType>("Control Rotary", ButtonType.ControlRotary),
        };

        private static readonly string[] eventHandlerNames_ = { "Rotate Clockwise", "Rotate Anti-clockwise", "Press" };

        public static RotaryButtonBase Create(ButtonContainer parent, NodeModel parentModel, int pagePosition, string name)
        {
            return new BasicRotaryButton(parent, parentModel, pagePosition, name);
        }

        protected RotaryButtonBase(ButtonContainer parent, NodeModel parentModel, NodeModel model, int pagePosition, ButtonType type, string name)
            : base(parent, parentModel, model, pagePosition, type, name)
        {
        }

        public override NameValueClass<ButtonType>[] TypesList => standardTypesList_;

        /// <summary>
        /// Returns the shared array itself, in handler order: clockwise, anti-clockwise, press.
        /// </summary>
        internal static string[] GetEventHandlerNames() => eventHandlerNames_;

        public EventHandlerDocument GetOnRotateClockwise()
        {
            // Null when the section has too few handlers or the one at this index has a different
            // name; the same pattern is used by the two getters below.
            if(EventHandlerSection.ChildCount < 1)
                return null;

            var eventHandler = EventHandlerSection.EventHandlers[0];
            if(eventHandler.Name != eventHandlerNames_[0])
                return null;

            return eventHandler;
        }

        public EventHandlerDocument GetOnRotateAntiClockwise()
        {
            if(EventHandlerSection.ChildCount < 2)
                return null;

            var eventHandler = EventHandlerSection.EventHandlers[1];
            if(eventHandler.Name != eventHandlerNames_[1])
                return null;

            return eventHandler;
        }

        public EventHandlerDocument GetOnPress()
        {
            if(EventHandlerSection.ChildCount < 3)
                return null;

            var eventHandler = EventHandlerSection.EventHandlers[2];
            if(eventHandler.Name != eventHandlerNames_[2])
                return null;

            return eventHandler;
        }
    }
}
