/*
 * Offers a snippet chip that starts or stops one of a controller's timers, chosen from a parameter
 * listing that controller's timer names. The stop flag fixes both the chip title and the emitted
 * function name. After the constructor fills the list, the add, remove and rename hooks keep names
 * and selection current, filtering to TimerDocument nodes under the controller given at
 * construction.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using WpfFramework.Mvvm.Collections;

namespace BelroTra.ViewModels.Scripting.SnippetPalettes
{
	internal class TimerChip : GenericChip
	{
		private readonly Controllers.ControllerDocument controller_;
		private readonly bool stop_;
		private NotifyingList<string> timers_;

		/// <summary>
		/// With stop false the chip is titled Start Timer, and with stop true it is titled Stop
		/// Timer.
		/// </summary>
		public TimerChip(SnippetGroup group, Controllers.ControllerDocument controller, bool stop = false) : base(group, !stop ? "Start Timer" : "Stop Timer")
		{
			controller_ = controller;
			stop_ = stop;
			SetParameters(controller, stop);
		}

		/// <summary>
		/// The list starts with the timer names in controller order, and that same instance backs
		/// the only parameter, so editing timers_ changes the available choices.
		/// </summary>
		[MemberNotNull(nameof(timers_))]
		private void SetParameters(Controllers.ControllerDocument controller, bool _)
		{
			var timerDocuments = controller.Timers;
			timers_ = new NotifyingList<string>(timerDocuments.Count);
			timers_.AddRange(timerDocuments.Select(static timer => timer.Name));

			var pageParam = new GenericParam(this, "Timer", timers_);
			SetParameters(pageParam);
		}

		protected override void OnNodeAdded(TreeStructure.INode node)
		{
			base.OnNodeAdded(node);

			if (node is not Controllers.Modules.TimerDocument timer) return;
			if (timer.GetAncestor<Controllers.ControllerDocument>() != controller_) return;

			var timerName = node.Name;
			var paramObj = Parameters[0];
			var currentTimer = paramObj.Value;
			timers_.Add(timerName);
			// The prior selection is captured first; if there was none, the added timer becomes
			// selected and the snippet is regenerated, otherwise only the list grows.
			if (currentTimer is not null) return;

			paramObj.Value = timerName;
			RefreshLuaSnippet();
		}
		protected override void OnNodeRemoved(TreeStructure.INode node)
		{
			base.OnNodeRemoved(node);

			if (node is not Controllers.Modules.TimerDocument timer) return;
			if (timer.GetAncestor<Controllers.ControllerDocument>() != controller_) return;

			var timerName = node.Name;
			var index = timers_.IndexOf(timerName);
			if (index == -1) return;

			var paramObj = Parameters[0];
			var currentlySelected = paramObj.GetRawValue();
			timers_.RemoveAt(index);
			// Nothing more happens unless the removed timer was selected or nothing was: with
			// timers A and B and A selected, removing A selects B, and removing the only timer
			// leaves the selection null.
			if (currentlySelected is not null && !timerName.Equals(currentlySelected)) return;

			paramObj.Value = timers_.Count is 0 ? null : timers_[0];
			RefreshLuaSnippet();
		}
		protected override void OnNodeRenamed(TreeStructure.INode node, TreeStructure.BroadcastRenameArgs args)
		{
			base.OnNodeRenamed(node, args);

			if (node is not Controllers.Modules.TimerDocument timer) return;
			if (timer.GetAncestor<Controllers.ControllerDocument>() != controller_) return;

			var oldTimerName = args.PreviousName;
			var index = timers_.IndexOf(oldTimerName);
			if (index == -1) return;

			var newTimerName = args.Name;
			var paramObj = Parameters[0];
			var currentlySelected = paramObj.GetRawValue();
			timers_[index] = args.Name;
			// When the old name was selected, or nothing was, the selection switches to the new
			// name so the snippet names the renamed timer.
			if (currentlySelected is not null && !oldTimerName.Equals(currentlySelected)) return;

			paramObj.Value = newTimerName;
			RefreshLuaSnippet();
		}
		protected override string OnGetLuaSnippet()
		{
			// The flag chosen at construction selects start_timer or stop_timer, producing for
			// timer T a line like start_timer(T) followed by a newline.
			var name = !stop_ ? "start_timer" : "stop_timer";
			var param = Parameters[0].GetValue();

			return $"{name}({param})\n";
		}
	}
}
