// Stands in for the MAUI platform layer of Essentials (Windows and Mac builds of Microsoft.Maui.Essentials): on plain
// net10.0 the package's Preferences, SecureStorage, FileSystem, AppInfo, DeviceInfo, Connectivity, Launcher and Share
// throw NotImplementedInReferenceAssemblyException. The package's own internal SetDefault/SetCurrent hooks take these
// plain implementations. MainThread has no hook and stays as the package has it.
using System.Reflection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;

namespace PeldaTia.Stubs.Maui.Essentials;

public static class EssentialsStandIn
{
	// Names the folder that holds preferences, secure storage, cache and app data.
	public const string DataDirectoryVariable = "PELDATIA_DATA_DIR";

	public static string DefaultDataDirectory =>
		Environment.GetEnvironmentVariable(DataDirectoryVariable) is { Length: > 0 } dir
			? dir
			: Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
				Assembly.GetEntryAssembly()?.GetName().Name ?? "app");

	public static void Install(string? dataDirectory = null)
	{
		var dir = Path.GetFullPath(dataDirectory ?? DefaultDataDirectory);
		Directory.CreateDirectory(dir);
		Set(typeof(Preferences), "SetDefault", new FilePreferences(Path.Combine(dir, "preferences.json")));
		Set(typeof(SecureStorage), "SetDefault", new FileSecureStorage(Path.Combine(dir, "secure-storage.json")));
		Set(typeof(FileSystem), "SetCurrent", new DataFolderFileSystem(dir));
		Set(typeof(AppInfo), "SetCurrent", new EntryAssemblyAppInfo());
		Set(typeof(DeviceInfo), "SetCurrent", new MachineDeviceInfo());
		Set(typeof(Connectivity), "SetCurrent", new InterfaceConnectivity());
		Set(typeof(Launcher), "SetDefault", new ConsoleLauncher());
		Set(typeof(Share), "SetDefault", new ConsoleShare());
	}

	static void Set(Type essential, string hook, object implementation)
		=> essential.GetMethod(hook, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)!.Invoke(null, [implementation]);
}
