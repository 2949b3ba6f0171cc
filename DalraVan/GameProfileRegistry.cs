/*
 * Holds the fixed set of game profiles, exposes them as a read-only list with the TDM profile as
 * the default, and finds one by its game code. Each profile bundles install names, download and
 * API endpoints, a manifest key id with its base64 public key, and graphics defaults.
 */
using System.Net.Http;
using System.Security.Cryptography;

namespace DalraVan;

internal static class GameProfileRegistry
{
    /// <summary>
    /// TDM uses D3D11 as its built-in default and sets no not-configured message key or API launch
    /// argument name, so those stay null.
    /// </summary>
    internal static readonly GameProfile RensaviaTdm = new(
        GameCode: "RensaviaTdm",
        DisplayName: "RENSAVIA TDM",
        ExecutableName: "RensaviaTDM.exe",
        DataDirectoryName: "RensaviaTDM_Data",
        InstallDirectoryName: "RensaviaTDM",
        DownloadBaseUrl: "https://download.game-launcher.example/tdm/",
        ManifestPath: "manifest.json",
        SignaturePath: "manifest.sig",
        ManifestKeyId: "0ff9cf31311b1f817f3b2b2618cdb72f301e4d0ffa2ee12ec184a019fdadf1b5",
        ManifestPublicKeySpkiBase64: "MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAtufUl43cWR6D4ne1xD0gJlnUmmGoMfiOiPJYzDUZRIWcV9BWRf3qGP6WzUWhUYfz2zM9TzsBcwEraXt4Ywsk1lzXP6UPTMtAG5o3ZHZTGj0XBO35rxWIw5xfqDWGiSgq7PVeE2P54ug8b5LaFDRNHWJP+ByYH3ho4/3g5KxJrjfAUOe3VFjBORRnAGAfZJZtc/3BqMlbna4xCxWjkZe1hov5uIYBHAy3ZBFeQvPMLgkkWCjsM6uAmGRJ/v4TlGhCDKEW1kCM6Asq0s+A8goTLLhNu8+MVAZvb+sc0BUcOvvjEbbzzhv8s1nrWsIsmTk5kXndC/lbbXNZ5ExZ5ziCZuRUIj6jedrTKa4Iwx0o8PWOMlQT7OBC4WrzMSTVrfM3Y1OeE8//oPcYc3RJepozGJjZMST6d+1nwezV31DrDHKfreuKxn04jfRwYTo6s6lNJ4e3qA3YRHXtLUe6GaNU8ioG9sTcNp5Bp0d5V/wwA36gGq5t/w41/j4kzs62nbhhAgMBAAE=",
        LaunchProtocol: GameLaunchProtocol.NamedPipeTokenHandshake,
        IconAsset: "RENSAVIA TDM Taktik Savaş Amblemi.png",
        ApiBaseUrl: "https://api.game-launcher.example/tdm/",
        IsLauncherConfigured: true,
        NotConfiguredMessageKey: null,
        GraphicsProfile: new GameGraphicsProfile(
            SupportedApis: GraphicsApiSupport.D3D11 | GraphicsApiSupport.D3D12,
            BuiltInDefaultApi: GraphicsApi.D3D11,
            MinimumOptimalFeatureLevel: D3DFeatureLevel.Level_11_0,
            MinimumOptimalVramMb: 1536,
            CompatibilityWidth: 1280,
            CompatibilityHeight: 720)
    );

	/// <summary>
	/// Differs from TDM in using D3D12 as its built-in default and in its own download, API, key
	/// and icon values. It also sets a not-configured message key and an API launch argument name.
	/// </summary>
	internal static readonly GameProfile RensaviaRace = new(
        GameCode: "RensaviaRace",
        DisplayName: "RENSAVIA RACE",
        ExecutableName: "RensaviaRace.exe",
        DataDirectoryName: "RensaviaRace_Data",
        InstallDirectoryName: "RensaviaRace",
        DownloadBaseUrl: "https://download.game-launcher.example/race/",
        ManifestPath: "manifest.json",
        SignaturePath: "manifest.sig",
        ManifestKeyId: "265bd3f5b6c1fd1fb8e6f01b9a2cb5ca7bf74c30b2ae3348993953391d7e5350",
        ManifestPublicKeySpkiBase64: "MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEA+UWAAfIytEDAJUkUpeB611b4XDxDaRr9px/UDmfyz74jUBBtFj+L0lSSqgrnsHzd986z3FnZbJX4mlsS0Y+GrJJLoAX8pHM+NUKNoAhF8FYMGX3aNUtH2L9zTuQTcXFrL7Wq3BU/ivn1GM4uI4H34d45asqEq6HyhaKDa+wF7aKwHZjlCR1I/SUlHslerDLzKDSmempaoSQAFfaXTsgxg5Q0f+cR3stYhZsjvo0ru8oykHlnc47MbId8MNgUddNzG4rQJrfCfc8BbXwBVX4WIDlQYSDMXpaT0gBK2Itmo0N0+ieBeLdGWtbA1dMBvQF12GGps0WY4LDILeGqUIme7ecG9MD4EWkqqwlDX3oiPLK6nyvvvWx2f0DEOhTKbP9SdGuSAAtMM6zWiEoNaAIeNefkdURkQCAeSk02kyLEQR7WnwEzgR55C1r1PpVdRZbmvKOXJ+4gM2S6ZuAIDiUsThdEJ7VrPyHAgwyhmPciBO6DmnS1/UBWgxFM+tPgJCshAgMBAAE=",
        LaunchProtocol: GameLaunchProtocol.NamedPipeTokenHandshake,
        IconAsset: "RensaviaRace.png",
        ApiBaseUrl: "https://api.game-launcher.example/race/",
        IsLauncherConfigured: true,
        NotConfiguredMessageKey: "RaceApiNotConfigured",
        GraphicsProfile: new GameGraphicsProfile(
            SupportedApis: GraphicsApiSupport.D3D11 | GraphicsApiSupport.D3D12,
            BuiltInDefaultApi: GraphicsApi.D3D12,
            MinimumOptimalFeatureLevel: D3DFeatureLevel.Level_11_0,
            MinimumOptimalVramMb: 1536,
            CompatibilityWidth: 1280,
            CompatibilityHeight: 720),
		ApiLaunchArgumentName: "--rensavia-race-api");

    /// <summary>
    /// Static fields initialize in textual order, so this list must stay below the two profile
    /// fields; declared above them, it would capture two nulls. This order is also the order of
    /// All, and it decides which profile is found first if two ever share a code.
    /// </summary>
    private static readonly IReadOnlyList<GameProfile> Profiles =
    [
        RensaviaTdm,
        RensaviaRace
    ];

    /// <summary>
    /// Returns the same list instance each time, typed read-only.
    /// </summary>
    internal static IReadOnlyList<GameProfile> All => Profiles;

    /// <summary>
    /// Returns the same instance as RensaviaTdm, not a copy.
    /// </summary>
    internal static GameProfile Default => RensaviaTdm;

    /// <summary>
    /// Matching is ordinal and case-insensitive, so "rensaviarace" finds RensaviaRace. A null,
    /// empty or unknown code returns false.
    /// </summary>
    internal static bool TryGetByCode(string? gameCode, out GameProfile profile)
    {
        // FirstOrDefault yields null when nothing matches. The null-forgiving operator only
        // silences the compiler warning, so on a false return profile is null despite its
        // non-nullable type.
        profile = Profiles.FirstOrDefault(p => string.Equals(p.GameCode, gameCode, StringComparison.OrdinalIgnoreCase))!;
        return profile is not null;
    }
}
