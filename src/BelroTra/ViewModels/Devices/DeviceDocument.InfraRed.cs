/*
 * Represents an infrared device attached to one of two infrared slots of a serial connection,
 * chosen by AlternativePort. SetConnection keeps the device and the connection's slot pointing at
 * each other, and clone seeds carry the connection and slot to another device. It also derives a
 * range of carrier frequency factors for a controller family from the driver's carrier frequency.
 */
using BelroTra.ViewModels.Controllers.Modules;
using BelroTra.Models;
using Scripting.Controllers;
using Scripting.DeviceClients;
using Scripting.DeviceDrivers;
using Scripting.Utilities;
using System.Xml.Linq;
using System.ComponentModel;
using System;

namespace BelroTra.ViewModels.Devices
{
	[DisplayName("IR Device")]
	internal class InfraRedDeviceDocument : DeviceDocument
	{
		public static InfraRedDeviceDocument Create(DeviceContainer parent, NodeModel parentModel, string name, DeviceKey model)
		{
			var driver = GetDriver(model, PhysicalPort.InfraRed);

			return new InfraRedDeviceDocument(parent, parentModel, name, driver, null);
		}

		public static InfraRedDeviceDocument Create(DeviceContainer parent, NodeModel parentModel, XElement element)
		{
			var driver = GetDriver(element, PhysicalPort.InfraRed);

			return new InfraRedDeviceDocument(parent, parentModel, MyDefaultName, driver, element);
		}

		private InfraRedDeviceDocument(DeviceContainer parent, NodeModel parentModel, string defaultName, DeviceDriver driver, XElement? element) : base(parent, parentModel, defaultName, driver, element)
		{
		}

		public (int factorLowerBound, int factorUpperBound) CalculateCarrierFrequencyFactors(ControllerFamily family)
		{
			int requested = ((InfraRedClientDefinition)Driver.ClientDefinition).CarrierFrequency;

			int maxFrequency = family switch
			{
				ControllerFamily.KC => 72000000,
				ControllerFamily.KCS => 48000000,
				_ => throw new NotImplementedException(),
			};

			// Divides the family's maximum by 3 and by the requested frequency, rounding halves
			// away from zero, and returns 0 up to that value minus 1. For KC with 40000 requested:
			// 72000000 / 3 = 24000000, / 40000 = 600, giving (0, 599).
			int value = (int)Math.Round((double)maxFrequency / 3d / requested, 0, MidpointRounding.AwayFromZero);
			return (0, value - 1);
		}

		public SerialConnection? Connection { get; private set; }
		public bool AlternativePort { get; private set; }

		public void SetConnection(SerialConnection? connection, bool altPort = false)
		{
			var current = Connection;
			var currentAltPort = AlternativePort;
			// Skips only when both the connection and the slot are unchanged; moving to the other
			// slot of the same connection still proceeds.
			if (connection == current && altPort == currentAltPort)
				return;
			Connection = connection;
			AlternativePort = altPort;
			IsConnected = connection != null;
			// The old slot is cleared only if it still holds this device, and the new slot is set
			// only if it doesn't, so no slot is written twice.
			if (current != null && current.GetInfraRedDevice(currentAltPort) == this)
				current.SetInfraRedDevice(currentAltPort, null);
			if (connection != null && connection.GetInfraRedDevice(altPort) != this)
				connection.SetInfraRedDevice(altPort, this);
			// Each property is announced only when it actually changed.
			if (connection != current)
				RaisePropertyChanged("Connection");
			if (altPort != currentAltPort)
				RaisePropertyChanged("AlternativePort");
		}

		public override DeviceDocumentCloneSeed GetCloneSeed()
		{
			return new MyCloneSeed(this);
		}

		public override void Clone(DeviceDocumentCloneSeed cloneSeed)
		{
			var mycloneSeed = (MyCloneSeed)(cloneSeed);

			SetConnection(mycloneSeed.Connection, mycloneSeed.AlternativePort);
		}

		private class MyCloneSeed : DeviceDocumentCloneSeed
		{
			public MyCloneSeed(InfraRedDeviceDocument device)
			{
				Connection = device.Connection;
				AlternativePort = device.AlternativePort;
			}

			public SerialConnection? Connection { get; }
			public bool AlternativePort { get; }
		}
	}
}
