namespace WpfFramework.Controls {
	using System;
	using System.Runtime.CompilerServices;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Input;
	using WpfFramework.Controls.Helpers;
	using WpfFramework.Utilities;

	/// <summary>
	/// Popup control that can be easily dismissed by clicking outside the control
	/// </summary>
	internal abstract class PopupControl : Control {
		/// <summary>
		/// State indicator for whether the control was loaded / unloaded or not
		/// </summary>
		private bool loaded_ = false;

		/// <summary>
		/// Control lock used to temporarily prevent or disable the dismissal of a popup by clicking outside of it
		/// </summary>
		private readonly SimpleLock popupLock_ = new SimpleLock();

		/// <summary>
		/// Element to receive keyboard focus when a mouse click leaves the focus on the control itself
		/// </summary>
		private WeakReference<IInputElement>? defaultFocusElement_ = null;

		public static readonly DependencyProperty IsPopupOpenProperty 
			= DependencyProperty.Register(
				"IsPopupOpen", 
				typeof(bool),
				typeof(PopupControl),
				new FrameworkPropertyMetadata(
					false, 
					FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
					new PropertyChangedCallback(OnIsPopupOpenChanged)));

		/// <summary>
		/// Initialize the class
		/// </summary>
		static PopupControl() { 
			EventManager.RegisterClassHandler(
				typeof(PopupControl), 
				Mouse.LostMouseCaptureEvent,
				new MouseEventHandler(OnLostMouseCapture));

			EventManager.RegisterClassHandler(
				typeof(PopupControl),
				Mouse.MouseDownEvent,     new MouseButtonEventHandler(OnMouseButtonDown), true);
		}

		/// <summary>
		/// Initialize the class instance
		/// </summary>
		protected PopupControl() { 
			// Loaded and Unloaded can each run several times, for example when the control is
			// moved in the tree. Template handlers therefore follow these events, not the
			// constructor.
			Loaded   += new RoutedEventHandler(PopupControl_Loaded);
			Unloaded += new RoutedEventHandler(PopupControl_Unloaded);
		}

		/// <summary>
		/// Get whether the control was loaded or not
		/// </summary>
		protected bool IsLoaded { 
			get { return loaded_; }
		}

		/// <summary>
		/// PopupControl.Loaded handler
		/// </summary>
		/// <param name="sender">event source</param>
		/// <param name="e">event arguments</param>
		private static void PopupControl_Loaded(object sender, RoutedEventArgs e) { 
			((PopupControl)sender).PopupControl_Loaded(); 
		}

		/// <summary>
		/// Handler for the Loaded event
		/// </summary>
		private void PopupControl_Loaded() {
			// OnLoaded runs while IsLoaded is still false, before the template handlers are
			// attached.
			OnLoaded();
			loaded_ = true;
			AddTemplateHandlers();
		}

		/// <summary>
		/// Override for the Loaded event handler
		/// </summary>
		protected virtual void OnLoaded() { }

		/// <summary>
		/// PopupControl.Unloaded handler
		/// </summary>
		/// <param name="sender">event source</param>
		/// <param name="e">event arguments</param>
		private static void PopupControl_Unloaded(object sender, RoutedEventArgs e) { 
			((PopupControl)sender).PopupControl_Unloaded(); 
		}

		/// <summary>
		/// Handler for the Unloaded event
		/// </summary>
		private void PopupControl_Unloaded() {
			// Cleared first, so that a template applied during teardown does not attach handlers
			// again. OnUnloaded runs after the handlers are gone.
			loaded_ = false;
			RemoveTemplateHandlers();
			OnUnloaded();
		}

		/// <summary>
		/// Override for the Unloaded event handler
		/// </summary>
		protected virtual void OnUnloaded() { }

		/// <summary>
		/// Apply or reapply style/template information for instance
		/// </summary>
		public override void OnApplyTemplate() {
			base.OnApplyTemplate();

			// Handlers are detached from the old parts before ParseTemplate replaces them, and are
			// attached to the new parts only while loaded. Overrides can therefore assume that
			// AddTemplateHandlers and RemoveTemplateHandlers always alternate.
			if(loaded_) { RemoveTemplateHandlers(); }
			ParseTemplate();
			if(loaded_) { AddTemplateHandlers(); }
		}

		/// <summary>
		/// Parse the control template
		/// </summary>
		protected virtual void ParseTemplate() { }

		/// <summary>
		/// Retrieve element from template
		/// </summary>
		/// <typeparam name="TElement">the type of element to retrieve</typeparam>
		/// <param name="elementName">the name of the element to retrieve</param>
		/// <returns>non-null element on success, null otherwise</returns>
		protected TElement? GetTemplateElement<TElement>(
			string elementName
		) where TElement : DependencyObject { return GetTemplateChild(elementName) as TElement; }

