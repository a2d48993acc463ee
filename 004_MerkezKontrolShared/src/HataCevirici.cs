/*
 * Turns raw exception and error text, mostly English .NET, network, MySQL, SignalR and directory
 * messages, into short Turkish explanations for staff. The exception overload first unwraps a
 * limited chain of wrapper exceptions, then hands the message to the string overload. That
 * overload strips the SignalR server-invocation wrapper and recurses on what it wrapped. It
 * returns text that already looks Turkish unchanged, then tries the ordered pattern table where
 * the first substring hit wins. Anything unrecognised gets a generic sentence plus the raw text,
 * flattened to one line and cut to 300 characters.
 */
namespace MerkezKontrol.Shared;

using System.Text.RegularExpressions;

/// <summary>
/// Hata metnini personele (Türkçe) çevirir. Paketlerin başarısız dönüşü çoğunlukla
/// ham .NET hatasıdır ("No such host is known", "SSL ... certificate", "timeout"…);
/// personele bu sözcükler bir şey ifade etmez. Tanınan kalıpları Türkçe açıklamaya
/// çevirir; tanınmayanlarda genel bir açıklamanın ardına kısaltılmış ham metin eklenir.
/// </summary>
public static class HataCevirici
{
    /// <summary>
    /// Bilinen sarıcı hataların (DbUpdateException, AggregateException…) altındaki
    /// iç hatayı alıp çevirir.
    /// </summary>
    public static string Turkce(this System.Exception ex)
    {
        // A null exception gets the same fallback as an empty message in the string overload.
        if (ex == null) return "Bilinmeyen hata.";
        // Only the message of the innermost meaningful exception is translated; the outer
        // wrapper's own message and the stack trace are dropped.
        return Turkce(EnAnlamliIc(ex).Message);
    }

    /// <summary>Sunucudan gelen veya paket içinde üretilen hata/çıktı metni için.</summary>
    public static string Turkce(string metin)
    {
        // Null becomes empty and surrounding whitespace is removed, so a message of only spaces or
        // line breaks counts as empty on the next line.
        var m = (metin ?? "").Trim();
        // Returns the same fallback as a null exception, so callers see one wording for both
        // cases.
        if (m.Length == 0) return "Bilinmeyen hata.";

        // SignalR sunucu hatasını istemciye çekerken sardığı kalıp:
        // "An unexpected error occurred invoking 'X' on the server. HubException: GERÇEK NEDEN"
        // ya da "An unexpected error occurred invoking 'X' on the server." (mesajsız)
        var sarici = SignalRSarmal.Match(m);
        // The regex is anchored at both ends and runs with Singleline, so the inner text may span
        // several lines but the wrapper phrase must start the message.
        if (sarici.Success)
        {
            // The inner group is everything after the wrapper's closing period and any whitespace;
            // it may be empty when the server sent no detail.
            var ic = sarici.Groups["ic"].Value.Trim();
            // Zincirde birden fazla kez sarılmış olabilir: en içteki gerçek nedeni al.
            var son = ic.LastIndexOf("HubException: ", System.StringComparison.Ordinal);
            // Cutting after the last "HubException: " keeps only the innermost cause. For example
            // "HubException: HubException: Duplicate entry 'x'" becomes "Duplicate entry 'x'".
            if (son >= 0) ic = ic[(son + "HubException: ".Length)..].Trim();
            // Recursing runs the unwrapped cause through the Turkish check and the pattern table,
            // and strips it again if it is itself wrapped.
            if (ic.Length > 0) return Turkce(ic);
            // Reached when nothing follows the wrapper. The invoked hub method name from the regex
            // is shown instead, and it can be empty if the quotes held nothing.
            return $"Sunucu bu isteği işleyemedi ({sarici.Groups["metot"].Value}). "
                 + "Ayrıntı sunucu günlüğünde.";
        }

        // Zaten Türkçe ("Bulunamadı", "Yetkiniz yok"…); olduğu gibi bırakılır.
        if (TurkceMi(m)) return m;

        // Matching is a case-insensitive substring test in table order, so the first listed hit
        // decides. For example "Access to the path 'C:\a.txt' is denied." stops at "Access to the
        // path" and never reaches the broader "is denied" entry, so a specific pattern must sit
        // above any broader one it contains.
        foreach (var (kalip, tr) in Kaliplar)
            if (m.Contains(kalip, System.StringComparison.OrdinalIgnoreCase)) return tr;

        // Tanınmayan hata: genel açıklama ve kısaltılmış ham metin.
        return "İşlem tamamlanamadı. Teknik ayrıntı: " + Kirp(m, 300);
    }

