namespace WpfFramework.Controls {
	using System;
	using System.ComponentModel;
	using System.Net;
	using System.Runtime.CompilerServices;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Data;
	using System.Windows.Input;
	using WpfFramework.Controls.Helpers;
	using WpfFramework.Utilities;
	using WpfFramework.Utilities.Enums;
	using static WpfFramework.Controls.Helpers.ControlHelper;

	/// <summary>
	/// IPAddressControl class
	/// </summary>
	internal class IPAddressControl : Control {
		/// <summary>
		/// Set in Loaded and cleared in Unloaded. Value-changed handlers on the template text boxes
		/// are attached only while this is true, so OnApplyTemplate checks it before unhooking or
		/// hooking them.
		/// </summary>
		private bool loaded_             = false;

		/// <summary>
		/// DependencyPropertyDescriptor for IPAddressTextBox.IPAddress
		/// </summary>
		private static readonly DependencyPropertyDescriptor ipAddressDPD_ 
			= DependencyPropertyDescriptor.FromProperty(IPAddressTextBox.IPAddressProperty, typeof(IPAddressTextBox));

		/// <summary>
		/// Template: <see cref="RadioButton">RadioButton</see> for Static address
		/// </summary>
		private RadioButton staticButton_ = null;

		/// <summary>
		/// Template: <see cref="RadioButton">RadioButton</see> for DHCP
		/// </summary>
		private RadioButton dhcpButton_ = null;

		/// <summary>
		/// Template: <see cref="RadioButton">RadioButton</see> for LinkLocal
		/// </summary>
		private RadioButton linkLocalButton_ = null;

		/// <summary>
		/// Template: <see cref="IPAddressTextBox">IPAddressTextBox</see> for Addresss
		/// </summary>
		private IPAddressTextBox addressTextBox_ = null;

		/// <summary>
		/// Template: <see cref="IPAddressTextBox">IPAddressTextBox</see> for Subnet
		/// </summary>
		private IPAddressTextBox subnetTextBox_ = null;

		/// <summary>
		/// Template: <see cref="IPAddressTextBox">IPAddressTextBox</see> for Gateway
		/// </summary>
		private IPAddressTextBox gatewayTextBox_ = null;

		/// <summary>
		/// Identifies the <see cref="SubnetGatewayRequired"/> dependency property
		/// </summary>
		public static readonly DependencyProperty SubnetGatewayRequiredProperty = DependencyProperty.Register(
			"SubnetGatewayRequired",
			typeof(bool),
			typeof(IPAddressControl),
			new FrameworkPropertyMetadata(
				true, 
				new PropertyChangedCallback(SubnetGatewayRequiredChanged)));

		/// <summary>
		/// Identifies the <see cref="AllowNullAddress"/> dependency property
		/// </summary>
		public static readonly DependencyProperty AllowNullAddressProperty = DependencyProperty.Register(
			"AllowNullAddress",
			typeof(bool),
			typeof(IPAddressControl),
			new FrameworkPropertyMetadata(
				false, 
				new PropertyChangedCallback(AllowNullAddressChanged),
				new CoerceValueCallback(CoerceAllowNullAddress)));

		/// <summary>
		/// Identifies the <see cref="IsValid"/> dependency property
		/// </summary>
		public static readonly DependencyProperty IsValidProperty = DependencyProperty.Register(
			"IsValid",
			typeof(bool),
			typeof(IPAddressControl),
			new FrameworkPropertyMetadata(
				false,
				null,
				new CoerceValueCallback(CoerceIsValid)));

		/// <summary>
		/// Internal valid state, computed in <see cref="UpdateIsValid"/> and mirrored by <see cref="IsValidProperty"/>
		/// </summary>
		private bool             isValid_ = false;

