using System;

namespace DalraVan;

/// <summary>
/// Graphical display configuration flags representing the runtime Direct3D graphics path.
/// </summary>
[Flags]
internal enum GraphicsApiSupport
{
    None = 0,
    /// <summary>
    /// Powers of two so both APIs can be set together; D3D11 | D3D12 equals 3.
    /// </summary>
    D3D11 = 1 << 0,
    D3D12 = 1 << 1
}

/// <summary>
/// Distinct concrete graphics rendering APIs.
/// </summary>
internal enum GraphicsApi
{
    /// <summary>
    /// Values match the GraphicsApiSupport bits, so casting maps an API to its flag.
    /// </summary>
    None = 0,
    D3D11 = 1,
    D3D12 = 2
}

/// <summary>
/// Game-specific graphics profile describing engine capability and target settings.
/// </summary>
internal sealed record GameGraphicsProfile(
    GraphicsApiSupport SupportedApis = GraphicsApiSupport.D3D11 | GraphicsApiSupport.D3D12,
    GraphicsApi PreferredApi = GraphicsApi.D3D11,
    GraphicsApi BuiltInDefaultApi = GraphicsApi.D3D11,
    D3DFeatureLevel MinimumOptimalFeatureLevel = D3DFeatureLevel.Level_11_0,
    long MinimumOptimalVramMb = 1536L,
    bool RequireD3D12ForOptimal = false,
    int CompatibilityWidth = 1280,
    int CompatibilityHeight = 720,
    bool CompatibilityFullscreen = false,
    bool ForceNativeResolutionInOptimal = true)
{
    /// <summary>
    /// All parameter defaults: both APIs, D3D11 preferred, 1280x720 windowed.
    /// </summary>
    internal static GameGraphicsProfile Default { get; } = new();
}
