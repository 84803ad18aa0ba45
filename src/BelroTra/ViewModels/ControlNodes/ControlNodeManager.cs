/*
 * Builds and holds the solution's two containers of control nodes, controllers and devices, and
 * exposes their lists. The controller container is created from the solution and its model, while
 * the device container is parented to the given editor container. Both read their child elements
 * from the solution model.
 */
using BelroTra.ViewModels.Controllers;
using BelroTra.ViewModels.Devices;
using BelroTra.ViewModels.TreeStructure;
using BelroTra.Models;
using System.Collections.Generic;

namespace BelroTra.ViewModels.ControlNodes
{
	internal class ControlNodeManager
	{
		public ControlNodeManager(SolutionDocument solution, NodeModel solutionModel, SecondaryEditorContainer parent, NodeModel parentModel)
		{
			ControllerContainer = new ControllerContainer(solution, solutionModel, solutionModel.GetChildElement(ControllerContainer.GetXName()));
			DeviceContainer = new DeviceContainer(parent, parentModel, solutionModel.GetChildElement(DeviceContainer.GetXNames()));
		}

		public ControllerContainer ControllerContainer { get; }
		public IReadOnlyList<ControllerDocument> Controllers => ControllerContainer.Controllers;

		public DeviceContainer DeviceContainer { get; }
		public IReadOnlyList<DeviceDocument> Devices => DeviceContainer.Devices;

		public IEnumerable<IContainerNode> GetContainers()
		{
			yield return ControllerContainer;
			yield return DeviceContainer;
		}

		/// <summary>
		/// Lazily yields every controller first and then every device, so a caller taking the first
		/// match by name sees controllers before devices.
		/// </summary>
		public IEnumerable<IControlNode> GetControlNodes()
		{
			foreach (var controller in Controllers)
				yield return controller;
			foreach (var device in Devices)
				yield return device;
		}

		public IReadOnlyList<ControllerDocument> GetControllers()
		{
			return Controllers;
		}

		public IReadOnlyList<DeviceDocument> GetDevices()
		{
			return Devices;
		}

		public IEnumerable<TDevice> GetDevices<TDevice>() where TDevice : DeviceDocument
		{
			return DeviceContainer.GetDevices<TDevice>();
		}
	}
}