    // ----------------------------- yardımcılar -----------------------------

    private static readonly Regex SignalRSarmal = new(
        @"^An unexpected error occurred invoking '(?<metot>[^']*)' on the server\.\s*(?<ic>.*)$",
        RegexOptions.Compiled | RegexOptions.Singleline);

    /// <summary>
    /// Türkçe harfler veya sık Türkçe kelimeler varsa metin zaten personele
    /// göre hazırlanmıştır.
    /// </summary>
    private static bool TurkceMi(string metin)
    {
        // Any one of these upper- or lower-case Turkish letters anywhere in the text is enough to
        // treat it as already written for staff.
        const string harfler = "çğıöşüÇĞİÖŞÜ";
        // This check runs before the pattern table in Turkce. A mixed message containing one
        // Turkish letter is therefore returned unchanged even if it also holds a known English
        // phrase.
        for (int i = 0; i < harfler.Length; i++)
            if (metin.Contains(harfler[i])) return true;

        // Word hints are matched as case-insensitive substrings, so "Hata:" or "KAYIT" also count.
        // A short hint can also match inside a longer unrelated word.
        foreach (var k in TurkceKelimeler)
            if (metin.Contains(k, System.StringComparison.OrdinalIgnoreCase)) return true;

        // Reaching here lets the caller fall through to the English pattern table.
        return false;
    }

    /// <summary>
    /// DbUpdateException/AggregateException gibi sarıcıların altındaki gerçek hatayı bulur.
    /// </summary>
    private static System.Exception EnAnlamliIc(System.Exception ex)
    {
        // Unwrapping starts from the exception itself, so an exception with no inner one is
        // returned as is.
        var e = ex;
        // Counts how many unwrap steps have been taken, capping the walk so a long chain cannot
        // loop on indefinitely.
        int derinlik = 0;
        // The post-increment allows at most five unwrap steps: the test passes while the counter
        // reads 0 to 4 and fails once it reads 5.
        while (e.InnerException != null && derinlik++ < 5)
        {
            // Only the simple type name is compared, so a listed name matches whatever namespace
            // it comes from. A subclass with a different name is not unwrapped.
            var tur = e.GetType().Name;
            // Only these wrapper types are peeled off, and the walk stops at the first other type.
            // For example an AggregateException holding an HttpRequestException holding a
            // SocketException ends at the SocketException after two steps.
            if (tur is "DbUpdateException" or "AggregateException" or "TargetInvocationException"
                    or "InvalidOperationException" or "HttpRequestException" or "TypeInitializationException")
                e = e.InnerException;
            else break;
        }
        // Either the first non-wrapper exception, one with no inner exception, or wherever the
        // five-step limit stopped.
        return e;
    }

    /// <summary>
    /// Flattens text to a single line for the technical-detail suffix. A non-negative limit is
    /// assumed by the range slice.
    /// </summary>
    private static string Kirp(string metin, int enFazla)
    {
        // Carriage returns and line feeds become spaces before trimming, so a multi-line
        // stack-like message reads as one line.
        var t = metin.Replace("\r", " ").Replace("\n", " ").Trim();
        while (t.Contains("  ")) t = t.Replace("  ", " ");
        // Text longer than the limit keeps its first enFazla characters plus an ellipsis. A
        // 350-character message with a limit of 300 becomes 300 characters followed by "…".
        return t.Length <= enFazla ? t : t[..enFazla] + "…";
    }

