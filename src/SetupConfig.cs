/*
 * Turns JSON text into the three server settings and refuses it unless each one holds visible
 * text, so later code can build names from them unchecked.
 */
using System.Text.Json;

namespace NorraRo.RustDesk.Setup;

internal sealed class SetupConfig
{
    public string IdServer { get; init; } = "";
    public string RelayServer { get; init; } = "";
    public string PublicKey { get; init; } = "";

    internal static SetupConfig Parse(string json)
    {
        var config = JsonSerializer.Deserialize<SetupConfig>(json);
        // A property absent from the JSON keeps its "" default and fails here too.
        if (config is null || new[] { config.IdServer, config.RelayServer, config.PublicKey }.Any(string.IsNullOrWhiteSpace))
            throw new InvalidDataException("Die Serverkonfiguration ist unvollständig.");
        return config;
    }
}
