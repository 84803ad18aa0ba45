namespace WpfFramework.Controls {
	using System.Net;
	using System.Windows;
	using System.Windows.Controls;
	using WpfFramework.Utilities;

	/// <summary>
	/// IP Address text box class
	/// </summary>
	internal class IPAddressTextBox : TextBoxEx {
		/// <summary>
		/// Lock management for <see cref="System.Windows.Controls.TextBox.Text">TextBox.Text</see> property
		/// </summary>
		private readonly SimpleLock           textPropertyLock_ = new SimpleLock();

		/// <summary>
		/// Register the <see cref="IPAddressProperty"/> dependency property
		/// </summary>
		public static readonly DependencyProperty IPAddressProperty
			= DependencyProperty.Register(
				"IPAddress", 
				typeof(IPAddress), 
				typeof(IPAddressTextBox),
				new FrameworkPropertyMetadata(
					null, 
					new PropertyChangedCallback(OnIPAddressPropertyChanged)));

		/// <summary>
		/// Initialize the class
		/// </summary>
		static IPAddressTextBox() {
			TextProperty.OverrideMetadata(
				typeof(IPAddressTextBox), 
				new FrameworkPropertyMetadata { 
					PropertyChangedCallback = 
					new PropertyChangedCallback(IPAddressTextBox_OnTextPropertyChanged) });
		}

		/// <summary>
		/// Initialize the class instance
		/// </summary>
		public IPAddressTextBox() { }

		/// <summary>
		/// Handle <see cref="IPAddressTextBox.IPAddressProperty"/> DependencyProperty change
		/// </summary>
		/// <param name="d">event source</param>
		/// <param name="e">event arguments</param>
		private static void OnIPAddressPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
			((IPAddressTextBox)d).OnIPAddressPropertyChanged((IPAddress)e.NewValue); }

		/// <summary>
		/// Apply <see cref="IPAddress"/> value to instance
		/// </summary>
		/// <param name="ipAddress">new address value</param>
		private void OnIPAddressPropertyChanged(IPAddress ipAddress) {
			// When the address comes from parsing typed text, the lock stops the text from being
			// rewritten. Otherwise partial input such as "10.0" would be replaced by the text of
			// the invalid-address value.
			if(!textPropertyLock_.IsLocked) { 
				Text = ipAddress == null ? string.Empty : ipAddress.ToString();
			}
		}

		/// <summary>
		/// Gets or sets the <see cref="IPAddress"/> value of the instance
		/// </summary>
		public IPAddress IPAddress { 
			get       { return (IPAddress)GetValue(IPAddressProperty); }
			set { SetValue(IPAddressProperty, value); }
		}

		/// <summary>
		/// Handle <see cref="TextBoxEx.Text"/> <see cref="DependencyObject"/> property change
		/// </summary>
		/// <param name="d"><see cref="DependencyObject"/> instance</param>
		/// <param name="e"><see cref="DependencyPropertyChangedEventArgs"/> instance</param>
		private static void IPAddressTextBox_OnTextPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
			((IPAddressTextBox)d).IPAddressTextBox_OnTextPropertyChanged((string)e.NewValue, (string)e.OldValue); }

		/// <summary>
		/// Verify the current value of <see cref="TextBoxEx.Text"/> and update <see cref="IPAddress"/> if changed
		/// </summary>
		/// <param name="newValue">new value for the text property</param>
		/// <param name="oldValue">old value of the text property</param>
		private void IPAddressTextBox_OnTextPropertyChanged(string newValue, string oldValue) {
			byte[] bytes        = new byte[4];
			int    currentByte  = 0;
			bool   nonEmptyByte = false;
			bool   error        = false;

			foreach(char character in newValue) { 
				switch(character) { 
					case '0': case '1': case '2': case '3': case '4': case '5': case '6': case '7': case '8': case '9': {
						// One digit past a full octet overflows here. For example, 25 then '6'
						// gives 256, which is above 255 and rejected.
						int next = (bytes[currentByte] * 10) + (character - '0');
						nonEmptyByte = true;
						if(next < 0 || next > 255) {
							error = true;
						} else { 
							bytes[currentByte] = (byte)next;
						}
						break;
					}
					case '.': {
						// A dot is accepted only after at least one digit and only up to the third
						// dot. An empty octet ("1..2", ".1") or a fourth dot is an error.
						if(nonEmptyByte) { 
							if(++currentByte < 4) { 
								nonEmptyByte = false;
								// continue skips the error check below, which cannot be true at
								// this point.
								continue;
							}
						}
						error = true;
						break;
					}
					default: {
						error = true;
						break;
					}
				}

				if(error) { break; }
			}

			using(textPropertyLock_.Lock()) {
				// Rejected input is undone by restoring the previous text, and IPAddress is left
				// as it was.
				if(error        ) { Text = oldValue; return; }

				// Empty text clears the address. Four complete octets build it. Any partial entry,
				// such as "1.2" or "1.2.3.", gives InvalidAddress, so the owning control can
				// report it as not valid.
				if(currentByte == 0 && !nonEmptyByte) {
					IPAddress = null;
				} else if(currentByte == 3 && nonEmptyByte) {
					IPAddress = new IPAddress(bytes);
				} else { 
					IPAddress = WpfFramework.Utilities.PocoExtensions.InvalidAddress;
				}
			}
		}
	}
}
