/*
 * Keeps one settings object in memory, loaded from a JSON file beside the executable when the
 * manager is built. Every change made through a property setter or a Set/Store method writes the
 * whole object back to that file. Switching mode also writes the mode and this process's path
 * under a per-user registry key, which the read helpers query separately from the JSON file.
 * Loading rewrites listed old update addresses to the current one and saves at once. Save and
 * registry failures are printed to the console and swallowed.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace _cyneTia;

public class ConfigManager
{
	private const string ConfigFileName = "software_manager_config.json";

	public const string RegistryKeyPath = "Software\\VALTALIN";

	private readonly string _configFilePath;

	/// <summary>
	/// Shared by loading, migration and saving so the file is read back with the same settings it
	/// was written with.
	/// </summary>
	private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
	{
		WriteIndented = true,
		PropertyNamingPolicy = JsonNamingPolicy.CamelCase
	};

	/// <summary>
	/// Never null after construction, because LoadConfig returns a default object when the file is
	/// missing, unreadable or deserializes to null.
	/// </summary>
	private SoftwareManagerConfig _config;

	/// <summary>
	/// Checked on each access, so it turns false as soon as any setter or Set method saves the
	/// file.
	/// </summary>
	public bool IsFirstRun => !File.Exists(_configFilePath);

	public string Mode
	{
		get
		{
			return _config.Mode;
		}
		set
		{
			_config.Mode = value;
			// Each setter saves the full object, so setting several properties writes the file
			// once per property.
			SaveConfig();
		}
	}

	public string ProductName
	{
		get
		{
			return _config.ProductName;
		}
		set
		{
			_config.ProductName = value;
			SaveConfig();
		}
	}

	/// <summary>
	/// Compared after ToLower, so case is ignored; a null Mode makes both this and IsOnlineMode
	/// false, as does any other string.
	/// </summary>
	public bool IsOfflineMode => Mode?.ToLower() == "offline";

	public bool IsOnlineMode => Mode?.ToLower() == "online";

	public bool IsGhostOnlyMode
	{
		get
		{
			return _config.GhostOnlyMode;
		}
		set
		{
			_config.GhostOnlyMode = value;
			SaveConfig();
		}
	}

	public string UpdateUrl
	{
		get
		{
			return _config.UpdateUrl;
		}
		set
		{
			_config.UpdateUrl = value;
			SaveConfig();
		}
	}

	public DateTime? LastCheckDate
	{
		get
		{
			return _config.LastCheckDate;
		}
		set
		{
			_config.LastCheckDate = value;
			SaveConfig();
		}
	}

	public string LastAvailableVersion
	{
		get
		{
			return _config.LastAvailableVersion;
		}
		set
		{
			_config.LastAvailableVersion = value;
			SaveConfig();
		}
	}

	public string ReleaseNotes
	{
		get
		{
			return _config.ReleaseNotes;
		}
		set
		{
			_config.ReleaseNotes = value;
			SaveConfig();
		}
	}

	public ConfigManager()
	{
		_configFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigFileName);
		_config = LoadConfig();
	}

	/// <summary>
	/// Unlike the UpdateUrl setter, null, empty or whitespace input is ignored and nothing is
	/// saved.
	/// </summary>
	public void SetUpdateUrl(string url)
	{
		if (!string.IsNullOrWhiteSpace(url))
		{
			_config.UpdateUrl = url;
			SaveConfig();
		}
	}

	public void StoreUpdateCheckResults(string availableVersion, string releaseNotes)
	{
		_config.LastCheckDate = DateTime.Now;
		_config.LastAvailableVersion = availableVersion;
		_config.ReleaseNotes = releaseNotes;
		SaveConfig();
	}

	/// <summary>
	/// Writes the JSON file and then the registry mode; because no path or version is passed, any
	/// InstallPath and CurrentVersion already in the key stay as they were.
	/// </summary>
	public void SetOnlineMode()
	{
		_config.Mode = "online";
		_config.ProductName = "valtaLin";
		SaveConfig();
		WriteRegistrySettings();
	}

	public void SetOfflineMode()
	{
		_config.Mode = "offline";
		_config.ProductName = "valtaLin Ghost";
		SaveConfig();
		WriteRegistrySettings();
	}

	public string GetProductInstallPath(bool isOnline)
	{
		if (!isOnline)
		{
			return _config.OfflineInstallPath;
		}
		return _config.OnlineInstallPath;
	}

	public void SetProductInstallPath(bool isOnline, string path)
	{
		if (isOnline)
		{
			_config.OnlineInstallPath = path;
		}
		else
		{
			_config.OfflineInstallPath = path;
		}
		SaveConfig();
	}

	public string GetProductVersion(bool isOnline)
	{
		if (!isOnline)
		{
			return _config.OfflineVersion;
		}
		return _config.OnlineVersion;
	}

	public void SetProductVersion(bool isOnline, string version)
	{
		if (isOnline)
		{
			_config.OnlineVersion = version;
		}
		else
		{
			_config.OfflineVersion = version;
		}
		SaveConfig();
	}

	/// <summary>
	/// Looks in the configured folder for the exe named by GetProductExeName: online with path
	/// C:\App checks C:\App\valtaLinSoftware.exe. A null or empty path gives false without touching
	/// the disk.
	/// </summary>
	public bool IsProductInstalled(bool isOnline)
	{
		string productInstallPath = GetProductInstallPath(isOnline);
		if (string.IsNullOrEmpty(productInstallPath))
		{
			return false;
		}
		string fileName = (isOnline ? "valtaLinSoftware.exe" : "valtaLinGhost.exe");
		return File.Exists(Path.Combine(productInstallPath, fileName));
	}

	public string GetProductExeName(bool isOnline)
	{
		if (!isOnline)
		{
			return "valtaLinGhost.exe";
		}
		return "valtaLinSoftware.exe";
	}

	public string GetProductDisplayName(bool isOnline)
	{
		if (!isOnline)
		{
			return "valtaLin Ghost";
		}
		return "valtaLin";
	}

	/// <summary>
	/// CreateSubKey opens or creates the key under the current user, and a null Mode is written as
	/// "online". The optional values are set only when non-empty, so passing null never erases
	/// them.
	/// </summary>
	public void WriteRegistrySettings(string installPath = null, string currentVersion = null)
	{
		try
		{
			using RegistryKey registryKey = Registry.CurrentUser.CreateSubKey(RegistryKeyPath);
			if (registryKey == null)
			{
				return;
			}
			registryKey.SetValue("InstallMode", _config.Mode ?? "online");
			// Falls back to the base directory when the process path is unknown, so this value may
			// be a folder rather than a file.
			registryKey.SetValue("SoftwareManagerPath", GetExecutablePath());
			if (!string.IsNullOrEmpty(installPath))
			{
				registryKey.SetValue("InstallPath", installPath);
			}
			if (!string.IsNullOrEmpty(currentVersion))
			{
				registryKey.SetValue("CurrentVersion", currentVersion);
			}
			Console.WriteLine("Registry settings written: Mode=" + _config.Mode);
		}
		catch (Exception ex)
		{
			Console.WriteLine("Failed to write registry settings: " + ex.Message);
		}
	}

	/// <summary>
	/// Returns null when the key or value is missing, the value is not a string, or the read
	/// throws.
	/// </summary>
	public string GetInstallPathFromRegistry()
	{
		try
		{
			using RegistryKey registryKey = Registry.CurrentUser.OpenSubKey(RegistryKeyPath);
			return registryKey?.GetValue("InstallPath") as string;
		}
		catch
		{
			return null;
		}
	}

	public string GetCurrentVersionFromRegistry()
	{
		try
		{
			using RegistryKey registryKey = Registry.CurrentUser.OpenSubKey(RegistryKeyPath);
			return registryKey?.GetValue("CurrentVersion") as string;
		}
		catch
		{
			return null;
		}
	}

	private string GetExecutablePath()
	{
		return Environment.ProcessPath ?? AppContext.BaseDirectory;
	}

	/// <summary>
	/// A missing file yields defaults without creating it, so IsFirstRun stays true. Parse errors
	/// are logged and also yield defaults, leaving the bad file until the next save overwrites it.
	/// </summary>
	private SoftwareManagerConfig LoadConfig()
	{
		if (!File.Exists(_configFilePath))
		{
			return new SoftwareManagerConfig();
		}
		try
		{
			SoftwareManagerConfig softwareManagerConfig = JsonSerializer.Deserialize<SoftwareManagerConfig>(File.ReadAllText(_configFilePath), JsonOptions) ?? new SoftwareManagerConfig();
			return MigrateConfig(softwareManagerConfig);
		}
		catch (Exception ex)
		{
			Console.WriteLine("Failed to load config: " + ex.Message);
			return new SoftwareManagerConfig();
		}
	}

	private SoftwareManagerConfig MigrateConfig(SoftwareManagerConfig config)
	{
		bool migrated = false;
		// Matching is exact apart from case, which is why the forms with and without a trailing
		// slash are listed separately; any other address is kept.
		string[] legacyUpdateUrls = new string[4] { "https://legacy-updates.example/updates/", "https://legacy-updates.example/updates", "https://installer-site.example/Installer/", "https://installer-site.example/Installer" };
		string currentUpdateUrl = "https://publisher-site.example/Publisher/";
		if (!string.IsNullOrEmpty(config.UpdateUrl))
		{
			foreach (string legacyUpdateUrl in legacyUpdateUrls)
			{
				if (config.UpdateUrl.Equals(legacyUpdateUrl, StringComparison.OrdinalIgnoreCase))
				{
					Console.WriteLine("Migrating UpdateUrl from " + config.UpdateUrl + " to " + currentUpdateUrl);
					config.UpdateUrl = currentUpdateUrl;
					migrated = true;
					break;
				}
			}
		}
		// Writes to disk directly because the constructor has not yet assigned _config, which
		// SaveConfig serializes.
		if (migrated)
		{
			try
			{
				string contents = JsonSerializer.Serialize(config, JsonOptions);
				File.WriteAllText(_configFilePath, contents);
				Console.WriteLine("Config migrated and saved.");
			}
			catch (Exception ex)
			{
				Console.WriteLine("Failed to save migrated config: " + ex.Message);
			}
		}
		return config;
	}

	/// <summary>
	/// Overwrites the whole file with the in-memory state; a failure is only logged, leaving memory
	/// and disk out of step.
	/// </summary>
	private void SaveConfig()
	{
		try
		{
			string contents = JsonSerializer.Serialize(_config, JsonOptions);
			File.WriteAllText(_configFilePath, contents);
			Console.WriteLine("Config saved: Mode=" + _config.Mode + ", ProductName=" + _config.ProductName);
		}
		catch (Exception ex)
		{
			Console.WriteLine("Failed to save config: " + ex.Message);
		}
	}
}
