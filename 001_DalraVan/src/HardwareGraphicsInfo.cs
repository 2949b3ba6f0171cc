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
    /// One shared instance built once, with every ID and size zero and both feature levels Unknown.
    /// Callers should check IsDetectionSucceeded rather than treat zero screen sizes or memory as
    /// real readings.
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
