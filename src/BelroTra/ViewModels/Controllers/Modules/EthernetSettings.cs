/*
 * Keeps a controller's Ethernet settings as a tree node: a DHCP flag and three IP addresses
 * (address, netmask, gateway). The node is built on the controller's own model, so the four values
 * are stored as attributes of the controller element. Each address is also kept as the text the
 * user typed. The text setters parse that text and pass the result to private setters, which write
 * the attribute, raise change notifications and recompute ErrorMessage. ErrorMessage adds one
 * error to the node's error count when it goes from null to a message, and removes it when it goes
 * back to null.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Xml.Linq;
using BelroTra.Models;
using BelroTra.ViewModels.TreeStructure;

namespace BelroTra.ViewModels.Controllers.Modules
{
    [DisplayName("")]
    class EthernetSettings : NodeBase, IDocumentNode
    {
        /// <summary>
        /// The title handed to the base node, which shares the controller's model rather than
        /// having an element of its own.
        /// </summary>
        private const string MyName = "Ethernet Settings";

        /// <summary>
        /// Attribute names under which the settings are stored on the controller model.
        /// </summary>
        private static readonly XName IPDHCPXName = "EthernetDHCP";
        private static readonly XName IPAddressXName = "EthernetIPAddress";
        private static readonly XName NetmaskXName = "EthernetNetmask";
        private static readonly XName GatewayXName = "EthernetGateway";

        private bool dhcpMode_;

        private IPAddress address_;
        private IPAddress netmask_;
        private IPAddress gateway_;

        /// <summary>
        /// Raw user text for each address, kept apart from the parsed value so that input which
        /// does not parse still shows as typed.
        /// </summary>
        private string addressAsString_;
        private string netmaskAsString_;
        private string gatewayAsString_;

        private string errorMessage_;

        /// <summary>
        /// The constructor does not compute ErrorMessage; that first happens in OnLoaded, so a new
        /// node reports no error until it is loaded.
        /// </summary>
        public EthernetSettings(SettingsModules parent, ControllerDocument controller, NodeModel controllerModel)
            : base(controllerModel, parent, MyName)
        {
            Controller = controller;

            // When no value is stored, DHCP defaults to true, which means a fresh controller needs
            // no static addresses.
            dhcpMode_ = (bool)Model.DefineAttributeSetDefault(IPDHCPXName, true)!;

            address_ = Model.DefineIPAddressAttribute(IPAddressXName);
            // An address with no stored attribute stays null, and its text field stays null too.
            if (address_ != null)
                addressAsString_ = address_.ToString();

            netmask_ = Model.DefineIPAddressAttribute(NetmaskXName);
            if (netmask_ != null)
                netmaskAsString_ = netmask_.ToString();

            gateway_ = Model.DefineIPAddressAttribute(GatewayXName);
            if (gateway_ != null)
                gatewayAsString_ = gateway_.ToString();
        }

        public ControllerDocument Controller { get; }

        public override bool UserCanDelete => false;

        public bool DHCPMode
        {
            get => dhcpMode_;
            set
            {
                // The early return avoids writing the model and raising notifications when the
                // value has not changed.
                if (value == dhcpMode_)
                    return;

                dhcpMode_ = value;
                Model.SetAttributeClearOnDefault(IPDHCPXName, value);

                RaisePropertyChanged("DHCPMode");

                // Turning DHCP off can reveal addresses that are missing, and turning it on clears
                // that error, so the message is recomputed.
                UpdateErrorMessage();
            }
        }

        public IPAddress? Address => address_;

        public string? AddressAsString
        {
            get => addressAsString_;
            set
            {
                // The comparison is ordinal, so any change in the text, even in letter case,
                // counts as an edit and is stored.
                if (string.Equals(value, addressAsString_, StringComparison.Ordinal))
                    return;

                addressAsString_ = value;

                RaisePropertyChanged("AddressAsString");

                // Empty, null or unparseable text all clear the parsed address. For example, "abc"
                // fails TryParse and calls SetAddress(null), which then reports "IP address is not
                // set" while DHCP is off.
                if (value is { Length: > 0 } && IPAddress.TryParse(value, out IPAddress? address))
                    SetAddress(address);
                else
                    SetAddress(null);
            }

        }

        private void SetAddress(IPAddress? address)
        {
            // Because && binds tighter than ||, this returns when both values are null or when
            // both are equal non-null addresses. Only a real change goes on to write the model.
            if (address == null && address_ == null || address != null && address.Equals(address_))
                return;

            address_ = address;
            Model.SetAttribute(IPAddressXName, address);

            RaisePropertyChanged("Address");

            UpdateErrorMessage();
        }


        public IPAddress? Netmask => netmask_;

        public string? NetmaskAsString
        {
            get => netmaskAsString_;
            set
            {
                if (string.Equals(value, netmaskAsString_, StringComparison.Ordinal))
                    return;

                netmaskAsString_ = value;

                // This works the same way as AddressAsString: the raw text is always kept, and
                // only text that parses reaches the model.
                RaisePropertyChanged("NetmaskAsString");

                if (value is { Length: > 0 } && IPAddress.TryParse(value, out IPAddress? netmask))
                    SetNetmask(netmask);
                else
                    SetNetmask(null);
            }

        }

        private void SetNetmask(IPAddress? netmask)
        {
            // The null-or-equal guard is the same as in SetAddress.
            if (netmask == null && netmask_ == null || netmask != null && netmask.Equals(netmask_))
                return;

            netmask_ = netmask;
            Model.SetAttribute(NetmaskXName, netmask);

            RaisePropertyChanged("Netmask");

            UpdateErrorMessage();
        }

        public IPAddress? Gateway => gateway_;

        public string? GatewayAsString
        {
            get => gatewayAsString_;
            set
            {
                if (string.Equals(value, gatewayAsString_, StringComparison.Ordinal))
                    return;

                gatewayAsString_ = value;

                RaisePropertyChanged("GatewayAsString");

                if (value is { Length: > 0 } && IPAddress.TryParse(value, out IPAddress? gateway))
                    SetGateway(gateway);
                else
                    SetGateway(null);
            }
        }

        private void SetGateway(IPAddress? gateway)
        {
            // The null-or-equal guard is the same as in SetAddress.
            if (gateway == null && gateway_ == null || gateway != null && gateway.Equals(gateway_))
                return;

            gateway_ = gateway;
            Model.SetAttribute(GatewayXName, gateway);

            RaisePropertyChanged("Gateway");

            UpdateErrorMessage();
        }

        public string? ErrorMessage
        {
            get => errorMessage_;
            private set
            {
                // The error count changes only when the message crosses null. For example, going
                // from "IP address is not set" to "netmask is not set" matches neither branch, so
                // the single error stays counted once.
                if (value == errorMessage_)
                    return;

                string? oldValue = errorMessage_;
                errorMessage_ = value;

                if (oldValue == null)
                    AddError(StatusLevel.Error, 1);
                if (errorMessage_ == null)
                    RemoveError(StatusLevel.Error, 1);

                RaisePropertyChanged("ErrorMessage");
            }
        }

        /// <summary>
        /// The initial error state is computed here because the constructor leaves it unset.
        /// </summary>
        protected override void OnLoaded(SolutionDocument solution)
        {
            base.OnLoaded(solution);
            UpdateErrorMessage();
        }

        protected override void OnUnloaded(SolutionDocument solution)
        {
            base.OnUnloaded(solution);

            // Setting the message to null removes the counted error, so an unloaded node leaves no
            // error behind.
            ErrorMessage = null;
        }

        /// <summary>
        /// The checks run in order (address, netmask, gateway), so only the first missing value is
        /// reported. With DHCP on, the message is always cleared.
        /// </summary>
        private void UpdateErrorMessage()
        {
            if (!DHCPMode && Address == null)
                ErrorMessage = "IP address is not set";
            else if (!DHCPMode && Netmask == null)
                ErrorMessage = "netmask is not set";
            else if (!DHCPMode && Gateway == null)
                ErrorMessage = "gateway is not set";
            else
                ErrorMessage = null;
        }
    }
}
