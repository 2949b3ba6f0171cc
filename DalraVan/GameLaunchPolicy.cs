namespace DalraVan;

internal static class GameLaunchPolicy
{
    /// <summary>
    /// True only for an active game whose entry is allowed and that has no mandatory update still
    /// needed. A value the server left out counts against launching.
    /// </summary>
    internal static bool CanLaunch(bool? aktif, bool? oyunaGirisIzni, bool? zorunluGuncelleme, bool? guncellemeGerekli)
        => aktif == true && oyunaGirisIzni == true && !(zorunluGuncelleme == true && guncellemeGerekli == true);
}
