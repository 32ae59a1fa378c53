using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SqlDebugger.App.Licensing;

/// <summary>
/// Keeps the licence state in license.json, with a check over all of it, so that a file edited by
/// hand (the trial dates, the key or the service's answer) reads as Tampered.
/// </summary>
public sealed class LicenseStore
{
    private sealed record Stored(LicenseState? State, string? Check);

    private readonly string _path;

    public LicenseStore(string path) => _path = path;

    public bool Exists => File.Exists(_path);

    /// <summary>Null when there is no file yet; a file that can't be read gives a state marked Unreadable.</summary>
    public LicenseState? Load()
    {
        if (!Exists) return null;
        try
        {
            if (JsonSerializer.Deserialize<Stored>(File.ReadAllText(_path)) is { State: { } state } stored)
            {
                state.Tampered = stored.Check != Check(state);
                return state;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
        }
        return new LicenseState { Unreadable = true };
    }

    public void Save(LicenseState state)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        File.WriteAllText(_path, JsonSerializer.Serialize(new Stored(state, Check(state))));
    }

    private static string Check(LicenseState state) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("SqlDebugger license.json\n" + JsonSerializer.Serialize(state))));
}
