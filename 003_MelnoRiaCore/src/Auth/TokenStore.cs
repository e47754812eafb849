/*
 * Keeps one token bundle per Windows user on disk, encrypted with DPAPI in current-user scope plus
 * a fixed entropy. Load prefers the encrypted file. When only an older plaintext JSON file exists,
 * Load re-saves its contents encrypted and deletes the plaintext. Every Save and Clear also
 * removes any plaintext copy.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace MelnoRia.Core.Auth;

/// <summary>
/// Per-user token persistence, DPAPI-protected for the current user.
/// </summary>
public sealed class TokenStore
{
    private static readonly byte[] OptionalEntropy = Encoding.UTF8.GetBytes("MelnoRia.TokenStore.v1");
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false };

    private readonly string _dir;
    private readonly string _protectedPath;
    private readonly string _legacyPlainPath;

    public TokenStore(string? directory = null)
    {
        // Without an explicit directory, the store uses a fixed subfolder of local application
        // data. The folder is created up front so that Save can write without further checks.
        _dir = directory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RalvaLix", "MelnoRia");
        Directory.CreateDirectory(_dir);
        _protectedPath = Path.Combine(_dir, "tokens.dpapi");
        _legacyPlainPath = Path.Combine(_dir, "tokens.json");
    }

    public string ProtectedPath => _protectedPath;

    public TokenBundle? Load()
    {
        if (File.Exists(_protectedPath))
        {
            try
            {
                var cipher = File.ReadAllBytes(_protectedPath);
                var clear = ProtectedData.Unprotect(cipher, OptionalEntropy, DataProtectionScope.CurrentUser);
                return JsonSerializer.Deserialize<TokenBundle>(clear);
            }
            catch (CryptographicException)
            {
                // A file that cannot be decrypted, for example one written under another account,
                // or that does not deserialize reads as no tokens. The plaintext file is not
                // consulted in that case.
                return null;
            }
            catch (JsonException)
            {
                return null;
            }
        }

        if (!File.Exists(_legacyPlainPath))
            return null;
        try
        {
            var json = File.ReadAllText(_legacyPlainPath);
            var legacy = JsonSerializer.Deserialize<TokenBundle>(json);
            if (legacy is not null)
            {
                // The plaintext bundle is re-encrypted first and deleted only afterwards, so if
                // Save throws, the plaintext file is left in place.
                Save(legacy);
                _tryDelete(_legacyPlainPath);
            }
            return legacy;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public void Save(TokenBundle bundle)
    {
        var clear = JsonSerializer.SerializeToUtf8Bytes(bundle, JsonOptions);
        var cipher = ProtectedData.Protect(clear, OptionalEntropy, DataProtectionScope.CurrentUser);
        // The new ciphertext is written completely to the .tmp file before the old file is removed
        // and the temp file is moved into its place.
        var tmp = _protectedPath + ".tmp";
        File.WriteAllBytes(tmp, cipher);
        if (File.Exists(_protectedPath))
            File.Delete(_protectedPath);
        File.Move(tmp, _protectedPath);
        _tryDelete(_legacyPlainPath);
    }

    public void Clear()
    {
        _tryDelete(_protectedPath);
        _tryDelete(_legacyPlainPath);
        _tryDelete(_protectedPath + ".tmp");
    }

    private static void _tryDelete(string path)
    {
        try
        {
            // Only IOException is swallowed here; any other exception from File.Delete propagates
            // to the caller.
            if (File.Exists(path))
                File.Delete(path);
        }
        catch (IOException)
        {
            // best-effort
        }
    }
}

public sealed class TokenBundle
{
    public string AccessToken { get; set; } = "";
    public string RefreshToken { get; set; } = "";
    public DateTimeOffset ExpiresAt { get; set; }
    /// <summary>
    /// Defaults to "main", the same name that EnvironmentConfig.Resolve falls back to for blank
    /// input.
    /// </summary>
    public string Environment { get; set; } = "main";
    public string? InstanceId { get; set; }
    public string? MandateId { get; set; }
}
