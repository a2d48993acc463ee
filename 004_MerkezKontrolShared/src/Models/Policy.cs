using System.Text.Json.Serialization;

namespace MerkezKontrol.Shared.Models;

/// <summary>USB politika yükü — merkez → ajan.</summary>
public sealed class UsbPolitikaPayload
{
    public string Mod { get; set; } = "serbest";

    public bool TelefonDahil { get; set; } = true;

    public bool CdDahil { get; set; }

    /// <summary>Geçici izin bitişi; null = süresiz.</summary>
    public DateTimeOffset? GeciciIzinBitisi { get; set; }

    public string Kaynak { get; set; } = "merkez";
    public string Mesaj { get; set; } = "";
    public string Surum { get; set; } = "";
}

/// <summary>Uygulama engeli listesi — merkez → ajan.</summary>
public sealed class UygulamaEngelPayload
{
    /// <summary>Engellenecek programların dosya adları.</summary>
    public List<string> Programlar { get; set; } = [];
    /// <summary>Engellenecek mağaza paketlerinin desenleri.</summary>
    public List<string> Paketler { get; set; } = [];
    public string Mesaj { get; set; } = "";
    public string Surum { get; set; } = "";
}

/// <summary>Ajanın engelli bir programın başlatılmasını engellediği bir olay.</summary>
public sealed class UygulamaEngelOlayi
{
    public DateTimeOffset Zaman { get; set; }
    public string Program { get; set; } = "";
    /// <summary>Oturum sahibi kullanıcı adı; bilinemediyse boş.</summary>
    public string Kullanici { get; set; } = "";
    /// <summary>Engelleme yöntemi.</summary>
    public string Yontem { get; set; } = "engellendi";
}

/// <summary>Ajanın merkeze gönderdiği toplu engel olay yükü.</summary>
public sealed class UygulamaEngelOlayPaketi
{
    public string AgentId { get; set; } = "";
    public List<UygulamaEngelOlayi> Olaylar { get; set; } = [];
}
