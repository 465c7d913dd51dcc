using System.Text.Json;

namespace _cyneTia;

/// <summary>
/// Reads and parses version.json manifest files.
/// </summary>
public class ManifestReader
{
    /// <summary>
    /// Reads and parses a manifest from a file path.
    /// </summary>
    /// <param name="manifestPath">Path to version.json.</param>
    /// <returns>Parsed manifest.</returns>
    public static VersionManifest ReadFromFile(string manifestPath)
    {
        if (!File.Exists(manifestPath))
        {
            throw new FileNotFoundException($"Manifest file not found: {manifestPath}", manifestPath);
        }

        string json = File.ReadAllText(manifestPath);
        return ReadFromJson(json);
    }

    /// <summary>
    /// Parses a manifest from JSON string.
    /// </summary>
    /// <param name="json">JSON content.</param>
    /// <returns>Parsed manifest.</returns>
    public static VersionManifest ReadFromJson(string json)
    {
        // Case-insensitive matching lets keys such as "Version" or "FILES" bind despite the
        // camelCase JsonPropertyName attributes.
        var options = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };

        // Deserialize returns null only for a literal JSON "null" document. Malformed JSON throws
        // JsonException instead of reaching this check.
        var manifest = JsonSerializer.Deserialize<VersionManifest>(json, options);
        if (manifest == null)
        {
            throw new InvalidDataException("Failed to parse manifest JSON");
        }

        return manifest;
    }

    /// <summary>
    /// Validates the manifest structure.
    /// </summary>
    /// <param name="manifest">The manifest to validate.</param>
    /// <returns>List of validation errors, empty if valid.</returns>
    public static List<string> Validate(VersionManifest manifest)
    {
        var errors = new List<string>();

        if (string.IsNullOrEmpty(manifest.Version))
        {
            errors.Add("Manifest missing 'version' field");
        }

        // A null list is possible when the JSON has "files": null, which replaces the default
        // empty list. Both null and empty produce the same error.
        if (manifest.Files == null || manifest.Files.Count == 0)
        {
            errors.Add("Manifest contains no files");
        }
        else
        {
            for (int i = 0; i < manifest.Files.Count; i++)
            {
                var file = manifest.Files[i];
                if (string.IsNullOrEmpty(file.Path))
                {
                    errors.Add($"File entry {i} missing 'path' field");
                }
                if (string.IsNullOrEmpty(file.Hash))
                {
                    // When the path is also missing, this message shows empty parentheses, and
                    // both errors are listed for the same entry.
                    errors.Add($"File entry {i} ({file.Path}) missing 'hash' field");
                }
                // Patch fields are checked only when a patch object is present. Full-file entries
                // carry none.
                if (file.Patch != null)
                {
                    if (string.IsNullOrEmpty(file.Patch.BaseHash))
                    {
                        errors.Add($"File entry {i} ({file.Path}) patch missing 'baseHash' field");
                    }
                    if (string.IsNullOrEmpty(file.Patch.PatchFile))
                    {
                        errors.Add($"File entry {i} ({file.Path}) patch missing 'patchFile' field");
                    }
                }
            }
        }

        return errors;
    }
}
