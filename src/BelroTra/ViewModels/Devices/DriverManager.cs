/*
 * Exposes the shared driver library's development mode and folder to the editor and runs its
 * maintenance commands, reporting each outcome in LastMessage. Library commands run under a locked
 * wait cursor and require development mode, throwing InvalidOperationException otherwise. Toggling
 * the mode restarts the component with the inverted setting instead of switching in place.
 */
using BelroTra.Installer;
using BelroTra.ViewModels.Devices;
using BelroTra.ViewModels.TreeStructure;
using Scripting.DeviceDrivers;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using WpfFramework.Utilities;

namespace BelroTra.ViewModels.Devices
{
	[DisplayName("Driver Manager")]
	internal partial class DriverManager : NodeBase, IEditorNode
	{
		const string MyName = "Drivers";

		/// <summary>
		/// Shell32 entry points: SHOpenFolderAndSelectItems opens an Explorer window with items
		/// selected, and SHParseDisplayName turns a path into the item ID list it takes.
		/// </summary>
		[DllImport("shell32.dll", SetLastError = true)]
		private static extern int SHOpenFolderAndSelectItems(nint pidlFolder, uint cidl, [In, MarshalAs(UnmanagedType.LPArray)] nint[] apidl, uint dwFlags);

		[DllImport("shell32.dll", SetLastError = true)]
		private static extern void SHParseDisplayName([MarshalAs(UnmanagedType.LPWStr)] string name, nint bindingContext, [Out] out nint pidl, uint sfgaoIn, [Out] out uint psfgaoOut);

		private readonly DeviceDriverLibrary driverLibrary_;
		private string lastMessage_;

		public DriverManager(SecondaryEditorContainer parent) : base(parent, MyName)
		{
			driverLibrary_ = DeviceDriverLibrary.Instance;
		}

		public bool DevelopmentMode => driverLibrary_.DevelopmentMode;
		public string? DevelopmentFolder => driverLibrary_.DevelopmentFolder;
		public string LastMessage
		{
			// Shows "None" until a message has been set.
			get => lastMessage_ ?? "None";
			private set
			{
				if (value == lastMessage_)
					return;
				lastMessage_ = value;
				RaisePropertyChanged();
			}
		}

		public void ToggleDevelopmentMode()
		{
			using var waitCursor = WaitCursor.EnableAndLock();
			BelroTraComponent.Restart(true, !DevelopmentMode);
		}

		public void OpenDevelopmentFolder()
		{
			// Throws when the library has no development folder.
			string folder = DevelopmentFolder ?? throw new InvalidOperationException();
			OpenInExplorer(folder, "Successfully opened driver folder", "Failed to opened driver folder");
		}

		public void LaunchVSCode()
		{
			// Shell execute lets the shell resolve "code" as a command; the folder is quoted so a
			// path with spaces stays one argument.
			ProcessStartInfo startInfo = new ProcessStartInfo
			{
				UseShellExecute = true,
				FileName = "code",
				Arguments = $"\"{DevelopmentFolder}\"",
				WindowStyle = ProcessWindowStyle.Hidden,
			};

			LaunchExternalTool(startInfo, "Successfully launched Visual Studio Code", "Failed to launch Visual Studio Code");
		}

		public void CreateLibrary()
		{
			if (!DevelopmentMode)
				throw new InvalidOperationException();

			using var waitCursor = WaitCursor.EnableAndLock();
			LastMessage = driverLibrary_.CreateCoreLibrary();
		}

		public void GitStatus()
		{
			if (!DevelopmentMode)
				throw new InvalidOperationException();

			using var waitCursor = WaitCursor.EnableAndLock();
			LastMessage = driverLibrary_.DriveRepositryStatus();
		}

		public void GitPull()
		{
			if (!DevelopmentMode)
				throw new InvalidOperationException();

			using var waitCursor = WaitCursor.EnableAndLock();
			LastMessage = driverLibrary_.DriverRepositryPull();
		}

		private void LaunchExternalTool(ProcessStartInfo startInfo, string successMsg, string failureMsg)
		{
			using var waitCursor = WaitCursor.EnableAndLock();
			// The missing-folder check sits outside the try, so its exception reaches the caller,
			// while failures from Process.Start become LastMessage.
			if (DevelopmentFolder == null)
				throw new InvalidOperationException();

			try
			{
				var result = Process.Start(startInfo);
				// Process.Start can return null when no new process was started, which is reported
				// as a failure.
				if (result != null)
				{
					LastMessage = successMsg;
				}
				else
				{
					LastMessage = failureMsg;
				}
			}
			catch (Exception ex)
			{
				LastMessage = ex.Message;
			}
		}
	}
}
