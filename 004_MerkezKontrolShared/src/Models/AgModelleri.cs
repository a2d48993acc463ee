namespace MerkezKontrol.Shared.Models;

/// <summary>Ağ haritasında bir kutu (switch, yazıcı, bilgisayar, bölüm...).</summary>
public sealed class AgDugumDto
{
    public string Id { get; set; } = "";
    public string Ad { get; set; } = "";
    public string Ip { get; set; } = "";
    /// <summary>"switch", "bolum", ...</summary>
    public string Tur { get; set; } = "";
    public bool Omurga { get; set; }
    public bool Yonetilen { get; set; }
    public bool? Cevrimici { get; set; }
    public bool Taranmadi { get; set; }
    public string Model { get; set; } = "";
    public string Konum { get; set; } = "";
    public string Grup { get; set; } = "";
    public bool GrupElle { get; set; }
    public string Aciklama { get; set; } = "";
    public int? TesisId { get; set; }
    public DateTimeOffset? SonTarama { get; set; }
    public string SwitchIp { get; set; } = "";
    public int? CihazId { get; set; }
    public int PortSayisi { get; set; }
    public int DoluPort { get; set; }
    public int UcSayisi { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
}

/// <summary>İki kutu arasındaki bağlantı.</summary>
public sealed class AgKenarDto
{
    public string A { get; set; } = "";
    public string APort { get; set; } = "";
    public string B { get; set; } = "";
    public string BPort { get; set; } = "";
    public string Hiz { get; set; } = "";
    /// <summary>"Up" / "Down".</summary>
    public string Durum { get; set; } = "";
    public long Hata { get; set; }
    /// <summary>"elle", "mac", ...</summary>
    public string Kaynak { get; set; } = "";
    public bool Tahmini { get; set; }
    public int? ElleId { get; set; }
}

/// <summary>Switch portunda görülen uç cihaz.</summary>
public sealed class AgPortCihazDto
{
    public string Ad { get; set; } = "";
    public string Ip { get; set; } = "";
    public string Tur { get; set; } = "";
    public bool Cevrimici { get; set; }
    public string AgentId { get; set; } = "";
    public string Kullanici { get; set; } = "";
    public string? Mac { get; set; }
}

/// <summary>Haritada arama sonucu: cihazın bağlı olduğu switch ve port.</summary>
public sealed class AgBulDto
{
    public string DugumId { get; set; } = "";
    public string SwitchIp { get; set; } = "";
    public string SwitchAd { get; set; } = "";
    public int PortNo { get; set; }
    public string Port { get; set; } = "";
    public int Vlan { get; set; }
    public string Hiz { get; set; } = "";
    public string Ad { get; set; } = "";
    public string Ip { get; set; } = "";
    public string Mac { get; set; } = "";
    public string Model { get; set; } = "";
    public string Tur { get; set; } = "";
    public string Kullanici { get; set; } = "";
    public string Not { get; set; } = "";
}

/// <summary>Harita kutu konumu anahtarları.</summary>
public static class AgHaritaAnahtari
{
    /// <summary>
    /// Grup kutusunun anahtarı: aynı tesisteki aynı adlı (büyük/küçük harf ve Türkçe harf farkı gözetmeden) grup tek kutu;
    /// farklı tesislerin aynı adlı grupları ayrı kutu. Grup adı boşsa "" (gruba girmez).
    /// </summary>
    public static string Grup(int? tesisId, string? grup)
    {
        var g = AramaMetni.Normalle(grup);
        return g.Length == 0 ? "" : $"grup:{tesisId?.ToString() ?? "-"}:{g}";
    }
}
