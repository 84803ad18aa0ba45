/*
 * Represents a device on a serial connection, with its serial settings held as a
 * SerialClientDefinition and saved as a string in the model's Mode attribute. Connection keeps the
 * device and the connection's SerialDevice pointing at each other. Clone seeds copy the connection
 * and baud rate to another device.
 */
using BelroTra.ViewModels.Controllers.Modules;
using BelroTra.Models;
using Scripting.DeviceClients;
using Scripting.DeviceDrivers;
using Scripting.Utilities;
using System.Xml.Linq;
using System.ComponentModel;

namespace BelroTra.ViewModels.Devices
{
	[DisplayName("Serial Device")]
	internal class SerialDeviceDocument: DeviceDocument
	{
		private static readonly XName ModeXName = "Mode";

		private SerialConnection? connection_;
		private SerialClientDefinition clientDefinition_;

		public static SerialDeviceDocument Create(DeviceContainer parent, NodeModel parentModel, string name, DeviceKey model)
		{
			var driver = GetDriver(model, PhysicalPort.Serial);

			return new SerialDeviceDocument(parent, parentModel, name, driver, null);
		}

		public static SerialDeviceDocument Create(DeviceContainer parent, NodeModel parentModel, XElement element)
		{
			var driver = GetDriver(element, PhysicalPort.Serial);

			return new SerialDeviceDocument(parent, parentModel, MyDefaultName, driver, element);
		}

		private SerialDeviceDocument(DeviceContainer parent, NodeModel parentModel, string defaultName, DeviceDriver driver, XElement? element) : base(parent, parentModel, defaultName, driver, element)
		{
			// A stored Mode that parses wins; a missing or unparsable one falls back to the
			// driver's client definition.
			string? mode = Model.DefineAttributeSetDefault(ModeXName, (string?)null);
			if (mode != null && SerialClientDefinition.TryCreate(mode, out var clientDefinition))
				clientDefinition_ = clientDefinition;
			else
				clientDefinition_ = (SerialClientDefinition)driver.ClientDefinition;
		}

		public SerialConnection? Connection
		{
			get => connection_;
			set
			{
				var current = connection_;
				if (value == current)
					return;
				connection_ = value;
				IsConnected = value != null;
				// The old connection is released only if it still points at this device, and the
				// new one is claimed only if it doesn't already, so each side is written once.
				if (current != null && current.SerialDevice == this)
					current.SerialDevice = null;
				if (value != null && value.SerialDevice != this)
					value.SerialDevice = this;
				RaisePropertyChanged("Connection");
			}
		}

		public override DeviceDocumentCloneSeed GetCloneSeed()
		{
			return new MyCloneSeed(this);
		}

		public override void Clone(DeviceDocumentCloneSeed cloneSeed)
		{
			var mycloneSeed = (MyCloneSeed)(cloneSeed);
			// Only connection and baud rate are copied; other settings in Mode keep this device's
			// values.
			Connection = mycloneSeed.Connection;
			BaudRate = mycloneSeed.BaudRate;
		}

		public int BaudRate
		{
			get => clientDefinition_.BaudRate;
			set
			{
				if (value == clientDefinition_.BaudRate)
					return;
				// with makes a changed copy, leaving the driver's definition untouched; the whole
				// definition is then saved as Mode, not just the baud rate.
				clientDefinition_ = clientDefinition_ with { BaudRate = value };
				Model.SetAttribute(ModeXName, clientDefinition_.ToString());
				RaisePropertyChanged();
			}
		}

		private class MyCloneSeed : DeviceDocumentCloneSeed
		{
			public MyCloneSeed(SerialDeviceDocument device)
			{
				Connection = device.Connection;
				BaudRate = device.BaudRate;
			}

			public SerialConnection? Connection { get; }
			public int BaudRate { get; }
		}
	}
}
