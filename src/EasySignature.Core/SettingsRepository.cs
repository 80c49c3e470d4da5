/*
 * Reads and writes AppSettings as indented JSON in the application directory and validates them on
 * both load and save. Load accepts two alternative file names, while Save always writes to
 * FilePath through AtomicFile.
 */
using System.Text.Json;

namespace EasySignature.Core;

/// <summary>
/// Loads and saves <see cref="AppSettings"/> in a neutral on-disk JSON file.
/// </summary>
public sealed class SettingsRepository(string applicationDirectory)
{
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    public string FilePath { get; } = Path.Combine(applicationDirectory, "EasySignature.exe.json");

    public AppSettings Load()
    {
        // The first existing file wins in this order, and since Save only writes FilePath, the
        // alternatives stop being read once it exists.
        var path = new[]
        {
            FilePath,
            Path.Combine(applicationDirectory, "SimpleOutlookSignatures.exe.json"),
            Path.Combine(applicationDirectory, "EasySignature.dll.json")
        }.FirstOrDefault(File.Exists);

        // Without any file, defaults are returned unvalidated.
        if (path is null)
            return new AppSettings();

        var settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path), Options)
            ?? throw new InvalidDataException("Die Einstellungsdatei enthält keine Einstellungen.");
        settings.Validate();
        return settings;
    }

    public void Save(AppSettings settings)
    {
        settings.Validate();
        AtomicFile.WriteText(FilePath, JsonSerializer.Serialize(settings, Options));
    }
}
