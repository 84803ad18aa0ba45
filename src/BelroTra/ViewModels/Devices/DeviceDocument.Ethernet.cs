/*
 * Represents a device reached over Ethernet, keeping its IP address and port in the model's
 * attributes and its port inside a copy of the driver's client definition. The connection link is
 * kept on both sides: setting Connection removes the device from the old container and adds it to
 * the new one. An error is raised while connected without an address. Clone seeds carry the
 * connection and address to another device.
 */
using BelroTra.ViewModels.Controllers.Modules;
using BelroTra.Models;
using Scripting.DeviceClients;
using Scripting.DeviceDrivers;
using Scripting.Utilities;
using System;
using System.Net;
using System.ComponentModel;
using System.Xml.Linq;

namespace BelroTra.ViewModels.Devices
{
	[DisplayName("Ethernet Device")]
	internal class EthernetDeviceDocument : DeviceDocument
	{
		private static readonly XName IPAddressXName = "IPAddress";
		private static readonly XName IPPortXName = "IPPort";

		private EthernetConnectionContainer? connection_;
		private EthernetClientDefinition clientDefinition_;
		private IPAddress? address_;
		private string? addressAsString_;
		private string? errorMessage_;

		public static EthernetDeviceDocument Create(DeviceContainer parent, NodeModel parentModel, string name, DeviceKey model)
		{
			var driver = GetDriver(model, PhysicalPort.Ethernet);

			return new EthernetDeviceDocument(parent, parentModel, name, driver, null);
		}

		public static EthernetDeviceDocument Create(DeviceContainer parent, NodeModel parentModel, XElement element)
		{
			var driver = GetDriver(element, PhysicalPort.Ethernet);

			return new EthernetDeviceDocument(parent, parentModel, MyDefaultName, driver, element);
		}

		private EthernetDeviceDocument(DeviceContainer parent, NodeModel parentModel, string defaultName, DeviceDriver driver, XElement? element) : base(parent, parentModel, defaultName, driver, element)
		{
			clientDefinition_ = (EthernetClientDefinition)driver.ClientDefinition;

			// A missing address attribute leaves both address fields null.
			address_ = Model.DefineIPAddressAttribute(IPAddressXName);
			if (address_ != null)
				addressAsString_ = address_.ToString();

			// Only ports 1 to 65535 pass the check; a port that differs from the driver's default
			// goes into a copy made by with, so the driver's definition is unchanged.
			int protocol = Model.DefineAttributeSetDefault(IPPortXName, clientDefinition_.PortNumber, (int n) => n is >= 1 and <= 65535);
			if (protocol != clientDefinition_.PortNumber)
				clientDefinition_ = clientDefinition_ with { PortNumber = protocol };
		}

		public EthernetConnectionContainer? Connection
		{
			get => connection_;
			set
			{
				var current = connection_;
				if (value == current)
					return;
				// The field and IsConnected are updated before the containers are told; the
				// Contains checks keep a container from adding or removing this device twice.
				connection_ = value;
				IsConnected = value != null;
				if (current != null && current.ContainsConnection(this))
					current.RemoveConnection(this);
				if (value != null && !value.ContainsConnection(this))
					value.CreateConnection(this);
				// Connecting or disconnecting can turn a missing address into an error, so the
				// message is recomputed.
				UpdateErrorMessage();
				RaisePropertyChanged();
			}
		}

		public override DeviceDocumentCloneSeed GetCloneSeed()
		{
			return new MyCloneSeed(this);
		}

		public override void Clone(DeviceDocumentCloneSeed cloneSeed)
		{
			var mycloneSeed = (MyCloneSeed)(cloneSeed);
			// The address goes through SetAddress so its text is refreshed too.
			Connection = mycloneSeed.Connection;
			SetAddress(mycloneSeed.Address);
		}

		public IPProtocol Protocol => clientDefinition_.Protocol;

		public IPAddress? Address
		{
			get => address_;
			// Used by AddressAsString, which has already stored the text, so it leaves
			// addressAsString_ alone.
			private set
			{
				// Null to null and equal addresses are no-ops, so the attribute is not rewritten.
				if (value == null && address_ == null)
					return;
				if (value != null && value.Equals(address_))
					return;
				address_ = value;
				Model.SetAttribute(IPAddressXName, value);
				UpdateErrorMessage();
				RaisePropertyChanged();
			}
		}

		public string? AddressAsString
		{
			get => addressAsString_;
			set
			{
				if (StringComparer.Ordinal.Equals(value, addressAsString_))
					return;
				// The typed text is kept and announced before parsing, so it stays visible even
				// when invalid.
				addressAsString_ = value;
				RaisePropertyChanged();
				if (value != null && value.Length != 0)
				{
					// On a parse failure address is null, so the stored address is cleared before
					// the exception is thrown; null or empty text clears it without an exception.
					bool result = IPAddress.TryParse(value, out var address);
					Address = address;
					if (!result)
						throw new ArgumentException("Not a valid IP address", nameof(AddressAsString));
				}
				else
				{
					Address = null;
				}
			}
		}

		public void SetAddress(IPAddress? address)
		{
			if (address == null && address_ == null)
				return;
			if (address != null && address.Equals(address_))
				return;
			address_ = address;
			Model.SetAttribute(IPAddressXName, address);
			UpdateErrorMessage();
			RaisePropertyChanged(nameof(Address));
			
			// Unlike the private setter, this rewrites the text too, using an empty string for no
			// address.
			addressAsString_ = address != null ? address.ToString() : string.Empty;
			RaisePropertyChanged(nameof(AddressAsString));
		}

		public int PortNumber
		{
			get => clientDefinition_.PortNumber;
			set
			{
				// The range check comes before the equality test, so an out-of-range value always
				// throws.
				if (value is < 1 or > 65535)
					throw new ArgumentOutOfRangeException(nameof(PortNumber));
				if (value == clientDefinition_.PortNumber)
					return;
				clientDefinition_ = clientDefinition_ with { PortNumber = value };
				Model.SetAttribute(IPPortXName, clientDefinition_.PortNumber);
				RaisePropertyChanged();
			}
		}

		public string? ErrorMessage
		{
			get => errorMessage_;
			private set
			{
				if (value == errorMessage_)
					return;
				var current = errorMessage_;
				errorMessage_ = value;

				// The error count changes only on transitions between no message and a message.
				if (current == null)
					AddError(StatusLevel.Error);

				if (errorMessage_ == null)
					RemoveError(StatusLevel.Error);

				RaisePropertyChanged();
			}
		}

		protected override void OnLoaded(SolutionDocument solution)
		{
			base.OnLoaded(solution);
			UpdateErrorMessage();
		}

		protected override void OnUnloaded(SolutionDocument solution)
		{
			base.OnUnloaded(solution);
			ErrorMessage = null;
		}

		private void UpdateErrorMessage()
		{
			// The only error case is being connected with no address; a disconnected device never
			// reports one.
			if (Connection != null)
			{
				if (Address == null)
				{
					ErrorMessage = "IP address is not set";
				}
				else
				{
					ErrorMessage = null;
				}
			}
			else
			{
				ErrorMessage = null;
			}
		}

		/// <summary>
		/// Snapshot of the state Clone copies onto another device.
		/// </summary>
		private class MyCloneSeed : DeviceDocumentCloneSeed
		{
			public MyCloneSeed(EthernetDeviceDocument device)
			{
				Connection = device.Connection;
				Address = device.Address;
			}

			public EthernetConnectionContainer? Connection { get; }
			public IPAddress? Address { get; }
		}
	}
}
