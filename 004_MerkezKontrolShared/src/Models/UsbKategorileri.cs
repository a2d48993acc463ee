/*
 * Maps a device to one of the category strings below by checking four sources in a fixed order:
 * the device ID prefix, then the exact service name, then the PnP class, then keywords in the
 * device name. The first match wins, so an earlier source overrides any later one. If nothing
 * matches, the result is Diger. PolitikaKapsamindaMi then tells callers whether a category is one
 * of the three that the USB policy manages. There is no shared state, so both methods can be
 * called in any order.
 */
namespace MerkezKontrol.Shared.Models;

/// <summary>
/// USB cihaz kategorileri. <see cref="Bul"/> aygıt kimliğini, Windows servis adını, PnP sınıfını ve aygıt adı
/// göstergelerini sırayla değerlendirir.
/// </summary>
public static class UsbKategorileri
{
    /// <summary>
    /// PolitikaKapsamindaMi compares these strings with ==, so changing the text of Depolama,
    /// TasinabilirCihaz or OpticSurucu changes which stored categories count as policy-governed.
    /// </summary>
    public const string Depolama = "Depolama";
    public const string TasinabilirCihaz = "Telefon/Kamera";
    public const string OpticSurucu = "CD/DVD";
    public const string EImza = "E-imza/Akıllı kart";
    public const string Yazici = "Yazıcı";
    public const string Tarayici = "Tarayıcı";
    public const string SeriPort = "Seri port (COM)";
    public const string GirisAygiti = "Klavye/Fare/Barkod okuyucu";
    public const string Ag = "Ağ";
    public const string Ses = "Ses/Görüntü";
    public const string Diger = "Diğer";

    /// <summary>
    /// USB politikasının yönettiği kategoriler: depolama, taşınabilir cihaz ve optik sürücü.
    /// </summary>
    public static bool PolitikaKapsamindaMi(string kategori)
        => kategori == Depolama || kategori == TasinabilirCihaz || kategori == OpticSurucu;

    /// <summary>
    /// Cihazı kategoriye eşler; bilinemezse <see cref="Diger"/> döner.
    /// </summary>
    public static string Bul(string? pnpClass, string? service, string? ad = null, string? deviceId = null)
    {
        // Null arguments become empty strings, so every later check simply fails instead of
        // throwing. Service and class are trimmed for exact comparison; name and ID are only
        // lower-cased because they are searched by substring.
        var svc = (service ?? "").Trim().ToLowerInvariant();
        var cls = (pnpClass ?? "").Trim().ToLowerInvariant();
        var metin = (ad ?? "").ToLowerInvariant();
        var hwId = (deviceId ?? "").ToLowerInvariant();

        // Aygıt kimliği önekleri
        if (hwId.StartsWith("usbstor\\") || hwId.Contains("\\usbstor\\")) return Depolama;
        // ID prefixes are checked before the service name. For example, ID "hid\..." with service
        // "usbstor" returns GirisAygiti, not Depolama.
        if (hwId.StartsWith("storage\\volume") || hwId.StartsWith("swd\\wpdbusenum")) return Depolama;
        if (hwId.StartsWith("sd\\") || hwId.StartsWith("sdbus\\")) return Depolama; // kart okuyucu & SD
        if (hwId.StartsWith("usbprint\\")) return Yazici;
        if (hwId.StartsWith("hid\\")) return GirisAygiti;
        if (hwId.StartsWith("scfilter\\") || hwId.Contains("smartcardreader")) return EImza;

        // Service adı
        if (svc is "usbstor" or "disk" or "sdbus" or "ufx01000") return Depolama;
        if (svc is "wudfwpdmtp" or "wudfwpdfs" or "wpdusb") return TasinabilirCihaz;
        if (svc == "cdrom") return OpticSurucu;
        if (svc is "usbprint" or "usbccgp_print") return Yazici;
        if (svc is "usbccid" or "scfilter" or "wudfusbccidriver" or "akisccid") return EImza;
        if (svc is "usbscan" or "wia") return Tarayici;
        if (svc is "usbser" or "serial" or "ftdibus" or "silabser" or "ch341ser") return SeriPort;

        // Sınıf
        switch (cls)
        {
            // When a generic "usb" class has no storage word in its name, the code breaks out of
            // the switch rather than returning. The name checks below then still run, so "Usb
            // Printer" becomes Yazici.
            case "usb": // jenerik USB sınıfı: yalnız ad depolama gösteriyorsa depolama sayılır
                if (metin.Contains("depolama") || metin.Contains("mass storage")) return Depolama;
                break;
            case "diskdrive":
            case "volume":
                return Depolama;
            case "wpd": return TasinabilirCihaz;
            case "cdrom": return OpticSurucu;
            case "smartcard" or "smartcardreader" or "smartcardfilter": return EImza;
            case "printer" or "printerqueue": return Yazici;
            case "image": return Tarayici;
            case "ports": return SeriPort;
            case "mouse" or "hidclass" or "keyboard": return GirisAygiti;
            case "net": return Ag;
            case "camera" or "media" or "audioendpoint": return Ses;
        }

        // Aygıt adı göstergeleri
        if (metin.Contains("kart okuyucu") || metin.Contains("smart card") || metin.Contains("akis")
            || metin.Contains("e-imza") || metin.Contains("token"))
            return EImza;
        // The e-imza keywords are tested first, so a name containing both "token" and "printer"
        // returns EImza.
        if (metin.Contains("yazıcı") || metin.Contains("printer") || metin.Contains("zebra") || metin.Contains("tsc "))
            return Yazici;
        if (metin.Contains("tarayıcı") || metin.Contains("scanner")) return Tarayici;
        if (metin.Contains("giriş aygıtı") || metin.Contains("klavye") || metin.Contains("fare")
            || metin.Contains("keyboard") || metin.Contains("mouse"))
            return GirisAygiti;
        // Bilinen depolama adı göstergeleri
        if (new[] { "flash", "mass storage", "disk", "birim", "volume", "datatraveler", "cruzer", "jetflash", "udisk",
                    "esd-usb", "memory stick", "sd card", "kart okuyucusu", "card reader", "depolama", "storage" }
            .Any(iz => metin.Contains(iz)))
            return Depolama;

        // This is also the result when every input is null or empty, as in Bul(null, null).
        return Diger;
    }
}
