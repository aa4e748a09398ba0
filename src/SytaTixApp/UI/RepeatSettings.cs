/*
 * Persists the repeat flag as a small JSON file, read once when the object is constructed.
 * SetEnabled saves the file first, then updates Enabled and raises Changed. Shared uses a per-user
 * file under local application data.
 */
using System.Text.Json;

namespace SytaTix.UI;

public sealed class RepeatSettings
{
    private readonly string _path;

    public RepeatSettings(string path)
    {
        _path = path;
        try
        {
            // A file holding JSON null also deserializes to null and leaves repeat off.
            Enabled = JsonSerializer.Deserialize<StoredSettings>(File.ReadAllText(path))?.Repeat ?? false;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            // A missing or unreadable file means repeat is off.
        }
    }

    public static RepeatSettings Shared { get; } = new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SytaTix", "settings.json"));

    public bool Enabled { get; private set; }

    public event Action? Changed;

    public void SetEnabled(bool enabled)
    {
        // The folder may not exist yet, since the constructor tolerates a missing file.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // The file is written before Enabled changes, so a failed write leaves the property
        // unchanged and Changed is not raised.
        File.WriteAllText(_path, JsonSerializer.Serialize(new StoredSettings(enabled)));
        Enabled = enabled;
        Changed?.Invoke();
    }

    private sealed record StoredSettings(bool Repeat);
}
