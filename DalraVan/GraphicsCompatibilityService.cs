using System.Collections.Generic;

namespace DalraVan;

internal static class GraphicsCompatibilityService
{
    /// <summary>
    /// Checks run in order and the first failing one decides, so the returned Reason names only
    /// that check; every failure leads to the compatibility plan.
    /// </summary>
    internal static GraphicsLaunchPlan ResolveLaunchPlan(GameProfile profile, HardwareGraphicsInfo? hardware = null)
    {
        ArgumentNullException.ThrowIfNull(profile);
        // Detection runs only when the caller passes no hardware info.
        var hw = hardware ?? HardwareGraphicsDetector.Shared.Detect();
        var gfx = profile.EffectiveGraphicsProfile;

        // 1. Donanım tespiti başarısızsa güvenli uyumluluk profili
        if (!hw.IsDetectionSucceeded)
        {
            return BuildCompatibilityPlan(gfx, hw, "Donanım bilgisi okunamadı; güvenli uyumluluk profili seçildi.");
        }

        // 2. Yazılım (software adapter) adapter -> uyumluluk profili
        if (hw.IsSoftwareAdapter)
        {
            return BuildCompatibilityPlan(gfx, hw, $"Yazılım grafik bağdaştırıcısı algılandı ({hw.AdapterName}); güvenli uyumluluk profili seçildi.");
        }

        // 3. D3D11 yetenek kontrolü
        if (!hw.SupportsD3D11)
        {
            return BuildCompatibilityPlan(gfx, hw, $"D3D11 donanım desteği doğrulanamadı ({hw.AdapterName}); güvenli uyumluluk profili seçildi.");
        }

        // 4. Feature Level ve VRAM kontrolü (Optimal eşiği)
        if (hw.MaxD3D11FeatureLevel < gfx.MinimumOptimalFeatureLevel)
        {
            return BuildCompatibilityPlan(gfx, hw, $"Feature level ({hw.MaxD3D11FeatureLevel}) eşik değerinin ({gfx.MinimumOptimalFeatureLevel}) altında; uyumluluk profili seçildi.");
        }

        if (hw.DedicatedVideoMemoryMb < gfx.MinimumOptimalVramMb)
        {
            return BuildCompatibilityPlan(gfx, hw, $"Ayrılmış grafik belleği ({hw.DedicatedVideoMemoryMb} MB < {gfx.MinimumOptimalVramMb} MB) düşük; uyumluluk profili seçildi.");
        }

        // 5. Optimal için D3D12 zorunluluğu
        if (gfx.RequireD3D12ForOptimal && !hw.SupportsD3D12)
        {
            return BuildCompatibilityPlan(gfx, hw, $"Önerilen D3D12 desteği bulunamadı ({hw.AdapterName}); D3D11 uyumluluk profili seçildi.");
        }

        // 6. Optimal D3D12/D3D11 planı oluştur
        return BuildOptimalPlan(gfx, hw);
    }

    private static GraphicsLaunchPlan BuildOptimalPlan(GameGraphicsProfile gfx, HardwareGraphicsInfo hw)
    {
        var selectedApi = SelectOptimalApi(gfx, hw);
        var args = new List<string>();

        // An API flag is added only when the choice differs from the game's built-in default, so a
        // default or None choice adds none.
        if (selectedApi != gfx.BuiltInDefaultApi)
        {
            if (selectedApi == GraphicsApi.D3D12) args.Add("-force-d3d12");
            else if (selectedApi == GraphicsApi.D3D11) args.Add("-force-d3d11");
        }

        // Native çözünürlüğü Fullscreen olarak zorla
        var targetW = hw.NativeScreenWidth > 0 ? hw.NativeScreenWidth : hw.CurrentScreenWidth;
        var targetH = hw.NativeScreenHeight > 0 ? hw.NativeScreenHeight : hw.CurrentScreenHeight;

        // If both sizes are unknown, no resolution arguments are added, yet the plan still reports
        // Fullscreen true with a 0 target.
        if (gfx.ForceNativeResolutionInOptimal && targetW > 0 && targetH > 0)
        {
            args.Add("-screen-fullscreen");
            args.Add("1");
            args.Add("-screen-width");
            args.Add(targetW.ToString());
            args.Add("-screen-height");
            args.Add(targetH.ToString());
        }

        return new GraphicsLaunchPlan(
            Tier: GraphicsCompatibilityTier.Optimal,
            SelectedApi: selectedApi,
            TargetWidth: targetW,
            TargetHeight: targetH,
            Fullscreen: true,
            Arguments: args,
            Reason: $"Güçlü ve uyumlu GPU algılandı ({hw.VendorName} {hw.AdapterName}, {hw.DedicatedVideoMemoryMb} MB VRAM).");
    }

    private static GraphicsLaunchPlan BuildCompatibilityPlan(GameGraphicsProfile gfx, HardwareGraphicsInfo hw, string reason)
    {
        var args = new List<string>();
        var api = GraphicsApi.None;

        // When detection failed, SupportsD3D11 cannot be relied on, so D3D11 is still forced if
        // the game supports it; otherwise the API stays None and no API flag is added.
        if (gfx.SupportedApis.HasFlag(GraphicsApiSupport.D3D11) && (hw.SupportsD3D11 || !hw.IsDetectionSucceeded))
        {
            api = GraphicsApi.D3D11;
            args.Add("-force-d3d11");
        }

        // Resolution arguments are always written here, whatever the hardware reports.
        args.Add("-screen-fullscreen");
        args.Add(gfx.CompatibilityFullscreen ? "1" : "0");
        args.Add("-screen-width");
        args.Add(gfx.CompatibilityWidth.ToString());
        args.Add("-screen-height");
        args.Add(gfx.CompatibilityHeight.ToString());

        return new GraphicsLaunchPlan(
            Tier: GraphicsCompatibilityTier.Compatibility,
            SelectedApi: api,
            TargetWidth: gfx.CompatibilityWidth,
            TargetHeight: gfx.CompatibilityHeight,
            Fullscreen: gfx.CompatibilityFullscreen,
            Arguments: args,
            Reason: reason);
    }

    private static GraphicsApi SelectOptimalApi(GameGraphicsProfile gfx, HardwareGraphicsInfo hw)
    {
        // Eğer preferred API D3D12 ise ve GPU destekliyorsa D3D12
        if (gfx.PreferredApi == GraphicsApi.D3D12 &&
            gfx.SupportedApis.HasFlag(GraphicsApiSupport.D3D12) &&
            hw.SupportsD3D12)
        {
            return GraphicsApi.D3D12;
        }

        // Aksi halde destekleniyorsa D3D11
        if (gfx.SupportedApis.HasFlag(GraphicsApiSupport.D3D11) && hw.SupportsD3D11)
        {
            return GraphicsApi.D3D11;
        }

        // Reached when neither API is both supported by the game and by the hardware.
        return gfx.BuiltInDefaultApi;
    }
}

/// <summary>
/// Launcher tarafından seçilen nihai grafik başlatma planı.
/// </summary>
internal sealed record GraphicsLaunchPlan(
    GraphicsCompatibilityTier Tier,
    GraphicsApi SelectedApi,
    int TargetWidth,
    int TargetHeight,
    bool Fullscreen,
    IReadOnlyList<string> Arguments,
    string Reason);

internal enum GraphicsCompatibilityTier
{
    Optimal,
    Compatibility
}
