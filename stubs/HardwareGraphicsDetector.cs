// Stand-in for the launcher's graphics adapter query. Reading the adapter (DXGI/Direct3D) is a
// device query these machines cannot make, so detection always reports failure and the launch
// plan falls back to the compatibility profile.
namespace DalraVan;

internal sealed class HardwareGraphicsDetector
{
    internal static HardwareGraphicsDetector Shared { get; } = new();

    internal HardwareGraphicsInfo Detect() => HardwareGraphicsInfo.UnknownFallback;
}
