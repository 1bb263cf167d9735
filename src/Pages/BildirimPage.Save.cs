/*
 * Saves a notification built from the page's form, either only into the local database for later
 * sending or also straight to the server through the API service. In both paths the entity is
 * written locally first, and the sync service's history entry is upserted after each local save.
 * After an API reply, the local row and the history are updated to the server or error state. Any
 * exception hides the loading indicator and shows its message on the page instead of leaving the
 * page.
 */
using SydeVex.Mobil.Data;
using SydeVex.Mobil.Services;
using Microsoft.EntityFrameworkCore;

namespace SydeVex.Mobil.Pages;

public partial class BildirimPage : ContentPage
{
    private async Task SaveBildirimAsync(bool sendToServer)
    {
        // Clears any earlier message first, then stops with no database or network work when the
        // form fails validation.
        HideError();
        if (!ValidateForm()) return;

        var bildirim = BuildBildirimFromForm();

        try
        {
            if (sendToServer)
            {
                ShowLoading("Gönderiliyor...");

                // The context stays open for the whole send, so the entity added here is still
                // tracked when it is updated after the API reply.
                await using var db = await _dbFactory.CreateDbContextAsync();

                // The row is stored before the request, so it is kept locally even if the call
                // fails or throws; its history is marked as waiting in the meantime.
                db.BildirimIslemKayitlari.Add(bildirim);
                await db.SaveChangesAsync();

                await _syncService.UpsertBildirimGecmisiFromLocalAsync(bildirim, null, bildirim.YeniKunyeNo, SyncStatus.Bekliyor.ToString());

                // Copies the local entity field by field; UniqueId lets the server's reply be tied
                // back to this same local record.
                var request = new BildirimKaydetRequest
                {
                    UniqueId = bildirim.UniqueId,
                    BildirimTuru = bildirim.BildirimTuru,
                    KisiSifat = bildirim.KisiSifat,
                    ReferansBildirimKunyeNo = bildirim.ReferansBildirimKunyeNo,
                    MalinKodNo = bildirim.MalinKodNo,
                    MalinCinsiId = bildirim.MalinCinsiId,
                    UretimSekli = bildirim.UretimSekli,
                    MiktarBirimId = bildirim.MiktarBirimId,
                    MalinMiktari = bildirim.MalinMiktari,
                    MalinSatisFiyat = bildirim.MalinSatisFiyat,
                    MalinNiteligi = bildirim.MalinNiteligi,
                    UretimIlId = bildirim.UretimIlId,
                    UretimIlceId = bildirim.UretimIlceId,
                    UretimBeldeId = bildirim.UretimBeldeId,
                    GelenUlkeId = bildirim.GelenUlkeId,
                    AnalizeGonderilecekMi = bildirim.AnalizeGonderilecekMi,
                    GidecekYerIsletmeTuruId = bildirim.GidecekYerIsletmeTuruId,
                    GidecekIsyeriId = bildirim.GidecekIsyeriId,
                    GidecekUlkeId = bildirim.GidecekUlkeId,
                    GidecekYerIlId = bildirim.GidecekYerIlId,
                    GidecekYerIlceId = bildirim.GidecekYerIlceId,
                    GidecekYerBeldeId = bildirim.GidecekYerBeldeId,
                    BelgeNo = bildirim.BelgeNo,
                    BelgeTipi = bildirim.BelgeTipi,
                    AracPlakaNo = bildirim.AracPlakaNo,
                    IkinciKisiTcKimlikVergiNo = bildirim.IkinciKisiTcKimlikVergiNo,
                    IkinciKisiAdSoyad = bildirim.IkinciKisiAdSoyad,
                    IkinciKisiEposta = bildirim.IkinciKisiEposta,
                    IkinciKisiCepTel = bildirim.IkinciKisiCepTel,
                    IkinciKisiSifat = bildirim.IkinciKisiSifat,
                    IkinciKisiYurtDisiMi = bildirim.IkinciKisiYurtDisiMi
                };
                var response = await _apiService.SaveBildirimAsync(request);

                // A reply that is not successful is not thrown; it is kept on the row as an error
                // status with the server's message.
                if (response.Success)
                {
                    bildirim.SyncStatus = SyncStatus.Sunucuda;
                    bildirim.SunucuBildirimId = response.BildirimId;
                    // Overwrites the locally held number only when the server returned one;
                    // otherwise the earlier value stays.
                    if (response.KunyeNo.HasValue) bildirim.YeniKunyeNo = response.KunyeNo;
                    db.BildirimIslemKayitlari.Update(bildirim);
                    await db.SaveChangesAsync();

                    // The history takes the server id, number and the status text exactly as the
                    // reply gives them.
                    await _syncService.UpsertBildirimGecmisiFromLocalAsync(bildirim, response.BildirimId, response.KunyeNo, response.SyncStatus);

                    HideLoading();
                    await _dialogService.ShowAsync("Başarılı", response.Message, "Tamam", DialogKind.Success);
                    await Shell.Current.GoToAsync("//MainPage");
                }
                else
                {
                    bildirim.SyncStatus = SyncStatus.Hata;
                    bildirim.HataMesaji = response.Message;
                    db.BildirimIslemKayitlari.Update(bildirim);
                    await db.SaveChangesAsync();

                    // The page stays open here so the user can see the error and correct the form.
                    await _syncService.UpsertBildirimGecmisiFromLocalAsync(bildirim, response.BildirimId, response.KunyeNo, SyncStatus.Hata.ToString(), response.Message);

                    HideLoading();
                    ShowError($"Sunucu hatası: {response.Message}");
                }
            }
            else
            {
                ShowLoading("Kaydediliyor...");

                // The waiting status is what marks the row for a later automatic send.
                bildirim.SyncStatus = SyncStatus.Bekliyor;
                await using var db = await _dbFactory.CreateDbContextAsync();
                db.BildirimIslemKayitlari.Add(bildirim);
                await db.SaveChangesAsync();

                // No server id or number exists yet, so both are passed as null.
                await _syncService.UpsertBildirimGecmisiFromLocalAsync(bildirim, null, null, SyncStatus.Bekliyor.ToString());

                HideLoading();
                await _dialogService.ShowAsync("Başarılı", "Bildirim kaydedildi. İnternet olduğunda otomatik olarak sunucuya gönderilecektir.", "Tamam", DialogKind.Success);
                await Shell.Current.GoToAsync("//MainPage", false);
            }
        }
        catch (Exception ex)
        {
            // The row may already be saved when this runs, since the local write comes before the
            // network call.
            HideLoading();
            ShowError($"Hata: {ex.Message}");
        }
    }
}
