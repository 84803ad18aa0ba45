/*
 * Offers a "Switch Page" snippet chip whose single parameter lists the page names of one
 * controller and emits a switch_page call. The constructor fills the list once, then the add,
 * remove and rename hooks keep the list and the selection in step, ignoring pages of other
 * controllers.
 */
using BelroTra.ViewModels.Controllers;
using BelroTra.ViewModels.TreeStructure;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using WpfFramework.Mvvm.Collections;

namespace BelroTra.ViewModels.Scripting.SnippetPalettes
{
	internal class SwitchPageChip : GenericChip
	{
		private readonly ControllerDocument controller_;
		private NotifyingList<string> pages_;

		public SwitchPageChip(SnippetGroup group, ControllerDocument controller) : base(group, "Switch Page")
		{
			controller_ = controller;
			SetParameters(controller);
		}

		/// <summary>
		/// Copies page names in controller order and hands the same list instance to the only
		/// parameter, which is why the hooks below can update the choices by editing pages_.
		/// </summary>
		[MemberNotNull(nameof(pages_))]
		private void SetParameters(ControllerDocument controller)
		{
			var pages = controller.Pages;
			pages_ = new NotifyingList<string>(pages.Count);
			pages_.AddRange(pages.Select(static page => page.Name));

			var pageParam = new GenericParam(this, "Page", pages_);
			SetParameters(pageParam);
		}

		protected override void OnNodeAdded(INode node)
		{
			base.OnNodeAdded(node);

			if (node is not PageDocument page) return;
			if (page.GetAncestor<ControllerDocument>() != controller_) return;

			var pageName = node.Name;
			var paramObj = Parameters[0];
			var currentPage = paramObj.Value;
			pages_.Add(pageName);
			// The selection is read before the add, and only an empty selection adopts the new
			// page, such as the first page added to an empty controller.
			if (currentPage is not null) return;

			paramObj.Value = pageName;
			RefreshLuaSnippet();
		}
		protected override void OnNodeRemoved(INode node)
		{
			base.OnNodeRemoved(node);

			if (node is not PageDocument page) return;
			if (page.GetAncestor<ControllerDocument>() != controller_) return;

			var pageName = node.Name;
			var index = pages_.IndexOf(pageName);
			if (index == -1) return;

			var paramObj = Parameters[0];
			var currentlySelected = paramObj.GetRawValue();
			pages_.RemoveAt(index);
			// Reselects only if the removed page was the selection or none existed: with Main and
			// Settings and Main selected, removing Main selects Settings, and removing the last
			// page sets null.
			if (currentlySelected is not null && !pageName.Equals(currentlySelected)) return;

			paramObj.Value = pages_.Count is 0 ? null : pages_[0];
			RefreshLuaSnippet();
		}
		protected override void OnNodeRenamed(INode node, BroadcastRenameArgs args)
		{
			base.OnNodeRenamed(node, args);

			if (node is not PageDocument page) return;
			if (page.GetAncestor<ControllerDocument>() != controller_) return;

			var oldPageName = args.PreviousName;
			var index = pages_.IndexOf(oldPageName);
			if (index == -1) return;

			var newPageName = args.Name;
			var paramObj = Parameters[0];
			var currentlySelected = paramObj.GetRawValue();
			pages_[index] = args.Name;
			// A selection naming the old page follows the rename, so the snippet keeps targeting
			// the same page.
			if (currentlySelected is not null && !oldPageName.Equals(currentlySelected)) return;

			paramObj.Value = newPageName;
			RefreshLuaSnippet();
		}

		protected override string OnGetLuaSnippet()
		{
			const string name = "switch_page";
			var param = Parameters[0].GetValue();

			// A selected page Main yields a line switch_page(Main), whatever text GetValue gives
			// for the value.
			return $"{name}({param})\n";
		}
	}
}
