/*
 * Extension helpers that find, create, fill and clone the button styles and visual states of a
 * solution's style library. Lookups compare names with the string equality operator, so matching
 * is case-sensitive and the first match wins. Every helper except TryGetVisualState and
 * GetDefaultStyleName may create a missing style or state. Style creation from a prototype,
 * CorrectForProperty and style cloning run inside the solution's node broadcast lock scope, which
 * a using statement disposes.
 */
using Scripting.DeviceDrivers;

using System.Diagnostics.CodeAnalysis;

using WpfFramework.Utilities;

namespace BelroTra.ViewModels.Theming {
    internal static class ButtonStyleFactory {
        public const string DefaultStyleName = "Default";
        public const string NewStyleName = "Unnamed";

        public const string DefaultStateName = "Base";
        public const string NewStateName = "Unnamed";

        public const string DefaultLabel = "Button";
        public const string DefaultSubLabel = null;


        /// <summary>
        /// Only reads: an empty library yields the constant Default without creating a style,
        /// whereas GetDefaultStyle below would create one.
        /// </summary>
        public static string GetDefaultStyleName(this SolutionDocument solution) {
            IReadOnlyList<ButtonStyle> styles = solution.StyleLibrary.ButtonStyles;
            return styles.Count == 0 ? DefaultStyleName : styles[0].Name;
        }

        public static ButtonStyle GetDefaultStyle(this SolutionDocument solution) {
            StyleLibrary styleLibrary = solution.StyleLibrary;
            IReadOnlyList<ButtonStyle> styles = styleLibrary.ButtonStyles;
            return styles.Count == 0 ? styleLibrary.ButtonStyleContainer.CreateChild(DefaultStyleName) : styles[0];
        }

        /// <summary>
        /// Creates the style under the exact requested name, with Normal visual-state mode and
        /// outside any broadcast lock.
        /// </summary>
        public static ButtonStyle GetOrCreateStyle(this SolutionDocument solution, string name) {
            ButtonStyleContainer styleContainer = solution.StyleLibrary.ButtonStyleContainer;
            ButtonStyle? style = styleContainer.ButtonStyles.FirstOrDefault(style => name == style.Name);
            if (style is not null) {
                return style;
            }
            style = styleContainer.CreateChild(name);
            return style;
        }

        /// <summary>
        /// An existing style with the property's name is returned as it is, without adding
        /// prototype states. Otherwise a new style with mode None gets a unique name and is filled
        /// by CorrectForProperty while the lock is held.
        /// </summary>
        public static ButtonStyle GetOrCreateStyle(this SolutionDocument solution, string propertyName, StatePrototype prototype) {
            ButtonStyleContainer styleContainer = solution.StyleLibrary.ButtonStyleContainer;
            IReadOnlyList<ButtonStyle> styles = styleContainer.ButtonStyles;
            ButtonStyle style = styles.FirstOrDefault(style => propertyName == style.Name);
            if (style is not null) {
                return style;
            }
            string name = SolutionSupport.GetUniqueName(propertyName, styles);

            using (solution.GetNodeBroadcastLock()) {
                style = styleContainer.CreateChild(name, DefaultVisualStateMode.None);
                CorrectForProperty(style, propertyName, prototype);
                return style;
            }
        }

        public static VisualState GetDefaultVisualState(this SolutionDocument solution) => GetDefaultVisualState(GetDefaultStyle(solution));

        public static VisualState GetDefaultVisualState(this ButtonStyle buttonStyle) {
            return buttonStyle.VisualStates.Count == 0 ? buttonStyle.VisualStateContainer.CreateBlankChild(DefaultStateName) : buttonStyle.VisualStates[0];
        }

        /// <summary>
        /// Never returns null: an unknown name falls back to the style's first state, and a blank
        /// Base state is created when the style has none.
        /// </summary>
        public static VisualState GetVisualState(this ButtonStyle buttonStyle, string name) {
            return buttonStyle.VisualStates.FirstOrDefault(visualState => name == visualState.Name) ?? GetDefaultVisualState(buttonStyle);
        }

        public static bool TryGetVisualState(this ButtonStyle buttonStyle, string name, [NotNullWhen(true)] out VisualState? visualState) {
            IReadOnlyList<VisualState> visualStates = buttonStyle.VisualStates;
            visualState = visualStates.FirstOrDefault(a => name == a.Name);
            return visualState is not null;
        }

