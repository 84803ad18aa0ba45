using System.IO;

namespace Scripting.DeviceDrivers;

/// <summary>
/// Implements a FileSystemWatcher based device driver source for user drivers.
/// </summary>
sealed class UserDeviceDriverSource : FileDeviceDriverSource
	{
	/// <summary>
	/// Only the given folder is scanned; subfolders are ignored.
	/// </summary>
	public UserDeviceDriverSource(string folderPath)
		: base(folderPath, recursiveSearch: false)
		{
		}
	}
