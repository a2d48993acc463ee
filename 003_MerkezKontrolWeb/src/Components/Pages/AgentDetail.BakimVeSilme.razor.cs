using MerkezKontrol.Shared;
using MerkezKontrol.Shared.Models;
using MerkezKontrol.Web.Components;
using MerkezKontrol.Web.Services;
using Microsoft.AspNetCore.Components;
using System.Threading.Tasks;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.JSInterop;

namespace MerkezKontrol.Web.Components.Pages;

public partial class AgentDetail : ComponentBase, IAsyncDisposable
{
    private bool _bakimda;

    /// <summary>Bakım modunu açar/kapatır (PUT …/maintenance tersine çevirir); yeni durum yanıttan okunur.</summary>
    private async Task BakimModuDegistir() {
        try {
            var yanit = await ApiYanit.Dogrula(ApiClient.Create().PutAsync($"api/Agents/{Uri.EscapeDataString(AgentId)}/maintenance", null));
            _bakimda = (await yanit.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("isMaintenance").GetBoolean();
        }
        catch (Exception ex) { Bildirim.Hata(HataCevirici.Turkce(ex)); }
    }

    /// <summary>
    /// Deletes only when the typed confirmation equals the machine name, or the id when no agent is
    /// loaded; connected machines get a remove command, others a direct delete.
    /// </summary>
    private async Task DeleteAgent() {
        if (_deleteConfirmText != (_agent?.MachineName ?? AgentId)) return;
        _deleteInProgress = true;
        _deleteError = "";
        StateHasChanged();
        try {
            var http = ApiClient.Create();
            HttpResponseMessage response;
            string successMsg;
            // A connected machine is sent a remove command instead of being deleted, so the record
            // is only removed once the machine disconnects.
            if (_agent != null && MerkezKontrol.Shared.Models.AgentDurumu.Bagli(_agent.Status)) {
                // The remove command waits on the machine, so it gets a longer timeout than the
                // default.
                http.Timeout = TimeSpan.FromSeconds(30);
                response = await http.PostAsJsonAsync("api/Agents/bulk-remove", new { AgentIds = new[] { AgentId } });
                successMsg = "Kaldırma komutu makineye gönderildi. Makine bağlantıyı kesince kaydı kendiliğinden silinecek (en çok birkaç dakika). Kaldırılamazsa kayıt korunur ve makine listede kalır.";
            } else {
                // The id is escaped so characters like '/' stay inside one path segment.
                response = await http.DeleteAsync("api/Agents/" + Uri.EscapeDataString(AgentId) + "/record");
                successMsg = "";
            }

            if (response.IsSuccessStatusCode) {
                // Falls back to the id when the name is blank or the agent never loaded.
                var label = string.IsNullOrWhiteSpace(_agent?.MachineName) ? AgentId : _agent!.MachineName;
                Bildirim.Basari((string.IsNullOrEmpty(successMsg)) ? $"\"{label}\" kaydı panelden silindi." : $"\"{label}\": {successMsg}");
                // Silinen ajana bagli acik basliklari da kapat: agent artik yok, sekme bos
                // bir detay sayfasinda kalmasin. Bu sekme de AgentId'si silinen bir detay
                // sekmesiydi -> bos kaldiysa ana listeye don.
                foreach (var sid in new[] { "detay", "uzak", "dosya" })
                    Oturumlar.RemoveSession($"{AgentId}:{sid}");
                // Returns to the list only when no tabs remain and this page is still an agent
                // route.
                if (!Oturumlar.HasSessions && Navigation.Uri.Contains("/agent/", StringComparison.OrdinalIgnoreCase))
                    Navigation.NavigateTo("/", forceLoad: false);
            } else {
                var err = await response.Content.ReadAsStringAsync();
                _deleteError = $"Silme başarısız: {response.StatusCode} — {err}";
            }
        }
        catch (Exception ex) { _deleteError = "Hata: " + HataCevirici.Turkce(ex); }
        // Runs on success, failure and exception alike so the button is always re-enabled.
        _deleteInProgress = false;
        StateHasChanged();
    }
}