		/// <summary>
		/// Identifies the <see cref="AssignmentMode"/> dependency property
		/// </summary>
		public static readonly DependencyProperty AssignmentModeProperty = DependencyProperty.Register(
			"AssignmentMode",
			typeof(IPAssignmentMode),
			typeof(IPAddressControl),
			new FrameworkPropertyMetadata(
				IPAssignmentMode.Static, 
				new PropertyChangedCallback(OnAssignmentModeChanged)) { 
					BindsTwoWayByDefault = true,
					DefaultUpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
					
		/// <summary>
		/// Identifies the <see cref="Address"/> dependency property
		/// </summary>
		public static readonly DependencyProperty AddressProperty = DependencyProperty.Register(
			"Address",
			typeof(IPAddress),
			typeof(IPAddressControl),
			new FrameworkPropertyMetadata((PropertyChangedCallback)null) { 
				BindsTwoWayByDefault = true,
				DefaultUpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });

		/// <summary>
		/// Identifies the <see cref="Subnet"/> dependency property
		/// </summary>
		public static readonly DependencyProperty SubnetProperty = DependencyProperty.Register(
			"Subnet",
			typeof(IPAddress),
			typeof(IPAddressControl),
			new FrameworkPropertyMetadata((PropertyChangedCallback)null) { 
				BindsTwoWayByDefault = true,
				DefaultUpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });

		/// <summary>
		/// Identifies the <see cref="Gateway"/> dependency property
		/// </summary>
		public static readonly DependencyProperty GatewayProperty = DependencyProperty.Register(
			"Gateway",
			typeof(IPAddress),
			typeof(IPAddressControl),
			new FrameworkPropertyMetadata((PropertyChangedCallback)null) { 
				BindsTwoWayByDefault = true,
				DefaultUpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });

		/// <summary>
		/// Identifies the <see cref="IsStaticAssignment"/> dependency property
		/// </summary>
		public static readonly DependencyProperty IsStaticAssignmentProperty = DependencyProperty.Register(
			"IsStaticAssignment",
			typeof(bool),
			typeof(IPAddressControl),
			new FrameworkPropertyMetadata(
				true,
				null,
				new CoerceValueCallback(CoerceIsStaticAssignment)));

		/// <summary>
		/// Indicates whether the assignment mode is static … the public
		/// value is coerced to this state … can be used to read, but not to write
		/// </summary>
		private bool             isStaticAssignment_ = true;

		/// <summary>
		/// Identifies the <see cref="IsPopupOpen"/> dependency property
		/// </summary>
		public static readonly DependencyProperty IsPopupOpenProperty = DependencyProperty.Register(
			"IsPopupOpen", 
			typeof(bool),
			typeof(IPAddressControl),
			new FrameworkPropertyMetadata(
				false, 
				FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
				new PropertyChangedCallback(OnIsPopupOpenChanged)));

		/// <summary>
		/// Initialize the class
		/// </summary>
		static IPAddressControl() {
			// Without this override the control would not pick up the implicit style keyed to its
			// own type, and would have no template.
			FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(
				typeof(IPAddressControl), 
				new FrameworkPropertyMetadata(typeof(IPAddressControl)));

			// Class-level handler: while the popup is open, this watches capture moving inside or
			// outside the control's subtree.
			EventManager.RegisterClassHandler(
				typeof(IPAddressControl), 
				Mouse.LostMouseCaptureEvent,
				new MouseEventHandler(OnLostMouseCapture));

			// handledEventsToo is true, so clicks that child elements already handled still reach
			// OnMouseButtonDown.
			EventManager.RegisterClassHandler(
				typeof(IPAddressControl),
				Mouse.MouseDownEvent,     new MouseButtonEventHandler(OnMouseButtonDown), true);
		}

		/// <summary>
		/// Initialize the class instance
		/// </summary>
		public IPAddressControl() { 
			Loaded   += new RoutedEventHandler(IPAddressControl_Loaded);
			Unloaded += new RoutedEventHandler(IPAddressControl_Unloaded);
		}

		/// <summary>
		/// IPAddressControl.Loaded handler
		/// </summary>
		/// <param name="sender">event source</param>
		/// <param name="e">event arguments</param>
		private static void IPAddressControl_Loaded(object sender, RoutedEventArgs e) { 
			((IPAddressControl)sender).IPAddressControl_Loaded(); }

		/// <summary>
		/// Handler for the Loaded event
		/// </summary>
		private void IPAddressControl_Loaded() {
			// Set before attaching the handlers so that a later OnApplyTemplate knows they are
			// attached and must be swapped.
			loaded_ = true;

			// DependencyPropertyDescriptor.AddValueChanged keeps a strong reference to the
			// handler. Each registration here has a matching RemoveValueChanged in Unloaded, so
			// the text boxes do not keep this control alive.
			if(addressTextBox_ != null) { ipAddressDPD_.AddValueChanged(addressTextBox_, new EventHandler(AddressTextBox_IPAddressChanged)); }
			if(subnetTextBox_   != null) { ipAddressDPD_.AddValueChanged(subnetTextBox_,   new EventHandler(AddressTextBox_IPAddressChanged)); }
			if(gatewayTextBox_  != null) { ipAddressDPD_.AddValueChanged(gatewayTextBox_,  new EventHandler(AddressTextBox_IPAddressChanged)); }

			// IsValid starts false, so it must be recomputed once the parts can report values.
			if(addressTextBox_ != null || subnetTextBox_ != null || gatewayTextBox_ != null) { 
				UpdateIsValid(); }
		}

		/// <summary>
		/// IPAddressControl.Unloaded handler
		/// </summary>
		/// <param name="sender">event source</param>
		/// <param name="e">event arguments</param>
		private static void IPAddressControl_Unloaded(object sender, RoutedEventArgs e) { 
			((IPAddressControl)sender).IPAddressControl_Unloaded(); }

		/// <summary>
		/// Handler for the Unloaded event
		/// </summary>
		private void IPAddressControl_Unloaded() {
			loaded_ = false;

			// A new delegate still removes the one added in Loaded, because delegate equality
			// compares the target and the method.
			if(addressTextBox_ != null) { ipAddressDPD_.RemoveValueChanged(addressTextBox_, new EventHandler(AddressTextBox_IPAddressChanged)); }
			if(subnetTextBox_   != null) { ipAddressDPD_.RemoveValueChanged(subnetTextBox_,   new EventHandler(AddressTextBox_IPAddressChanged)); }
			if(gatewayTextBox_  != null) { ipAddressDPD_.RemoveValueChanged(gatewayTextBox_,  new EventHandler(AddressTextBox_IPAddressChanged)); }
		}

		/// <summary>
		/// Apply or re-apply the template to the instance
		/// </summary>
		public override void OnApplyTemplate() {
			base.OnApplyTemplate();

			// The radio buttons are hooked whenever the template is applied, whether loaded or
			// not. So the old parts are always unhooked before being replaced, which avoids
			// duplicate Checked handlers.
			if(staticButton_ != null) { 
				staticButton_.Checked -= StaticButton_Checked;
			}

			if((staticButton_ = GetTemplateChild("PART_StaticButton") as RadioButton) != null) {
				// Syncs the new part with the current mode before hooking Checked, so this
				// assignment does not write AssignmentMode back.
				staticButton_.IsChecked = AssignmentMode == IPAssignmentMode.Static;
				staticButton_.Checked  += StaticButton_Checked;
			}

			if(dhcpButton_   != null) { 
				dhcpButton_.Checked   -= DHCPButton_Checked;
			}

			if((dhcpButton_   = GetTemplateChild("PART_DHCPButton")   as RadioButton) != null) {
				dhcpButton_.IsChecked = AssignmentMode == IPAssignmentMode.DHCP;
				dhcpButton_.Checked   += DHCPButton_Checked;
			}

			if(linkLocalButton_ != null) { 
				linkLocalButton_.Checked -= LinkLocalButton_Checked;
			}

			if((linkLocalButton_ = GetTemplateChild("PART_LinkLocal") as RadioButton) != null) {
				linkLocalButton_.IsChecked = AssignmentMode == IPAssignmentMode.LinkLocal;
				linkLocalButton_.Checked += LinkLocalButton_Checked;
			}

			// Text box handlers exist only while loaded, so only then are the old parts unhooked
			// before the new ones are taken from the template.
			if(addressTextBox_ != null && loaded_) { 
			   ipAddressDPD_.RemoveValueChanged(addressTextBox_, AddressTextBox_IPAddressChanged);
			}

			             addressTextBox_  = GetTemplateChild("PART_Address") as IPAddressTextBox;

			if(addressTextBox_ != null && loaded_) { 
			   ipAddressDPD_.AddValueChanged   (addressTextBox_, AddressTextBox_IPAddressChanged);
			}

			if(subnetTextBox_   != null && loaded_) { 
			   ipAddressDPD_.RemoveValueChanged(subnetTextBox_,   AddressTextBox_IPAddressChanged);
			}

			             subnetTextBox_    = GetTemplateChild("PART_Subnet")  as IPAddressTextBox;

			if(subnetTextBox_   != null && loaded_) { 
				ipAddressDPD_.AddValueChanged   (subnetTextBox_,   AddressTextBox_IPAddressChanged);
			}

			if(gatewayTextBox_  != null && loaded_) { 
				ipAddressDPD_.RemoveValueChanged(gatewayTextBox_,  AddressTextBox_IPAddressChanged);
			}

			             gatewayTextBox_   = GetTemplateChild("PART_Gateway") as IPAddressTextBox;

			if(gatewayTextBox_  != null && loaded_) { 
			   ipAddressDPD_.AddValueChanged   (gatewayTextBox_,  AddressTextBox_IPAddressChanged);
			}

			// A new template may bring text boxes with different values, so validity is
			// recomputed.
			if(loaded_) { UpdateIsValid(); }
		}

		/// <summary>
		/// Handle the Checked event for <see cref="staticButton_">RadioButton</see>
		/// </summary>
		/// <param name="sender">event source</param>
		/// <param name="e">event arguments</param>
		private void StaticButton_Checked(object sender, RoutedEventArgs e) {
			// Only Checked is handled. Unchecking happens through OnAssignmentModeChanged, which
			// sets the other buttons' IsChecked.
			AssignmentMode = IPAssignmentMode.Static;
		}

		/// <summary>
		/// Handle the Checked event for <see cref="dhcpButton_">RadioButton</see>
		/// </summary>
		/// <param name="sender">event source</param>
		/// <param name="e">event arguments</param>
		private void DHCPButton_Checked(object sender, RoutedEventArgs e) {
			AssignmentMode = IPAssignmentMode.DHCP;
		}

		/// <summary>
		/// Handle the Checked event for <see cref="linkLocalButton_">RadioButton</see>
		/// </summary>
		/// <param name="sender">event source</param>
		/// <param name="e">event arguments</param>
		private void LinkLocalButton_Checked(object sender, RoutedEventArgs e) {
			AssignmentMode = IPAssignmentMode.LinkLocal;
		}

		/// <summary>
		/// IPAddressTextBox.IPAddress changed handler
		/// </summary>
		/// <param name="sender">event source</param>
		/// <param name="e">event arguments</param>
		private void AddressTextBox_IPAddressChanged(object sender, EventArgs e) {
			UpdateIsValid(); }

		/// <summary>
		/// SubnetGatewayRequired DependencyProperty changed handler
		/// </summary>
		/// <param name="d">event source</param>
		/// <param name="e">event arguments</param>
		private static void SubnetGatewayRequiredChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
			((IPAddressControl)d).SubnetGatewayRequiredChanged(); }

		/// <summary>
		/// Apply <see cref="SubnetGatewayRequired"/> for instance
		/// </summary>
		private void SubnetGatewayRequiredChanged() {
			// AllowNullAddress is coerced to false while SubnetGatewayRequired is true. It must be
			// re-coerced here so the set value comes back when the requirement is lifted.
			CoerceValue(AllowNullAddressProperty);
			UpdateIsValid();
		}

		/// <summary>
		/// Gets or sets whether Subnet and Gateway properties are required ... or if
		/// null values in the Address property is allowed as well
		/// </summary>
		public bool SubnetGatewayRequired { 
			get       { return (bool)GetValue(SubnetGatewayRequiredProperty); }
			set { SetValue(SubnetGatewayRequiredProperty, value); }
		}

		/// <summary>
		/// Coerce the value of <see cref="AllowNullAddress"/>
		/// </summary>
		/// <param name="d">object instance</param>
		/// <param name="baseValue">proposed value</param>
		private static object CoerceAllowNullAddress(DependencyObject d, object baseValue) {
			// If SubnetGatewayRequired is true, the result is always false, whatever value was
			// set.
			if(!((IPAddressControl)d).SubnetGatewayRequired) { return baseValue; }
			return false;
		}

		/// <summary>
		/// AllowNullAddress DependencyProperty changed handler
		/// </summary>
		/// <param name="d">event source</param>
		/// <param name="e">event arguments</param>
		private static void AllowNullAddressChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
			((IPAddressControl)d).AllowNullAddressChanged(); }

