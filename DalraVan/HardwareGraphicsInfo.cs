/*
 * Describes the current machine's graphics adapter, Direct3D support and screen sizes as one
 * immutable record, with a shared fallback instance for when detection fails. It also defines a
 * feature-level enum whose numeric order follows capability.
 */
namespace DalraVan;

/// <summary>
/// Detected graphics adapter, Direct3D support and screen resolution of the current machine.
/// </summary>
internal sealed record HardwareGraphicsInfo(
    bool IsDetectionSucceeded,
    string AdapterName,
    uint VendorId,
    string VendorName,
    uint DeviceId,
    long DedicatedVideoMemoryMb,
    long SharedSystemMemoryMb,
    bool IsSoftwareAdapter,
    bool SupportsD3D11,
    D3DFeatureLevel MaxD3D11FeatureLevel,
    bool SupportsD3D12,
    D3DFeatureLevel MaxD3D12FeatureLevel,
    int CurrentScreenWidth,
    int CurrentScreenHeight,
    int NativeScreenWidth,
    int NativeScreenHeight,
    string? DiagnosticNote = null)
{
    /// <summary>
    /// Shared instance that marks detection as failed, with zero memory and screen sizes and both
    /// feature levels Unknown, so any check against a minimum level such as Level_11_0 falls below
    /// it.
    /// </summary>
    internal static HardwareGraphicsInfo UnknownFallback { get; } = new(
        IsDetectionSucceeded: false,
        AdapterName: "Unknown",
        VendorId: 0u,
        VendorName: "Unknown",
        DeviceId: 0u,
        DedicatedVideoMemoryMb: 0L,
        SharedSystemMemoryMb: 0L,
        IsSoftwareAdapter: false,
        SupportsD3D11: false,
        MaxD3D11FeatureLevel: D3DFeatureLevel.Unknown,
        SupportsD3D12: false,
        MaxD3D12FeatureLevel: D3DFeatureLevel.Unknown,
        CurrentScreenWidth: 0,
        CurrentScreenHeight: 0,
        NativeScreenWidth: 0,
        NativeScreenHeight: 0,
        DiagnosticNote: "Hardware detection failed or unavailable.");
}

/// <summary>
/// Direct3D feature levels with Direct3D's own values, so a lower level compares lower.
/// </summary>
internal enum D3DFeatureLevel
{
    /// <summary>
    /// Zero sits below every real level, so an undetected level never passes a minimum check.
    /// </summary>
    Unknown = 0,
    Level_9_1 = 0x9100,
    Level_9_2 = 0x9200,
    Level_9_3 = 0x9300,
    Level_10_0 = 0xa000,
    Level_10_1 = 0xa100,
    /// <summary>
    /// For example, 0xb100 is greater than 0xb000, so Level_11_1 compares above Level_11_0.
    /// </summary>
    Level_11_0 = 0xb000,
    Level_11_1 = 0xb100,
    Level_12_0 = 0xc000,
    Level_12_1 = 0xc100,
    Level_12_2 = 0xc200
}
