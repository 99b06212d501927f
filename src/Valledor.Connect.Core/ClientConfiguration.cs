using System.Text.Json;

namespace Valledor.Connect.Core;

/// <summary>
/// Connection settings stored as a JSON file. Pilot mode talks plain TCP to the pilot ports; the
/// gateway mode uses TLS on ServerPort and authenticates with the key in TokenFile.
/// </summary>
public sealed record ClientConfiguration
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public string ServerHost { get; init; } = "";
    public int ServerPort { get; init; } = 443;
    public string TokenFile { get; init; } = "";
    public bool IsPilot { get; init; }
    public int PilotTlsPort { get; init; } = 8443;
    public int PilotHttpPort { get; init; } = 8080;

    public static ClientConfiguration Load(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            return JsonSerializer.Deserialize<ClientConfiguration>(stream, JsonOptions) ?? throw new JsonException();
        }
        catch (JsonException)
        {
            throw new InvalidDataException("[VALLEDOR-CONFIG] Файл конфигурации повреждён: " + path);
        }
    }

    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(ServerHost))
            throw new InvalidDataException("[VALLEDOR-CONFIG] Не указан адрес сервера VALLEDOR.");
        foreach (var port in new[] { ServerPort, PilotTlsPort, PilotHttpPort })
            if (port is < 1 or > 65535)
                throw new InvalidDataException("[VALLEDOR-CONFIG] Порт должен быть числом от 1 до 65535.");
        if (!IsPilot && string.IsNullOrWhiteSpace(TokenFile))
            throw new InvalidDataException("[VALLEDOR-CONFIG] Не указан файл ключа доступа.");
    }

    public string ReadToken()
    {
        var token = string.IsNullOrWhiteSpace(TokenFile) || !File.Exists(TokenFile) ? "" : File.ReadAllText(TokenFile).Trim();
        return token.Length != 0 ? token
            : throw new IOException("[VALLEDOR-CONFIG] Файл ключа доступа отсутствует или пуст.");
    }

    /// <summary>
    /// Writes a whole new file beside the old one and then moves it over, so a failed save leaves
    /// the previous configuration in place.
    /// </summary>
    public void Save(string path)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(path))!;
        Directory.CreateDirectory(directory);
        var temporary = Path.Combine(directory, "." + Path.GetFileName(path) + "-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(this, JsonOptions));
            File.Move(temporary, path, overwrite: true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