		/// <summary>
		/// Set the element to receive keyboard focus when a mouse click leaves
		/// the focus on the control itself
		/// </summary>
		/// <param name="element">element to set focus to, may be null to clear current state</param>
		protected void SetDefaultFocusElement(IInputElement? element) {
			if(element == null) { 
				defaultFocusElement_ = null;
				return;
			}

			// A weak reference, so that remembering the element does not keep it alive. A
			// collected target is simply skipped on a click.
			defaultFocusElement_ = new WeakReference<IInputElement>(element);
		}
		
		/// <summary>
		/// Called only while loaded: from Loaded, or after ParseTemplate when a template is applied
		/// to a loaded control.
		/// </summary>
		protected virtual void AddTemplateHandlers() { }

		protected virtual void RemoveTemplateHandlers() { }

		/// <summary>
		/// Gets or sets the state of the popup ...
		/// </summary>
		public bool IsPopupOpen { 
			get       { return (bool)GetValue(IsPopupOpenProperty); }
			set {
				SetValue(IsPopupOpenProperty, value);
			}
		}

		/// <summary>
		/// Temporarily lock the popup open
		/// </summary>
		/// <returns>scope that keeps the popup open until disposed</returns>
		protected IOperationScope LockPopupOpen() { return popupLock_.Lock(); }

		/// <summary>
		/// Close the popup
		/// </summary>
		protected void ClosePopup() {
			// While a LockPopupOpen scope is active, every close request from clicks or capture
			// loss is ignored. Setting IsPopupOpen directly still closes the popup.
			if(IsPopupOpen && !popupLock_.IsLocked) { 
				SetCurrentValue(IsPopupOpenProperty, false);
			}
		}

		/// <summary>
		/// Handle <see cref="IsPopupOpen"/> DependencyProperty change
		/// </summary>
		/// <param name="d">event source</param>
		/// <param name="e">event arguments</param>
		private static void OnIsPopupOpenChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
			((PopupControl)d).OnIsPopupOpenChanged((bool)e.NewValue); 
		}

		/// <summary>
		/// Handle <see cref="IsPopupOpen"/> DependencyProperty change for instance
		/// </summary>
		/// <param name="isOpen">new popup state</param>
		private void OnIsPopupOpenChanged(bool isOpen) {
			if(isOpen) { 
				// SubTree capture lets descendants get their input while clicks outside still come
				// to this control.
				Mouse.Capture(this, CaptureMode.SubTree);
				return;
			}

			// Focus is pulled back from inner elements before the popup content closes.
			if(IsKeyboardFocusWithin) { Focus(); }
			if(Mouse.Captured == this) { Mouse.Capture(null); }
		}

		/// <summary>
		/// Handle Mouse.LostMouseCapture event
		/// </summary>
		/// <param name="sender">event source</param>
		/// <param name="e">event arguments</param>
		private static void OnLostMouseCapture(object sender, MouseEventArgs e) {
			PopupControl control = (PopupControl)sender;

			if(!control.IsPopupOpen   ) { return; }
			// Capture came back to this control, so the popup stays as it is.
			if(Mouse.Captured == control) { return; }
			
			// Losing capture counts as leaving when no element holds capture, or when the new capture
			// holder lies outside this control's visual tree.
			if(e.OriginalSource == control) {
				if(
					Mouse.Captured == null ||
					(Mouse.Captured is DependencyObject mouseCapturedTarget1 && 
					!ControlHelper.IsVisualAncestorOf(control, mouseCapturedTarget1))
				) { 
					control.ClosePopup();
				}

				return;
			}

			// A descendant released capture that it held inside the subtree. Capture is retaken so
			// that clicks outside keep reaching this control.
			if(
				e.OriginalSource is DependencyObject mouseCapturedTarget2 && 
				ControlHelper.IsVisualAncestorOf(control, mouseCapturedTarget2)
			) { 
				Mouse.Capture(control, CaptureMode.SubTree); 
			}
		}

		private static void OnMouseButtonDown(object sender, MouseButtonEventArgs e) {
			((PopupControl)sender).OnMouseButtonDown(e); }

		private void OnMouseButtonDown(MouseButtonEventArgs e) {
			if(!IsKeyboardFocusWithin) { Focus(); }

			// If the click left focus on the control itself, it is passed on to the registered
			// default element, if that element is still alive.
			if(
				Keyboard.FocusedElement    == this && 
				defaultFocusElement_       != null &&
				defaultFocusElement_.TryGetTarget(out IInputElement focusElement)
			) { 
				Keyboard.Focus(focusElement); 
			}

			// Always handled, so the click does not reach elements under the popup.
			e.Handled = true;

			// With capture held, a click that originates on the control and not on a descendant
			// lies outside the content.
			if(Mouse.Captured == this && e.OriginalSource == this) { 
				ClosePopup();
			}
		}
	}
}