		/// <summary>
		/// Process <see cref="AllowNullAddress"/> change for instance
		/// </summary>
		private void AllowNullAddressChanged() {
			UpdateIsValid();
		}

		/// <summary>
		/// Gets or sets whether null values are allowed for the <see cref="Address"/>,
		/// <see cref="Subnet"/> and <see cref="Gateway"/> properties … disallowed if 
		/// <see cref="SubnetGatewayRequired"/> is true
		/// </summary>
		public bool AllowNullAddress { 
			get       { return (bool)GetValue(AllowNullAddressProperty); }
			set { SetValue(AllowNullAddressProperty, value); }
		}

		/// <summary>
		/// Coerces the value of <see cref="IsValid"/>
		/// </summary>
		/// <param name="d">object instance</param>
		/// <param name="baseValue">value being set</param>
		private static object CoerceIsValid(DependencyObject d, object baseValue) {
			// Any external write is overridden by isValid_, so IsValid is effectively read-only
			// and changes only through UpdateIsValid.
			return ((IPAddressControl)d).isValid_; }

		/// <summary>
		/// Gets whether the <see cref="AssignmentMode"/> is IPAssignmentMode.Static 
		/// and the <see cref="Address"/> property is valid or the 
		/// <see cref="AssignmentMode"/> is IPAssignmentMode.DHCP or IPAssignmentMode.LinkLocal
		/// </summary>
		public bool IsValid { 
			get       { return (bool)GetValue(IsValidProperty); }
			set { SetValue(IsValidProperty, value); }
		}

