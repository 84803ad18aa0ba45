/*
 * Builds a text listing of hex messages for every control node in the loaded solution. Each node
 * gets a device header, then lines for its actions and properties. The listing is rebuilt only
 * when the section is selected while the dashboard is open, or the dashboard opens while it is
 * selected. The section is enabled only while a solution is loaded.
 */
using BelroTra.ViewModels;
using BelroTra.ViewModels.ControlNodes;
using BelroTra.ViewModels.MetaCompiler;
using Scripting.DeviceDrivers;
using System;
using System.Text;

namespace BelroTra.Dashboard.ViewModels
{
	class NebulaMeshSection : SectionBase
	{
		#region Fields

		private string messages_;

		#endregion

		#region Constructors

		/// <summary>
		/// Enabled at construction only if a solution is already loaded; OnSolutionChanged keeps it
		/// in step after that.
		/// </summary>
		public NebulaMeshSection(MainViewModel mvm) : base(mvm, "NebulaMesh 3rd Party Support", mvm.Solution != null, false)
		{
			this.messages_ = string.Empty;
		}
		#endregion

		#region Properties

		public string Messages
		{
			get => this.messages_;
			private set
			{
				if (value == this.messages_)
					return;

				this.messages_ = value;
				this.RaisePropertyChanged("Messages");
			}
		}

		#endregion 

		#region SectionBase

		public override void OnSolutionChanged(SolutionDocument? solution, SolutionDocument? previousSolution)
		{
			IsEnabled = solution != null;
		}

		public override void OnDashboardOpenChanged(bool dashboardOpen)
		{
			// Only generate messages when it is open.
			if (!dashboardOpen || !this.IsSelected)
				return;

			this.GenerateMessages();
		}

		protected override void OnSelected()
		{
			// Selection with the dashboard closed does no work; OnDashboardOpenChanged builds the
			// text when it opens.
			if (!this.MVM.DashboardOpen)
				return;

			this.GenerateMessages();
		}

		#endregion

		#region Functions

		private void GenerateMessages()
		{
			SolutionDocument? solution = this.MVM.Solution;

			// With no solution the listing is emptied, so text from a closed solution is not
			// shown.
			if (solution == null)
			{
				this.Messages = string.Empty;
				return;
			}

			StringBuilder builder = new StringBuilder();

			// Each action gives one command line. A property with a state prototype gives one line
			// per state, carrying the property and state ids. Any other property gives one line
			// with a zero second field. A blank line separates nodes.
			foreach (IControlNode controlNode in solution.GetControlNodes())
			{
				builder.Append("// (DEVICE) ").AppendLine(controlNode.Name);

				foreach (IAction action in controlNode.GetActions())
				{
					builder.Append("// (ACTION) ").AppendLine(action.Name);
					const int command = 0xB0;
					uint actionId = ControllerTable.GetActionId(action);
					this.AppendMessage(builder, command, actionId, 0);
				}

				foreach (IProperty property in controlNode.GetProperties())
				{
					builder.Append("// (PROPERTY) ").AppendLine(property.Name);
					const int enumCommand = 0xB1;
					const int numCommand = 0xB2;
					uint propertyId = ControllerTable.GetPropertyId(property);

					if (property.Prototype is StatePrototype stateConfig)
					{
						foreach (string stateName in stateConfig.States)
						{
							builder.Append("// (PROPERTY) ").Append(property.Name).Append(" (STATE) ").AppendLine(stateName);
							uint stateId = ControllerTable.GetStateId(stateName);
							this.AppendMessage(builder, enumCommand, propertyId, stateId);
						}
					}
					else
					{
						this.AppendMessage(builder, numCommand, propertyId, 0);
					}
				}

				builder.AppendLine();
			}

			this.Messages = builder.ToString();
		}

		private void AppendMessage(StringBuilder builder, int command, uint field0, uint field1)
		{
			// Line layout: the command as two lowercase hex digits, then fixed zero groups, then
			// two 8-digit fields. For example, command 0xB0, field0 5 and field1 0 give "b0 00
			// 0000 00000000 05000000 00000000".
			builder.AppendFormat("{0:x2} 00 0000 00000000", command);
			this.AppendField(builder, field0);
			this.AppendField(builder, field1);
			builder.AppendLine();
		}

		private void AppendField(StringBuilder builder, uint field)
		{
			// Bytes come in the machine's byte order; on little-endian hardware 0x12345678 prints
			// as "78563412".
			byte[] temp = BitConverter.GetBytes(field);
			builder.AppendFormat(" {0:x2}{1:x2}{2:x2}{3:x2}", temp[0], temp[1], temp[2], temp[3]);
		}
		#endregion
	}
}
