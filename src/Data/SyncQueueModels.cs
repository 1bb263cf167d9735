/*
 * Sync states kept with local records, with their numeric values fixed explicitly from 0 to 3.
 */
namespace SydeVex.Mobil.Data;

public enum SyncStatus
{
    Bekliyor = 0,
    Sunucuda = 1,
    Tamamlandi = 2,
    Hata = 3
}