		/// <summary>
		/// Update the state of <see cref="isValid_"/> and, if changed,
		/// also the value of <see cref="IsValid"/>
		/// </summary>
		private void UpdateIsValid() {
			bool isValid;

			// DHCP and LinkLocal need no addresses, so they are always valid.
			if(AssignmentMode == IPAssignmentMode.DHCP || AssignmentMode == IPAssignmentMode.LinkLocal) { 
				isValid = true;
			} else if(SubnetGatewayRequired) { 
				// Static mode with the requirement set: all three must pass IsValidAddress.
				isValid = Address.IsValidAddress() && Subnet.IsValidAddress() && Gateway.IsValidAddress();
			} else if(AllowNullAddress) { 
				// All three null is valid. Otherwise Address must be valid, and Subnet and Gateway
				// must both be null or both be valid. For example, Address set with only Gateway
				// set is invalid.
				isValid = (Address == null && Subnet == null && Gateway == null) || 
					Address.IsValidAddress() && 
					(
						(Subnet == null && Gateway == null) || 
						(Subnet.IsValidAddress() && Gateway.IsValidAddress())
					);
			} else { 
				// The same as above, except that an empty Address is not accepted as a whole.
				// Subnet and Gateway must still be both null or both valid.
				isValid = Address.IsValidAddress() && 
					(
						(Subnet  == null && Gateway == null) || 
						(Subnet.IsValidAddress() && Gateway.IsValidAddress())
					); 
			}

			// isValid_ is updated before IsValid is set, so that CoerceIsValid returns the new
			// value instead of overriding it with the old one.
			if(isValid != isValid_) { 
				isValid_ = isValid;
				IsValid = isValid;
			}
		}