        /// <summary>
        /// A new state is based on the style's first state and takes the name in the label slot.
        /// When the style has no states, the new state is made blank with the name as its label.
        /// </summary>
        public static VisualState GetOrCreateVisualState(this ButtonStyle buttonStyle, string name) {
            IReadOnlyList<VisualState> visualStates = buttonStyle.VisualStates;
            VisualState? visualState = visualStates.FirstOrDefault(visualState => name == visualState.Name);
            if (visualState is not null) {
                return visualState;
            }

            VisualStateContainer container = buttonStyle.VisualStateContainer;
            visualState = visualStates.Count == 0 ? container.CreateBlankChild(name, name) : container.CreateChild(name, visualStates[0], name);
            return visualState;
        }

        /// <summary>
        /// Adds a state for each prototype state name the style lacks. If the style already has
        /// states, each new one is based on the first state and reuses its label; for prototype
        /// {On, Off} and states {Base, On}, only Off is created, from Base. If the style has no
        /// states, every prototype state is added with the property name as label. Each is based on
        /// the default state of the library's first style, or made blank when this style is that
        /// first one.
        /// </summary>
        public static void CorrectForProperty(this ButtonStyle buttonStyle, string propertyName, StatePrototype prototype) {
            IReadOnlyList<VisualState> visualStates = buttonStyle.VisualStates;
            IEnumerable<string> missingStates;
            VisualState? basedOn;
            string label;

            if (visualStates.Count != 0) {
                missingStates = prototype.States.Where(prototypeState => !visualStates.Any(visualState => prototypeState == visualState.Name));
                basedOn = visualStates[0];
                label = basedOn.Label;
            }
            else {
                missingStates = prototype.States;
                label = propertyName;

                IReadOnlyList<ButtonStyle> buttonStyles = ((ButtonStyleContainer)buttonStyle.Parent).ButtonStyles;
                // GetDefaultVisualState may itself add a Base state to the first style if that
                // style has none.
                basedOn = buttonStyles[0] == buttonStyle ? null : GetDefaultVisualState(buttonStyles[0]);
            }

            using WpfFramework.Utilities.IOperationScope operation = SolutionSupport.GetSolution(buttonStyle).GetNodeBroadcastLock();
            VisualStateContainer container = buttonStyle.VisualStateContainer;

            if (basedOn is not null) {
                foreach (string missingState in missingStates) {
                    _ = container.CreateChild(missingState, basedOn, label, missingState);
                }
                return;
            }

            foreach (string missingState in missingStates) {
                _ = container.CreateBlankChild(missingState, label, missingState);
            }
        }

        /// <summary>
        /// Creates a new style whose name is made unique from the source name among its siblings.
        /// Each source state is then added to it in order, under the same name and based on the
        /// original state.
        /// </summary>
        public static ButtonStyle Clone(this ButtonStyle buttonStyle) {
            using IOperationScope scope = SolutionSupport.GetSolution(buttonStyle).GetNodeBroadcastLock();

            ButtonStyleContainer container = (ButtonStyleContainer)buttonStyle.Parent;
            IReadOnlyList<ButtonStyle> buttonStyles = container.ButtonStyles;
            string name = SolutionSupport.GetUniqueName(buttonStyle.Name, buttonStyles);
            ButtonStyle clonedButtonStyle = container.CreateChild(name, DefaultVisualStateMode.None);

            VisualStateContainer visualStateContainer = clonedButtonStyle.VisualStateContainer;
            foreach (VisualState visualState in buttonStyle.VisualStates) {
                _ = visualStateContainer.CreateChild(visualState.Name, visualState);
            }
            return clonedButtonStyle;
        }

        /// <summary>
        /// The copy stays in the same container with a unique name derived from the original and
        /// keeps its label. The new name goes in the last argument, the slot CorrectForProperty
        /// fills with the state name.
        /// </summary>
        public static VisualState Clone(this VisualState visualState) {
            VisualStateContainer container = (VisualStateContainer)visualState.Parent;
            IReadOnlyList<VisualState> visualStates = container.VisualStates;
            string name = SolutionSupport.GetUniqueName(visualState.Name, visualStates);
            return container.CreateChild(name, visualState, visualState.Label, name);
        }
    }
}
