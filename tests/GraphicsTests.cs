/*
 * Tests GraphicsCompatibilityService.ResolveLaunchPlan, which turns detected adapter data into a
 * tier and the game's command-line arguments. Strong describes a capable adapter built from the
 * unknown fallback. The second test weakens it one property at a time and expects the fixed
 * compatibility arguments, the same ones the launch test sees reach the game.
 */
using Xunit;

namespace DalraVan.Tests;

public class GraphicsTests
{
    /// <summary>
    /// with copies the fallback record and changes only the listed properties; every other property
    /// keeps its fallback value.
    /// </summary>
    private static readonly HardwareGraphicsInfo Strong = HardwareGraphicsInfo.UnknownFallback with
    {
        IsDetectionSucceeded = true,
        AdapterName = "Test GPU",
        DedicatedVideoMemoryMb = 4096,
        SupportsD3D11 = true,
        MaxD3D11FeatureLevel = D3DFeatureLevel.Level_12_1,
        SupportsD3D12 = true,
        MaxD3D12FeatureLevel = D3DFeatureLevel.Level_12_1,
        CurrentScreenWidth = 1920,
        CurrentScreenHeight = 1080,
        NativeScreenWidth = 2560,
        NativeScreenHeight = 1440
    };

    /// <summary>
    /// Forced D3D11 in a 1280x720 window.
    /// </summary>
    private static readonly string[] CompatibilityArguments =
        ["-force-d3d11", "-screen-fullscreen", "0", "-screen-width", "1280", "-screen-height", "720"];

    [Fact]
    public void StrongAdapterGetsTheOptimalPlanAtNativeResolution()
    {
        var plan = GraphicsCompatibilityService.ResolveLaunchPlan(GameProfileRegistry.RensaviaTdm, Strong);

        // The plan takes the native 2560x1440 rather than the current 1920x1080, and for the TDM
        // profile the arguments start with fullscreen, with no API switch.
        Assert.Equal((GraphicsCompatibilityTier.Optimal, GraphicsApi.D3D11, 2560, 1440), (plan.Tier, plan.SelectedApi, plan.TargetWidth, plan.TargetHeight));
        Assert.Equal(["-screen-fullscreen", "1", "-screen-width", "2560", "-screen-height", "1440"], plan.Arguments);
        // RACE's built-in API is D3D12, so the D3D11 choice is forced.
        Assert.Equal("-force-d3d11", GraphicsCompatibilityService.ResolveLaunchPlan(GameProfileRegistry.RensaviaRace, Strong).Arguments[0]);
    }

    [Fact]
    public void WeakOrUnknownAdaptersGetTheCompatibilityPlan()
    {
        // Each entry changes one thing: no detection, a software adapter, 512 MB of dedicated
        // memory, or a D3D11 feature level capped at 10_1. Any one of them drops the plan to
        // compatibility.
        foreach (var hardware in new[]
        {
            HardwareGraphicsInfo.UnknownFallback,
            Strong with { IsSoftwareAdapter = true },
            Strong with { DedicatedVideoMemoryMb = 512 },
            Strong with { MaxD3D11FeatureLevel = D3DFeatureLevel.Level_10_1 }
        })
        {
            var plan = GraphicsCompatibilityService.ResolveLaunchPlan(GameProfileRegistry.RensaviaTdm, hardware);
            Assert.Equal(GraphicsCompatibilityTier.Compatibility, plan.Tier);
            Assert.Equal(CompatibilityArguments, plan.Arguments);
        }

        // Detection here is the stand-in, which always fails.
        Assert.Equal(CompatibilityArguments, GraphicsCompatibilityService.ResolveLaunchPlan(GameProfileRegistry.RensaviaTdm).Arguments);
    }
}
