/*
 * Keeps the gateway settings in memory and in one file. The constructor loads at once, Load
 * replaces Settings from disk, and Save writes the whole object back. The same key is used in both
 * directions, so a file saved with a key must be loaded with that key.
 */
using System.IO;
using System.Reflection;
using Microsoft.Extensions.Logging;
using ServiceStack;
using Solterix.Logging;
using Solterix.Pgp;

namespace GalbeRia.ServiceInterface.Settings;

/// <summary>
/// The settings as a JSON file; with an encryption key (App:EncryptionKey) the JSON is stored PGP
/// password-encrypted (armored). A missing file gives the default settings.
/// </summary>
public class SettingsFile : ISettings
{
    private static readonly ILogger _log = LogManager.GetLogger(MethodBase.GetCurrentMethod()!.DeclaringType!);

    private readonly string _filename;
    private readonly string _encryptionKey;

    public SettingsFile(string filename, string encryptionKey)
    {
        _filename = filename;
        _encryptionKey = encryptionKey;
        Load();
    }

    /// <inheritdoc />
    public Settings Settings { get; private set; }

    /// <inheritdoc />
    public void Load()
    {
        if (!File.Exists(_filename))
        {
            _log.LogDebug("No settings file {FileName}, using defaults", _filename);
            Settings = new Settings();
            return;
        }

        var text = File.ReadAllText(_filename);
        if (!string.IsNullOrEmpty(_encryptionKey))
        {
            // The PgpDecoder gets no key ring, only the password.
            text = PgpEncryption.DecryptString(text, new PgpDecoder(null) { Password = _encryptionKey });
        }

        // A file whose JSON parses to null also gives the default settings.
        Settings = text.FromJson<Settings>() ?? new Settings();
    }

    /// <inheritdoc />
    public void Save()
    {
        var text = Settings.ToJson();
        if (!string.IsNullOrEmpty(_encryptionKey))
        {
            text = PgpEncryption.EncryptString(text, new PgpEncoder { EncryptionPassword = _encryptionKey, ArmoredOutput = true });
        }

        // Overwrites the file completely; nothing else in it is kept.
        File.WriteAllText(_filename, text);
    }
}
