using System.Net.Http;
using System.Xml;

namespace _cyneTia;

/// <summary>
/// What the update site's update.xml offers.
/// </summary>
public class UpdateInfo
{
    public string Version { get; set; }
    public string ReleaseNotes { get; set; }

    /// <summary>
    /// Address of the update package.
    /// </summary>
    public string DownloadUrl { get; set; }

    /// <summary>
    /// Address of the install package; null when there is none.
    /// </summary>
    public string FullInstallUrl { get; set; }

    /// <summary>
    /// File name of the install package; null when there is none.
    /// </summary>
    public string FileName { get; set; }

    public string SoftwareManagerVersion { get; set; }
}

/// <summary>
/// Checks the configured update site and downloads its packages.
/// </summary>
public class UpdateService
{
    private readonly ConfigManager _configManager;

    public UpdateService(ConfigManager configManager)
    {
        _configManager = configManager;
    }

    /// <summary>
    /// Fetches update.xml from the update address and keeps the result in the settings.
    /// Package names in it are files beside update.xml.
    /// </summary>
    /// <returns>The offer, or null when the site can't be reached or the file can't be read.</returns>
    public async Task<UpdateInfo> CheckForUpdatesXmlAsync()
    {
        string baseUrl = _configManager.UpdateUrl?.TrimEnd('/') ?? "";
        try
        {
            string xml;
            using (var httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) })
            {
                httpClient.DefaultRequestHeaders.Add("User-Agent", "cyneTia/1.0");
                xml = await httpClient.GetStringAsync(baseUrl + "/update.xml");
            }

            var xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(xml);
            string Read(string name) => xmlDoc.SelectSingleNode("/update/" + name)?.InnerText.Trim();

            string version = Read("Version");
            if (string.IsNullOrEmpty(version))
            {
                Console.WriteLine("update.xml names no version");
                return null;
            }
            string updatePackage = Read("UpdatePackage");
            string installPackage = Read("InstallPackage");
            var updateInfo = new UpdateInfo
            {
                Version = version,
                ReleaseNotes = Read("ReleaseNotes"),
                DownloadUrl = string.IsNullOrEmpty(updatePackage) ? null : baseUrl + "/" + updatePackage,
                FullInstallUrl = string.IsNullOrEmpty(installPackage) ? null : baseUrl + "/" + installPackage,
                FileName = string.IsNullOrEmpty(installPackage) ? null : installPackage,
                SoftwareManagerVersion = Read("SoftwareManagerVersion")
            };

            _configManager.StoreUpdateCheckResults(updateInfo.Version, updateInfo.ReleaseNotes);
            return updateInfo;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Update check at {baseUrl}/update.xml failed: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// True when candidate is a later version than current. Nothing installed (empty current) is
    /// older than any candidate; an empty candidate is never newer.
    /// </summary>
    public bool IsNewerVersion(string current, string candidate)
    {
        if (string.IsNullOrEmpty(candidate))
            return false;
        if (string.IsNullOrEmpty(current))
            return true;
        return VersionUtility.ComparePublicVersions(candidate, current) > 0;
    }

    /// <summary>
    /// Downloads a package, reporting its percentages.
    /// </summary>
    /// <returns>True when the file arrived.</returns>
    public async Task<bool> DownloadUpdateAsync(string url, string destinationPath, IProgress<int> progress)
    {
        using var downloader = new PackageDownloader();
        downloader.OnProgress += p => progress?.Report(p.ProgressPercentage);
        var result = await downloader.DownloadPackageAsync(url, destinationPath);
        if (!result.Success)
        {
            Console.WriteLine($"Download of {url} failed: {result.ErrorMessage}");
        }
        return result.Success;
    }
}
