namespace DalraVan;

/// <summary>
/// Запрос к API с установленной версией
/// </summary>
/// <param name="InstalledVersion">Установленная версия</param>
internal sealed record InstalledVersionApiRequest(string InstalledVersion);
/// <summary>
/// Отчёт о ходе обновления
/// </summary>
/// <param name="Stage"> Получает фазу обновления</param>
/// <param name="DownloadedBytes">Какой размер текущего обновления загружен</param>
/// <param name="TotalBytes">Общий размер обновления в байтах</param>
/// <param name="CompletedFiles">Сколько файлов уже загружено</param>
/// <param name="TotalFiles">Общее число файлов обновления</param>
/// <param name="SpeedBytesPerSecond">Скорость загрузки в байтах в секунду</param>
/// <param name="CurrentFileName">Имя текущего файла</param>
public sealed record UpdateProgressReport(
    UpdateStage Stage,
    long DownloadedBytes,
    long TotalBytes,
    int CompletedFiles,
    int TotalFiles,
    double SpeedBytesPerSecond = 0,
    string? CurrentFileName = null
);

public enum UpdateStage
{
    Downloading,
    VerifyingStaged,
    Installing,
    Finalizing
}
