using System.CodeDom.Compiler;
using System.Collections.Specialized;
using System.Configuration;
using System.Runtime.CompilerServices;

namespace BelroTra.Properties;

[CompilerGenerated]
[GeneratedCode("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "17.2.0.0")]
internal sealed class Settings : ApplicationSettingsBase
{
	private static Settings? defaultInstance = (Settings)Synchronized(new Settings());

	public static Settings Default => defaultInstance!;

	/// <summary>
	/// Base address of the update server that the installer asks for the current components.
	/// </summary>
	[UserScopedSetting]
	[DefaultSettingValue("http://localhost:5080/components/")]
	public string UpdateServer
	{
		get => (string)this[nameof(UpdateServer)];
		set => this[nameof(UpdateServer)] = value;
	}

	[UserScopedSetting]
	public StringCollection? RecentLocations
	{
		get => (StringCollection?)this[nameof(RecentLocations)];
		set => this[nameof(RecentLocations)] = value;
	}

	[UserScopedSetting]
	public StringCollection? RecentSolutions
	{
		get => (StringCollection?)this[nameof(RecentSolutions)];
		set => this[nameof(RecentSolutions)] = value;
	}

	[UserScopedSetting]
	public StringCollection? LicensedDeviceIds
	{
		get => (StringCollection?)this[nameof(LicensedDeviceIds)];
		set => this[nameof(LicensedDeviceIds)] = value;
	}

	[UserScopedSetting]
	[DefaultSettingValue("False")]
	public bool DriverDeveloper
	{
		get => (bool)this[nameof(DriverDeveloper)];
		set => this[nameof(DriverDeveloper)] = value;
	}

	[UserScopedSetting]
	[DefaultSettingValue("False")]
	public bool EnableDFU
	{
		get => (bool)this[nameof(EnableDFU)];
		set => this[nameof(EnableDFU)] = value;
	}

	[UserScopedSetting]
	[DefaultSettingValue("False")]
	public bool WindowMaximized
	{
		get => (bool)this[nameof(WindowMaximized)];
		set => this[nameof(WindowMaximized)] = value;
	}

	[UserScopedSetting]
	[DefaultSettingValue("NaN")]
	public double WindowHeight
	{
		get => (double)this[nameof(WindowHeight)];
		set => this[nameof(WindowHeight)] = value;
	}

	[UserScopedSetting]
	[DefaultSettingValue("NaN")]
	public double WindowWidth
	{
		get => (double)this[nameof(WindowWidth)];
		set => this[nameof(WindowWidth)] = value;
	}

	[UserScopedSetting]
	[DefaultSettingValue("NaN")]
	public double EditorTopHeight
	{
		get => (double)this[nameof(EditorTopHeight)];
		set => this[nameof(EditorTopHeight)] = value;
	}

	[UserScopedSetting]
	[DefaultSettingValue("NaN")]
	public double EditorBottomHeight
	{
		get => (double)this[nameof(EditorBottomHeight)];
		set => this[nameof(EditorBottomHeight)] = value;
	}

	[UserScopedSetting]
	[DefaultSettingValue("NaN")]
	public double EditorTopLeftWidth
	{
		get => (double)this[nameof(EditorTopLeftWidth)];
		set => this[nameof(EditorTopLeftWidth)] = value;
	}

	[UserScopedSetting]
	[DefaultSettingValue("NaN")]
	public double EditorTopRightWidth
	{
		get => (double)this[nameof(EditorTopRightWidth)];
		set => this[nameof(EditorTopRightWidth)] = value;
	}

	[UserScopedSetting]
	[DefaultSettingValue("NaN")]
	public double EditorBottomLeftWidth
	{
		get => (double)this[nameof(EditorBottomLeftWidth)];
		set => this[nameof(EditorBottomLeftWidth)] = value;
	}

	[UserScopedSetting]
	[DefaultSettingValue("NaN")]
	public double EditorBottomRightWidth
	{
		get => (double)this[nameof(EditorBottomRightWidth)];
		set => this[nameof(EditorBottomRightWidth)] = value;
	}
}