		/// <summary>
		/// Handle <see cref="AssignmentMode"/> DependencyProperty changed
		/// </summary>
		/// <param name="d">event source</param>
		/// <param name="e">event arguments</param>
		private static void OnAssignmentModeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
			((IPAddressControl)d).OnAssignmentModeChanged((IPAssignmentMode)e.NewValue); 
		}

		/// <summary>
		/// Apply <see cref="AssignmentMode"/> for instance
		/// </summary>
		private void OnAssignmentModeChanged(IPAssignmentMode assignmentMode) {
			if(staticButton_   != null) { 
				staticButton_.IsChecked   = (assignmentMode == IPAssignmentMode.Static);
			}

			if(dhcpButton_   != null) { 
				dhcpButton_.IsChecked   = (assignmentMode == IPAssignmentMode.DHCP);
			}

			if(linkLocalButton_ != null) { 
				linkLocalButton_.IsChecked = (assignmentMode == IPAssignmentMode.LinkLocal);
			}

			// Keeps IsStaticAssignment in step with the mode. This runs before validation, which
			// only reads AssignmentMode.
			PrivateIsStaticAssignment = assignmentMode == IPAssignmentMode.Static;

			UpdateIsValid();
		}

		/// <summary>
		/// Gets or sets the <see cref="IPAssignmentMode"/>
		/// </summary>
		public IPAssignmentMode AssignmentMode { 
			get       { return (IPAssignmentMode)GetValue(AssignmentModeProperty); }
			set { SetValue(AssignmentModeProperty, value); }
		}

