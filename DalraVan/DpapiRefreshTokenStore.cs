using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace DalraVan;

/// <summary>
/// Keeps one refresh token per game code under LocalApplicationData\RENSAVIA\Launcher, protected
/// for the current Windows user with DPAPI. Load and Save may throw; callers catch.
/// </summary>
internal sealed class DpapiRefreshTokenStore
{
    private readonly string _directory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "RENSAVIA", "Launcher");

    private string _gameCode;

    public DpapiRefreshTokenStore()
        : this(GameProfileRegistry.Default.GameCode)
    {
    }

    public DpapiRefreshTokenStore(string gameCode)
    {
        _gameCode = gameCode;
    }

    private string FilePath => Path.Combine(_directory, $"refresh_{_gameCode}.bin");

    public void SetGameCode(string gameCode) => _gameCode = gameCode;

    /// <summary>Null when nothing is saved for the current game code.</summary>
    public string? Load()
    {
        if (!File.Exists(FilePath))
            return null;

        var token = ProtectedData.Unprotect(File.ReadAllBytes(FilePath), null, DataProtectionScope.CurrentUser);
        return Encoding.UTF8.GetString(token);
    }

    /// <summary>A blank token clears the saved one.</summary>
    public void Save(string? token)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            Clear();
            return;
        }

        Directory.CreateDirectory(_directory);
        File.WriteAllBytes(FilePath, ProtectedData.Protect(Encoding.UTF8.GetBytes(token), null, DataProtectionScope.CurrentUser));
    }

    public void Clear()
    {
        if (File.Exists(FilePath))
            File.Delete(FilePath);
    }
}
