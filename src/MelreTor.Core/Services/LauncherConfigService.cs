/*
 * Reads and writes the launcher's settings as indented JSON in a file under the user's local
 * application data folder. Load never throws: a missing file, an unreadable or malformed file, or
 * a file holding null all yield a new default LauncherConfig. Save creates the folder if needed
 * and overwrites the whole file.
 */
using System;
using System.IO;
using System.Text.Json;
using MelreTor.Core.Models;

namespace MelreTor.Core.Services;

public sealed class LauncherConfigService
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    public string ConfigDirectoryPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelreTor");

    public string ConfigFilePath => Path.Combine(ConfigDirectoryPath, "launcher-config.json");

    public LauncherConfig Load()
    {
        try
        {
            if (!File.Exists(ConfigFilePath))
            {
                return new LauncherConfig();
            }

            var json = File.ReadAllText(ConfigFilePath);
            return JsonSerializer.Deserialize<LauncherConfig>(json, JsonOptions) ?? new LauncherConfig();
        }
        catch
        {
            return new LauncherConfig();
        }
    }

    public void Save(LauncherConfig config)
    {
        Directory.CreateDirectory(ConfigDirectoryPath);

        var json = JsonSerializer.Serialize(config, JsonOptions);
        File.WriteAllText(ConfigFilePath, json);
    }
}
