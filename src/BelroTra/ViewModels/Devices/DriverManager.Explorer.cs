using System;
using System.Runtime.InteropServices;

namespace BelroTra.ViewModels.Devices
{
	internal partial class DriverManager
	{
		/// <summary>
		/// Opens the folder in a File Explorer window and reports the outcome through LastMessage.
		/// </summary>
		private void OpenInExplorer(string folder, string successMsg, string failureMsg)
		{
			try
			{
				SHParseDisplayName(folder, 0, out nint pidl, 0, out _);
				if (pidl == 0)
				{
					LastMessage = failureMsg;
					return;
				}

				try
				{
					// No items to select: the folder itself is shown.
					LastMessage = SHOpenFolderAndSelectItems(pidl, 0, Array.Empty<nint>(), 0) == 0 ? successMsg : failureMsg;
				}
				finally
				{
					Marshal.FreeCoTaskMem(pidl);
				}
			}
			catch (Exception ex)
			{
				LastMessage = ex.Message;
			}
		}
	}
}
