using System.Collections.Generic;
using BelroTra.Models;
using BelroTra.ViewModels.Theming;
using BelroTra.ViewModels.TreeStructure;

namespace BelroTra.ViewModels.Buttons;

/// <summary>
/// Base for objects that hold the visual state a button draws with.
/// </summary>
internal abstract class VisualStatePointerBase : NodeLeaf
{
	public VisualStatePointerBase(CoreButtonDocument button, NodeModel buttonModel)
		: base(button)
	{
		Button = button;
	}

	public CoreButtonDocument Button { get; }

	/// <summary>
	/// Indicates whether the visual state can be updated.
	/// </summary>
	public abstract bool AllowUpdate { get; }

	/// <summary>
	/// Indicates whether visual state is updated when the button style is changed.
	/// This property cannot be changed if the does not <see cref="AllowUpdate"/> visual state.
	/// </summary>
	public abstract bool AutoUpdate { get; set; }

	/// <summary>
	/// Sets the visual state container used for identifying visual states.
	/// An auto updateable visual state pointer will search <paramref name="value"/> for visual state on name match.
	/// </summary>
	public abstract void SetStyle(ButtonStyle? value);

	/// <summary>
	/// Gets the visual state the button is using.
	/// An auto updated visual state is guaranteed to be non-null.
	/// </summary>
	public abstract VisualState? VisualState { get; [param: System.Diagnostics.CodeAnalysis.AllowNull] set; }

	/// <summary>
	/// Gets the visual state the button is using.
	/// An auto updated visual state may be <c>null</c>.
	/// </summary>
	public abstract VisualState? GetVisualState();

	/// <summary>
	/// Sets the auto updated visual state. Calling this method does not disable <see cref="AutoUpdate"/>.
	/// </summary>
	public abstract void SetAutoUpdateVisualState(VisualState visualState);

	/// <summary>
	/// Visual states offered by the current style; empty when no style is set.
	/// </summary>
	public abstract IReadOnlyList<VisualState> VisualStates { get; }

	public abstract string? ErrorMessage { get; }
}
