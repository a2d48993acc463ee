namespace MerkezKontrol.Web.Services;

/// <summary>Ürünün görünen adı (sayfa başlıkları).</summary>
public static class UrunAdi
{
    public const string Adi = "Talvirio";
}