    /// <summary>
    /// Sıra önemli: ilk eşleşen kalıp kullanılır. Eşleşme büyük/küçük harf duyarsızdır.
    /// Bilinen ham .NET/istemci hatalarının özeti; sunucu çıktısında zaten Türkçe
    /// metin varsa olduğu gibi kalır.
    /// </summary>
    private static readonly (string kalip, string tr)[] Kaliplar =
    {
        // ---- Ağ / bağlantı ----
        ("No such host is known", "Sunucu adı çözümlenemedi (DNS). Adres yanlış ya da DNS sunucusuna ulaşılamıyor."),
        ("Name or service not known", "Sunucu adı çözümlenemedi (DNS). Adres yanlış ya da DNS sunucusuna ulaşılamıyor."),
        ("actively refused", "Hedef makine bağlantıyı reddetti: hizmet çalışmıyor ya da port kapalı."),
        ("Connection refused", "Hedef makine bağlantıyı reddetti: hizmet çalışmıyor ya da port kapalı."),
        ("connection attempt failed because the connected party did not properly respond", "Hedef makineye ulaşılamadı: makine kapalı ya da güvenlik duvarı engelliyor."),
        ("The SSL connection could not be established", "Güvenli bağlantı (SSL) kurulamadı: sertifika güvenilmiyor ya da adı uyuşmuyor."),
        ("The remote certificate is invalid", "Sunucu sertifikası geçersiz: kök sertifika bu makinede tanınmıyor olabilir."),
        ("An error occurred while sending the request", "İstek sunucuya iletilemedi: sunucuya ulaşılamıyor."),
        ("The operation was canceled", "İşlem tamamlanamadan kesildi (zaman aşımı ya da bağlantı koptu)."),
        ("A task was canceled", "İşlem zaman aşımına uğradı ya da bağlantı koptu."),
        ("The operation has timed out", "İşlem zaman aşımına uğradı."),
        ("due to the configured HttpClient.Timeout", "Sunucu zamanında yanıt vermedi (zaman aşımı)."),
        ("The request was aborted", "İstek yarıda kesildi: bağlantı koptu."),
        ("Unable to read data from the transport connection", "Bağlantı koptu: veri okunamadı."),
        ("An existing connection was forcibly closed", "Bağlantı karşı taraftan kapatıldı."),

        // ---- Veritabanı (MySQL) ----
        ("Data too long for column", "Kaydedilecek metin, veritabanındaki alana sığmıyor (çok uzun)."),
        ("Unable to connect to any of the specified MySQL hosts", "Veritabanına bağlanılamadı: MySQL çalışmıyor ya da bağlantı bilgileri yanlış."),
        ("Access denied for user", "Veritabanı kullanıcı adı ya da şifresi yanlış."),
        ("Duplicate entry", "Bu kayıt zaten var (benzersiz olması gereken bir alan tekrarlanıyor)."),
        ("doesn't exist", "Veritabanında beklenen tablo/alan yok: güncelleme eksik uygulanmış olabilir."),
        ("Unknown column", "Veritabanında beklenen alan yok: güncelleme eksik uygulanmış olabilir."),
        ("Incorrect string value", "Kaydedilecek metin veritabanının karakter kümesine uymuyor."),
        ("Lock wait timeout exceeded", "Veritabanı kaydı başka bir işlem tarafından kilitli: biraz sonra tekrar deneyin."),
        ("Deadlock found", "Veritabanında iki işlem çakıştı: tekrar deneyin."),
        ("An error occurred while saving the entity changes", "Kayıt veritabanına yazılamadı."),
        ("Sequence contains no elements", "Beklenen kayıt bulunamadı."),

        // ---- Dosya / izin ----
        ("Access to the path", "Dosya yoluna erişim engellendi: yetki yok ya da dosya başka bir uygulamada açık."),
        ("Access is denied", "Erişim engellendi: yetki yok."),
        ("is denied", "Erişim engellendi: yetki yok."),
        ("Could not find file", "Dosya bulunamadı."),
        ("Could not find a part of the path", "Klasör yolu bulunamadı."),
        ("The system cannot find the file specified", "Belirtilen dosya bulunamadı."),
        ("The system cannot find the path specified", "Belirtilen klasör bulunamadı."),
        ("because it is being used by another process", "Dosya başka bir uygulama tarafından kullanılıyor."),
        ("There is not enough space on the disk", "Diskte yeterli alan yok."),
        ("The network path was not found", "Ağ yolu bulunamadı: paylaşım kapalı ya da makine erişilemez."),
        ("The network name cannot be found", "Ağ paylaşımı bulunamadı."),

        // ---- Kimlik / oturum ----
        ("The user name or password is incorrect", "Kullanıcı adı ya da şifre yanlış."),
        ("Logon failure", "Oturum açma başarısız: kullanıcı adı ya da şifre yanlış."),
        ("The specified network password is not correct", "Ağ şifresi yanlış."),
        ("The trust relationship between this workstation and the primary domain failed", "Makinenin etki alanı güven ilişkisi bozulmuş."),

        // ---- Biçim / tür (gönderilen JSON, sayı, değer) ----
        ("The JSON value could not be converted", "Gelen veri beklenen biçimde değil."),
        ("is not a valid JSON", "Gelen veri beklenen biçimde değil."),
        ("Input string was not in a correct format", "Girilen değer beklenen biçimde değil."),
        ("The input string", "Girilen değer beklenen biçimde değil."),
        ("Object reference not set to an instance of an object", "Beklenen bir değer boş geldi."),
        ("Index was out of range", "Beklenmeyen veri: liste sınırları dışına çıkıldı."),
        ("Collection was modified", "Liste işlem sırasında değişti: tekrar deneyin."),
        ("Cannot access a disposed object", "İşlem, kapatılmış bir bağlantı üzerinde sürdürülmeye çalışıldı."),
        ("Value cannot be null", "Zorunlu bir değer boş geldi."),
        ("Specified cast is not valid", "Veri türü uyuşmuyor."),
        ("Unable to cast object of type", "Veri türü uyuşmuyor."),
        ("DBNull", "Veritabanındaki bir alan boş: güncelleme eksik uygulanmış olabilir."),

        // ---- Sunucu (ajan/panel) yanıtları ----
        ("Method does not exist", "Sunucu bu komutu tanımıyor: sunucu sürümü ajandan/panelden eski."),
        ("Failed to invoke", "Çağrı sunucuya iletilemedi."),
        ("Invocation canceled due to the underlying connection being closed", "Bağlantı kapandığı için işlem tamamlanamadı."),
        ("not authorized", "Bu işlem için yetkiniz yok."),
        ("Unauthorized", "Oturum doğrulanamadı: yeniden giriş yapın."),
        ("Forbidden", "Bu işlem için yetkiniz yok."),
        ("Response status code does not indicate success", "Sunucu isteği reddetti."),
        ("One or more validation errors occurred", "Gönderilen bilgilerde eksik ya da geçersiz alan var."),
        ("Unsupported Media Type", "Sunucu bu dosya/içerik türünü kabul etmiyor."),
        ("Request Entity Too Large", "Gönderilen veri sunucunun kabul ettiği boyuttan büyük."),
        ("Method Not Allowed", "Bu adres bu işlemi kabul etmiyor."),
        ("Internal Server Error", "Sunucuda beklenmeyen bir hata oluştu. Ayrıntı sunucu günlüğünde."),
        ("Bad Request", "Sunucu isteği geçersiz buldu."),
        ("Service Unavailable", "Sunucu şu anda hizmet veremiyor."),
        ("Gateway Timeout", "Sunucu zamanında yanıt vermedi (ağ geçidi zaman aşımı)."),

        // ---- Active Directory (ajan taraması) ----
        ("The server could not be contacted", "Etki alanı (AD) sunucusuna ulaşılamadı: sunucu etki alanında değil ya da erişim yok."),
        ("The specified domain either does not exist or could not be contacted", "Belirtilen etki alanı bulunamadı ya da ulaşılamadı."),
        ("server is not operational", "Dizin (AD) sunucusu yanıt vermiyor."),
        ("A referral was returned from the server", "Dizin sorgusu başka bir sunucuya yönlendirildi: aranan yol bu etki alanında değil."),
        ("There is no such object on the server", "Dizinde böyle bir kayıt yok (AD yolu yanlış olabilir)."),
        ("An operations error occurred", "Dizin sorgusu reddedildi: sorgulama yetkisi ya da arama kökü hatalı."),
        ("The supplied credential is invalid", "Dizin için verilen kullanıcı adı/şifre geçersiz."),
        ("Logon failure: unknown user name or bad password", "Kullanıcı adı ya da şifre yanlış."),

        // ---- WMI / uzak sorgu ----
        ("The RPC server is unavailable", "Hedef makineye uzaktan erişilemiyor (RPC kapalı ya da güvenlik duvarı engelliyor)."),
        ("Invalid query", "Sorgu bu Windows sürümünde desteklenmiyor."),
        ("Invalid class", "Bu bilgi hedef Windows sürümünde yok."),
        ("Not found", "Bulunamadı."),
        ("The service did not respond to the start or control request", "Hizmet başlatma isteğine yanıt vermedi."),
        ("The specified service does not exist", "Belirtilen hizmet makinede yok."),
    };

    /// <summary>Zaten personele yönelik yazılmış (Türkçe) hata parçaları.</summary>
    private static readonly string[] TurkceKelimeler =
    {
        "bulunamadi", "bulunamadı", "basarisiz", "yetkiniz", "kapsam",
        "ajan ", "makine", "tesis", "lisans", "kayit", "kayıt", "gonderilemedi", "hata:",
    };
}
