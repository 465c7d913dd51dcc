/*
 * Plain data object serialized as the JSON settings file. The property initializers supply the
 * defaults used when the file is missing or a key is absent from it, and JsonPropertyName fixes
 * each key. Version, path and check fields stay null until set, and GhostOnlyMode starts false.
 */
using System;
using System.Text.Json.Serialization;

namespace _cyneTia;

public class SoftwareManagerConfig
{
	[JsonPropertyName("mode")]
	public string Mode { get; set; } = "online";

	[JsonPropertyName("productName")]
	public string ProductName { get; set; } = "valtaLin";

	[JsonPropertyName("updateUrl")]
	public string UpdateUrl { get; set; } = "https://publisher-site.example/Publisher/";

	[JsonPropertyName("lastCheckDate")]
	public DateTime? LastCheckDate { get; set; }

	[JsonPropertyName("lastAvailableVersion")]
	public string LastAvailableVersion { get; set; }

	[JsonPropertyName("releaseNotes")]
	public string ReleaseNotes { get; set; }

	[JsonPropertyName("onlineInstallPath")]
	public string OnlineInstallPath { get; set; }

	[JsonPropertyName("offlineInstallPath")]
	public string OfflineInstallPath { get; set; }

	[JsonPropertyName("onlineVersion")]
	public string OnlineVersion { get; set; }

	[JsonPropertyName("offlineVersion")]
	public string OfflineVersion { get; set; }

	[JsonPropertyName("ghostOnlyMode")]
	public bool GhostOnlyMode { get; set; }
}