		/// <summary>
		/// Gets or sets the IP <see cref="Address"/> … validated only if
		/// <see cref="AssignmentMode"/> is Static
		/// </summary>
		public IPAddress Address { 
			get       { return (IPAddress)GetValue(AddressProperty); }
			set { SetValue(AddressProperty, value); }
		}

		/// <summary>
		/// Gets or sets the subnet mask of the <see cref="Address"/> … used if
		/// <see cref="AssignmentMode"/> is Static only
		/// </summary>
		public IPAddress Subnet { 
			get       { return (IPAddress)GetValue(SubnetProperty); }
			set { SetValue(SubnetProperty, value); }
		}

		/// <summary>
		/// Gets or sets the gateway of the <see cref="Address"/> … used if
		/// <see cref="AssignmentMode"/> is Static only
		/// </summary>
		public IPAddress Gateway { 
			get       { return (IPAddress)GetValue(GatewayProperty); }
			set { SetValue(GatewayProperty, value); }
		}

		/// <summary>
		/// Coerces the <see cref="IsStaticAssignment"/> value
		/// </summary>
		/// <param name="d"><see cref="IPAddressControl"/> object instance</param>
		/// <param name="baseValue">proposed <see cref="IsStaticAssignment"/> value</param>
		private static object CoerceIsStaticAssignment(DependencyObject d, object baseValue) {
			// Like IsValid, external writes are replaced by the private state, so only
			// AssignmentMode drives this value.
			return ((IPAddressControl)d).PrivateIsStaticAssignment; }

		/// <summary>
		/// Mirror object for <see cref="PrivateIsStaticAssignment"/>
		/// based on <see cref="AssignmentMode"/>
		/// </summary>
		public bool IsStaticAssignment { 
			get       { return (bool)GetValue(IsStaticAssignmentProperty); }
			set { SetValue(IsStaticAssignmentProperty, value); }
		}

