using System.Text.Json;

namespace Deskora;

/// <summary>The agent's settings: a JSON file in the user's application-data folder, Deskora/.</summary>
internal sealed class Config
{
    public static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Deskora");
    private string _path = "";

    public string? ServerUrl { get; set; }
    public string? Token { get; set; }
    public string? Company { get; set; }
    public bool AllowWrites { get; set; }
    public string AppId { get; set; } = "";
    public string AppName { get; set; } = "Deskora";
    public string CompanyFile { get; set; } = "";       // empty: the company open in QuickBooks
    public int OpenMode { get; set; } = 2;              // QuickBooks' "do not care" file mode
    public string? RequestProcessor { get; set; }       // a .NET type to use in place of the COM object

    public static Config Load(string? path = null)
    {
        path ??= Path.Combine(Folder, "settings.json");
        // A missing file, or one holding only JSON null, gives the defaults; malformed JSON
        // throws.
        var cfg = File.Exists(path) ? JsonSerializer.Deserialize<Config>(File.ReadAllText(path)) ?? new Config() : new Config();
        // The serializer ignores the private _path, so it is set here; Save writes back to it.
        cfg._path = path;
        return cfg;
    }

    /// <summary>Write the settings back to where they were loaded from.</summary>
    public void Save()
    {
        // The folder may not exist yet on the first save.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }
}
