// Stands in for the platform FileSystem, AppInfo, DeviceInfo and Connectivity of Microsoft.Maui.Essentials
// (Windows and Mac builds): folders under the data folder, the program's own assembly name and version,
// this machine's name and OS, and its network interfaces.
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;

namespace PeldaTia.Stubs.Maui.Essentials;

internal sealed class DataFolderFileSystem(string dataDirectory) : IFileSystem
{
	public string CacheDirectory => Directory.CreateDirectory(Path.Combine(dataDirectory, "cache")).FullName;

	public string AppDataDirectory => Directory.CreateDirectory(Path.Combine(dataDirectory, "appdata")).FullName;

	// The app package is the program's output folder.
	public Task<Stream> OpenAppPackageFileAsync(string filename)
		=> Task.FromResult<Stream>(File.OpenRead(Path.Combine(AppContext.BaseDirectory, filename)));

	public Task<bool> AppPackageFileExistsAsync(string filename)
		=> Task.FromResult(File.Exists(Path.Combine(AppContext.BaseDirectory, filename)));
}

internal sealed class EntryAssemblyAppInfo : IAppInfo
{
	readonly AssemblyName _name = (Assembly.GetEntryAssembly() ?? typeof(EntryAssemblyAppInfo).Assembly).GetName();

	public string PackageName => _name.Name!;

	public string Name => _name.Name!;

	public string VersionString => Version.ToString(3);

	public Version Version => _name.Version ?? new Version(1, 0, 0);

	public string BuildString => Version.Build.ToString();

	/// <summary>
	/// These are fixed values here, whereas the platform builds report the system's theme and
	/// layout direction.
	/// </summary>
	public AppTheme RequestedTheme => AppTheme.Light;

	public AppPackagingModel PackagingModel => AppPackagingModel.Unpackaged;

	public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;

	/// <summary>
	/// This only writes a line, whereas the platform builds open the app's settings page.
	/// </summary>
	public void ShowSettingsUI() => Console.WriteLine("[stand-in] AppInfo.ShowSettingsUI: no settings UI on this machine");
}

internal sealed class MachineDeviceInfo : IDeviceInfo
{
	public string Model => ReadDmi("product_name") ?? RuntimeInformation.OSArchitecture.ToString();

	public string Manufacturer => ReadDmi("sys_vendor") ?? "Unknown";

	public string Name => Environment.MachineName;

	public string VersionString => Environment.OSVersion.Version.ToString();

	public Version Version => Environment.OSVersion.Version;

	/// <summary>
	/// This gives Linux or the PlatformID name (such as Win32NT on Windows or Unix on Mac), not
	/// DevicePlatform.WinUI or MacCatalyst as the platform builds do.
	/// </summary>
	public DevicePlatform Platform => DevicePlatform.Create(OperatingSystem.IsLinux() ? "Linux" : Environment.OSVersion.Platform.ToString());

	public DeviceIdiom Idiom => DeviceIdiom.Desktop;

	public DeviceType DeviceType => DeviceType.Physical;

	static string? ReadDmi(string name)
	{
		var path = Path.Combine("/sys/class/dmi/id", name);
		return File.Exists(path) ? File.ReadAllText(path).Trim() is { Length: > 0 } value ? value : null : null;
	}
}

internal sealed class InterfaceConnectivity : IConnectivity
{
	EventHandler<ConnectivityChangedEventArgs>? _changed;

	public IEnumerable<ConnectionProfile> ConnectionProfiles => Interfaces().Select(i => i.NetworkInterfaceType switch
	{
		NetworkInterfaceType.Ethernet or NetworkInterfaceType.GigabitEthernet or NetworkInterfaceType.FastEthernetT => ConnectionProfile.Ethernet,
		NetworkInterfaceType.Wireless80211 => ConnectionProfile.WiFi,
		_ => ConnectionProfile.Unknown,
	}).Distinct().ToList();

	// Internet where an interface is up with a default gateway; Local where one is up without; None otherwise.
	public NetworkAccess NetworkAccess
	{
		get
		{
			var up = Interfaces().ToList();
			if (up.Any(i => i.GetIPProperties().GatewayAddresses.Count > 0))
			{
				return NetworkAccess.Internet;
			}
			return up.Count > 0 ? NetworkAccess.Local : NetworkAccess.None;
		}
	}

	public event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged
	{
		add
		{
			if (_changed is null)
			{
				NetworkChange.NetworkAddressChanged += OnAddressChanged;
			}
			_changed += value;
		}
		remove
		{
			_changed -= value;
			if (_changed is null)
			{
				NetworkChange.NetworkAddressChanged -= OnAddressChanged;
			}
		}
	}

	void OnAddressChanged(object? sender, EventArgs e)
		=> _changed?.Invoke(this, new ConnectivityChangedEventArgs(NetworkAccess, ConnectionProfiles));

	static IEnumerable<NetworkInterface> Interfaces() => NetworkInterface.GetAllNetworkInterfaces()
		.Where(i => i.OperationalStatus == OperationalStatus.Up && i.NetworkInterfaceType != NetworkInterfaceType.Loopback
			&& i.GetIPProperties().UnicastAddresses.Count > 0);
}