		/// <summary>
		/// <see cref="isStaticAssignment_"/> property broadcast when changed
		/// </summary>
		private bool PrivateIsStaticAssignment { 
			get       { return isStaticAssignment_; }
			set { 
				if(value != isStaticAssignment_) { 
					// The field is assigned first so that CoerceIsStaticAssignment accepts the new
					// value.
					isStaticAssignment_ = value;
					IsStaticAssignment = value;
				}
			}
		}

		#region support for click outside to close popup
		/// <summary>
		/// Gets or sets the state of the popup ...
		/// </summary>
		public bool IsPopupOpen { 
			get       { return (bool)GetValue(IsPopupOpenProperty); }
			set { SetValue(IsPopupOpenProperty, value); }
		}

		/// <summary>
		/// Handle <see cref="IsPopupOpen"/> DependencyProperty change
		/// </summary>
		/// <param name="d">event source</param>
		/// <param name="e">event arguments</param>
		private static void OnIsPopupOpenChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
			((IPAddressControl)d).OnIsPopupOpenChanged((bool)e.NewValue); 
		}

		/// <summary>
		/// Handle <see cref="IsPopupOpen"/> DependencyProperty change for instance
		/// </summary>
		private void OnIsPopupOpenChanged(bool opened) {
			if(opened) { 
				// SubTree capture routes mouse input from anywhere to this control while still
				// letting its descendants receive it. This is what lets a click outside be
				// detected.
				Mouse.Capture(this, CaptureMode.SubTree);
				return;
			}

			// Moves focus from an inner element back to the control itself before the popup
			// content goes away.
			if(IsKeyboardFocusWithin) { Focus(); }
			if(Mouse.Captured == this) { Mouse.Capture(null); }
		}

		/// <summary>
		/// Handle Mouse.LostMouseCapture event
		/// </summary>
		/// <param name="sender">event source</param>
		/// <param name="e">event arguments</param>
		private static void OnLostMouseCapture(object sender, MouseEventArgs e) {
			IPAddressControl control = (IPAddressControl)sender;

			if(!control.IsPopupOpen   ) { return; }
			// Capture went back to this control, so there is nothing to do.
			if(Mouse.Captured == control) { return; }
			
			// This control lost capture itself. Only capture taken by an element outside its
			// visual subtree counts as leaving, and that closes the popup.
			if(e.OriginalSource == control) {
				if(
					Mouse.Captured is 
					DependencyObject mouseCapturedTarget1 && !ControlHelper.IsVisualAncestorOf(control, mouseCapturedTarget1)
				) { 
					control.ClosePopup();
				}

				return;
			}

			// A descendant released capture it held inside the subtree. Capture is taken back so
			// that clicks outside are still seen.
			if(
				e.OriginalSource is 
				DependencyObject mouseCapturedTarget2 && ControlHelper.IsVisualAncestorOf(control, mouseCapturedTarget2)
			) { 
				Mouse.Capture(control, CaptureMode.SubTree); 
			}
		}

		/// <summary>
		/// MouseButtonDown global handler
		/// </summary>
		/// <param name="sender">source of the event</param>
		/// <param name="e">event args</param>
		private static void OnMouseButtonDown(object sender, MouseButtonEventArgs e) {
			IPAddressControl control = (IPAddressControl)sender;

			// Every click is marked handled after taking focus, so it does not pass on to elements
			// behind the control.
			if(!control.IsKeyboardFocusWithin) { control.Focus(); }
			e.Handled = true;

			// While capture is held, a click whose original source is the control itself, and not
			// one of its descendants, lies outside the content, so it dismisses the popup.
			if(Mouse.Captured == control && e.OriginalSource == control) { 
				control.ClosePopup();
			}
		}

		/// <summary>
		/// Close the popup
		/// </summary>
		private void ClosePopup() {
			// SetCurrentValue changes the value without replacing a binding on IsPopupOpen.
			if(IsPopupOpen) { 
				SetCurrentValue(IsPopupOpenProperty, false);
			}
		}
		#endregion
	}
}
