// Stands in for the platform Preferences and SecureStorage of Microsoft.Maui.Essentials (Windows ApplicationData
// settings and the credential locker, Mac user defaults and keychain): JSON files in the data folder, the secure
// storage file readable by its owner only.
using System.Text.Json;
using Microsoft.Maui.Storage;

namespace PeldaTia.Stubs.Maui.Essentials;

internal sealed class FilePreferences(string path) : IPreferences
{
	readonly JsonFile<Dictionary<string, Dictionary<string, JsonElement>>> _file = new(path);

	public bool ContainsKey(string key, string? sharedName) => _file.Read(all => Shared(all, sharedName).ContainsKey(key));

	public void Remove(string key, string? sharedName) => _file.Update(all => Shared(all, sharedName).Remove(key));

	public void Clear(string? sharedName) => _file.Update(all => all.Remove(sharedName ?? string.Empty));

	public void Set<T>(string key, T value, string? sharedName)
	{
		if (value is null)
		{
			Remove(key, sharedName);
			return;
		}
		// Any type JsonSerializer can handle is stored here, whereas MAUI Preferences throws
		// NotSupportedException for types it does not support.
		_file.Update(all => Shared(all, sharedName)[key] = JsonSerializer.SerializeToElement(value));
	}

	public T Get<T>(string key, T defaultValue, string? sharedName)
	{
		return _file.Read(all =>
		{
			if (!Shared(all, sharedName).TryGetValue(key, out var value))
			{
				return defaultValue;
			}
			try
			{
				return value.Deserialize<T>() ?? defaultValue;
			}
			catch (JsonException)
			{
				return defaultValue;
			}
		});
	}

	static Dictionary<string, JsonElement> Shared(Dictionary<string, Dictionary<string, JsonElement>> all, string? sharedName)
	{
		var name = sharedName ?? string.Empty;
		if (!all.TryGetValue(name, out var shared))
		{
			all[name] = shared = new();
		}
		return shared;
	}
}

internal sealed class FileSecureStorage(string path) : ISecureStorage
{
	/// <summary>
	/// Values sit in plain JSON, guarded only by an owner-only file mode that is skipped on
	/// Windows, whereas the platform secure storage encrypts them.
	/// </summary>
	readonly JsonFile<Dictionary<string, string>> _file = new(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);

	public Task<string?> GetAsync(string key) => Task.FromResult(_file.Read(all => all.GetValueOrDefault(key)));

	public Task SetAsync(string key, string value)
	{
		_file.Update(all => all[key] = value);
		return Task.CompletedTask;
	}

	public bool Remove(string key)
	{
		var removed = false;
		_file.Update(all => removed = all.Remove(key));
		return removed;
	}

	public void RemoveAll() => _file.Update(all => all.Clear());
}

internal sealed class JsonFile<T>(string path, UnixFileMode? mode = null) where T : new()
{
	readonly object _gate = new();

	public TResult Read<TResult>(Func<T, TResult> read)
	{
		lock (_gate)
		{
			return read(Load());
		}
	}

	public void Update(Action<T> update)
	{
		lock (_gate)
		{
			var value = Load();
			update(value);
			File.WriteAllText(path, JsonSerializer.Serialize(value));
			if (mode is { } unixMode && !OperatingSystem.IsWindows())
			{
				File.SetUnixFileMode(path, unixMode);
			}
		}
	}

	T Load() => File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path)) ?? new T() : new T();
}
