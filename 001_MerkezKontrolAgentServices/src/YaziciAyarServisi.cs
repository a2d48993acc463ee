/*
 * Reads and writes a Windows printer's stored device settings (DEVMODE) through winspool P/Invoke
 * calls, and sends raw command text to printers. Oku opens a printer for use and fetches its
 * level-2 info with two GetPrinter calls, first for the size and then for the data. It returns the
 * DEVMODE bytes as Base64 together with the driver name. Uygula takes given Base64 bytes or falls
 * back to Oku's result, can patch fields and have the driver check them through
 * DocumentProperties, then writes the buffer back with SetPrinter and may delete per-user registry
 * copies. SurucuyeUygula and HamGonder list printers through WMI and run the per-printer logic on
 * each match.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace MerkezKontrol.Agent.Services;

/// <summary>
/// Bir yazıcının kayıtlı ayarlarını (DEVMODE) okuyup yazar.
/// </summary>
public static class YaziciAyarServisi
{
    const int PRINTER_ACCESS_ADMINISTER = 0x4;

    const int PRINTER_ACCESS_USE = 0x8;

    const int STANDARD_RIGHTS_REQUIRED = 0xF0000;

    /// <summary>
    /// Evaluates to 0xF000C. Only Uygula requests this before SetPrinter; Oku and HamGonder open
    /// with PRINTER_ACCESS_USE alone.
    /// </summary>
    const int PRINTER_ALL_ACCESS =
        STANDARD_RIGHTS_REQUIRED | PRINTER_ACCESS_ADMINISTER | PRINTER_ACCESS_USE;

    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool OpenPrinter(string pPrinterName, out nint phPrinter, ref PRINTER_DEFAULTS pDefault);

    [DllImport("winspool.drv", EntryPoint = "ClosePrinter", SetLastError = true)]
    static extern bool ClosePrinter(nint hPrinter);

    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool GetPrinter(nint hPrinter, int Level, nint pPrinter, int cbBuf, out int pcbNeeded);

    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool SetPrinter(nint hPrinter, int Level, nint pPrinter, int Command);

    /// <summary>
    /// DM_IN_BUFFER makes DocumentProperties merge the input DEVMODE, and DM_OUT_BUFFER makes it
    /// write the result to the output buffer; SurucuyeDanis passes both together.
    /// </summary>
    const int DM_OUT_BUFFER = 2;

    const int DM_IN_BUFFER = 8;

    /// <summary>
    /// With fMode 0 and null buffers the call returns the byte size the driver needs for a full
    /// DEVMODE; with buffers it returns 1 (IDOK) on success.
    /// </summary>
    [DllImport("winspool.drv", EntryPoint = "DocumentPropertiesW", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern int DocumentProperties(
        nint hWnd, nint hPrinter, string? pDeviceName,
        nint pDevModeOutput, nint pDevModeInput, int fMode);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct PRINTER_DEFAULTS
    {
        /// <summary>
        /// Callers here set only DesiredAccess, so pDatatype and pDevMode stay zero.
        /// </summary>
        public nint pDatatype;
        public nint pDevMode;
        public int DesiredAccess;
    }

    // DEVMODE başlığı — yalnız boyut alanları için okunur; geri kalanı
    // dokunulmadan taşınıyor.
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct DEVMODE_BASLIK
    {
        /// <summary>
        /// 32 UTF-16 characters take 64 bytes, which puts the size fields that follow at their real
        /// offsets. Only dmSize and dmDriverExtra are used, and their sum gives the full length of
        /// the public part plus the private part.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string dmDeviceName;

        public ushort dmSpecVersion;
        public ushort dmDriverVersion;
        public ushort dmSize;
        public ushort dmDriverExtra;
    }

    /// <summary>PRINTER_INFO_2 alanları.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct PRINTER_INFO_2
    {
        /// <summary>
        /// Field order must match the native PRINTER_INFO_2 exactly, because the GetPrinter buffer
        /// is mapped onto it and Uygula writes it back with StructureToPtr.
        /// </summary>
        public string pServerName;

        public string pPrinterName;

        public string pShareName;

        public string pPortName;

        public string pDriverName;

        public string pComment;

        public string pLocation;

        /// <summary>
        /// After reading, this points into the GetPrinter buffer; Uygula repoints it to its own
        /// allocation before SetPrinter.
        /// </summary>
        public nint pDevMode;

        public string pSepFile;

        public string pPrintProcessor;

        public string pDatatype;

        public string pParameters;

        /// <summary>
        /// Uygula zeroes this before writing back, so SetPrinter leaves the printer's security
        /// descriptor unchanged.
        /// </summary>
        public nint pSecurityDescriptor;

        public uint Attributes;

        public uint Priority;

        public uint DefaultPriority;

        public uint StartTime;

        public uint UntilTime;

        public uint Status;

        public uint cJobs;

        public uint AveragePPM;
    }

    /// <summary>Kayıtlı ayar (DEVMODE, Base64) + sürücü adı.</summary>
    public sealed record OkumaSonucu(
        bool Basarili, string? DevModeB64, string? Surucu, string? Hata);

    /// <summary>
    /// In SurucuyeUygula Basarili is true when at least one printer succeeded, even if others
    /// failed.
    /// </summary>
    public sealed record UygulamaSonucu(bool Basarili, string Mesaj);

    /// <summary>Yazıcının kayıtlı ayarını okur.</summary>
    public static OkumaSonucu Oku(string yaziciAdi)
    {
        var def = new PRINTER_DEFAULTS { DesiredAccess = PRINTER_ACCESS_USE };
        // If the open fails, no handle exists, so the method returns here, before the try whose
        // finally closes the handle.
        if (!OpenPrinter(yaziciAdi, out var handle, ref def))
            return new OkumaSonucu(false, null, null, $"Yazıcı açılamadı ({Marshal.GetLastWin32Error()}): {yaziciAdi}");

        nint pInfo = nint.Zero;
        try
        {
            // The first call, with a null buffer, only reports the needed size in gerekli; the
            // second call fills a buffer of that size.
            GetPrinter(handle, 2, nint.Zero, 0, out int gerekli);
            // A size of zero or less means even the size query failed.
            if (gerekli <= 0) return new OkumaSonucu(false, null, null, "Yazıcı bilgisi okunamadı.");
            pInfo = Marshal.AllocHGlobal(gerekli);
            if (!GetPrinter(handle, 2, pInfo, gerekli, out _))
                return new OkumaSonucu(false, null, null, $"Yazıcı bilgisi okunamadı ({Marshal.GetLastWin32Error()}).");

            var info = Marshal.PtrToStructure<PRINTER_INFO_2>(pInfo);
            // A null pointer means no DEVMODE is stored. The driver name is still returned so
            // callers can show it.
            if (info.pDevMode == nint.Zero)
                return new OkumaSonucu(false, null, info.pDriverName, "Yazıcının kayıtlı bir ayarı yok (DEVMODE boş).");

            var baslik = Marshal.PtrToStructure<DEVMODE_BASLIK>(info.pDevMode);
            // A DEVMODE is dmSize public bytes followed by dmDriverExtra private driver bytes.
            // Both parts are copied so driver-specific settings survive. Example: dmSize 220 and
            // dmDriverExtra 1500 give 1720 bytes. Totals above 65536 are treated as invalid.
            int boyut = baslik.dmSize + baslik.dmDriverExtra;
            if (boyut <= 0 || boyut > 64 * 1024)
                return new OkumaSonucu(false, null, info.pDriverName, $"DEVMODE boyutu geçersiz ({boyut}).");

            var bytes = new byte[boyut];
            // The bytes are copied out before finally frees the GetPrinter buffer that pDevMode
            // points into.
            Marshal.Copy(info.pDevMode, bytes, 0, boyut);
            return new OkumaSonucu(true, Convert.ToBase64String(bytes), info.pDriverName, null);
        }
        catch (Exception e)
        {
            // Exceptions become a message instead of propagating; the driver name is not returned
            // on this path.
            return new OkumaSonucu(false, null, null,
                MerkezKontrol.Shared.HataCevirici.Turkce(e));
        }
        finally
        {
            // Runs on every path after a successful OpenPrinter, including the early returns
            // above.
            if (pInfo != nint.Zero) Marshal.FreeHGlobal(pInfo);
            ClosePrinter(handle);
        }
    }

    /// <summary>Aday DEVMODE'u sürücüye danışır ve sürücünün kabul ettiği
    /// hâlini döndürür; danışılamazsa adayı olduğu gibi döndürür.</summary>
    static byte[] SurucuyeDanis(nint hPrinter, string yaziciAdi, byte[] aday)
    {
        nint pGiris = nint.Zero, pCikis = nint.Zero;
        try
        {
            // Asks the driver for its full DEVMODE size. If that is smaller than the candidate,
            // the merged output could not hold it; above 262144 bytes it is treated as invalid.
            // Example: a 1720-byte candidate with a required size of 1700 is returned untouched.
            int gerekli = DocumentProperties(nint.Zero, hPrinter, yaziciAdi, nint.Zero, nint.Zero, 0);
            if (gerekli < aday.Length || gerekli > 256 * 1024) return aday;

            pGiris = Marshal.AllocHGlobal(aday.Length);
            Marshal.Copy(aday, 0, pGiris, aday.Length);
            pCikis = Marshal.AllocHGlobal(gerekli);

            // The driver merges the candidate's settings into its own DEVMODE in pCikis and may
            // change values it cannot honour. Uygula then compares the returned fields with the
            // requested ones.
            int sonuc = DocumentProperties(nint.Zero, hPrinter, yaziciAdi, pCikis, pGiris,
                DM_IN_BUFFER | DM_OUT_BUFFER);
            // Any result other than 1 counts as failure, including negative error values.
            if (sonuc != 1) return aday;

            var baslik = Marshal.PtrToStructure<DEVMODE_BASLIK>(pCikis);
            int boyut = baslik.dmSize + baslik.dmDriverExtra;
            // The size read from the driver's output must fit inside the allocated gerekli bytes,
            // otherwise the copy would read past the buffer.
            if (boyut <= 0 || boyut > gerekli) return aday;

            var bytes = new byte[boyut];
            Marshal.Copy(pCikis, bytes, 0, boyut);
            return bytes;
        }
        catch
        {
            return aday;
        }
        finally
        {
            if (pGiris != nint.Zero) Marshal.FreeHGlobal(pGiris);
            if (pCikis != nint.Zero) Marshal.FreeHGlobal(pCikis);
        }
    }

    /// <summary>
    /// Verilen ayarı makine varsayılanı olarak yazar. devModeB64 null/boşsa
    /// yazıcının mevcut ayarı okunup yeniden yazılır.
    /// kullanicilariTemizle: yazıcının kullanıcı-başına kayıtlı kopyalarını
    /// da siler.
    /// </summary>
    public static UygulamaSonucu Uygula(
        string yaziciAdi, string? devModeB64, bool kullanicilariTemizle)
        => Uygula(yaziciAdi, devModeB64, null, kullanicilariTemizle);

    /// <summary>Ayarı yazar; alanlar verilmişse önce bunları DEVMODE'a işler,
    /// sürücüye danışır ve sürücünün kabul etmediği alanları bildirir.</summary>
    public static UygulamaSonucu Uygula(
        string yaziciAdi, string? devModeB64,
        MerkezKontrol.Shared.Models.YaziciAyarAlanlari? alanlar,
        bool kullanicilariTemizle)
    {
        byte[] devMode;

        // Explicit Base64 wins. Null or whitespace-only input means the printer's current setting
        // is re-read and written back.
        if (!string.IsNullOrWhiteSpace(devModeB64))
        {
            try { devMode = Convert.FromBase64String(devModeB64); }
            catch { return new UygulamaSonucu(false, "Ayar verisi okunamadı (geçersiz biçim)."); }
        }
        else
        {
            var mevcut = Oku(yaziciAdi);
            if (!mevcut.Basarili || string.IsNullOrEmpty(mevcut.DevModeB64))
                return new UygulamaSonucu(false, "Yazıcının mevcut ayarı okunamadı: " + (mevcut.Hata ?? "bilinmiyor"));
            // Oku produced this string with Convert.ToBase64String, so this decode is not wrapped
            // in a try.
            devMode = Convert.FromBase64String(mevcut.DevModeB64);
        }
        if (devMode.Length < 40)
            return new UygulamaSonucu(false, "Ayar verisi çok küçük.");

        // Fields are patched and checked by the driver only when alanlar is non-null and not
        // empty. The three-argument overload passes null and skips both steps.
        if (alanlar is { Bos: false })
        {
            // Smaller buffers are rejected here, before the field writer runs.
            if (devMode.Length < 156)
                return new UygulamaSonucu(false,
                    $"Ayar verisi standart alanları taşımıyor ({devMode.Length} bayt); elle ayar uygulanamaz.");
            try
            {
                devMode = MerkezKontrol.Shared.Models.DevModeAraci.Uygula(devMode, alanlar);
            }
            catch (Exception e)
            {
                return new UygulamaSonucu(false,
                    "Ayar alanları yazılamadı: " + MerkezKontrol.Shared.HataCevirici.Turkce(e));
            }
        }

        // The printer is opened for write only after the input has been checked. The open fails
        // when the process lacks this access, and the message includes the Win32 error code.
        var def = new PRINTER_DEFAULTS { DesiredAccess = PRINTER_ALL_ACCESS };
        if (!OpenPrinter(yaziciAdi, out var handle, ref def))
            return new UygulamaSonucu(false, $"Yazıcı yönetici erişimiyle açılamadı ({Marshal.GetLastWin32Error()}): {yaziciAdi}");

        // Stays null when no fields were given or the driver's result could not be decoded. An
        // empty list means every requested field held. The messages below depend on this
        // distinction.
        List<string>? sessizKisitlar = null;
        nint pInfo = nint.Zero, pDevModeMem = nint.Zero;
        try
        {
            // Same two-step size-then-data read as in Oku.
            GetPrinter(handle, 2, nint.Zero, 0, out int gerekli);
            if (gerekli <= 0) return new UygulamaSonucu(false, "Yazıcı bilgisi okunamadı.");
            pInfo = Marshal.AllocHGlobal(gerekli);
            if (!GetPrinter(handle, 2, pInfo, gerekli, out _))
                return new UygulamaSonucu(false, $"Yazıcı bilgisi okunamadı ({Marshal.GetLastWin32Error()}).");

            var info = Marshal.PtrToStructure<PRINTER_INFO_2>(pInfo);

            if (alanlar is { Bos: false })
            {
                // Consultation happens here because it needs the open handle. The driver-adjusted
                // bytes replace devMode and are the ones written.
                devMode = SurucuyeDanis(handle, yaziciAdi, devMode);
                var kabul = MerkezKontrol.Shared.Models.DevModeAraci.Coz(
                    Convert.ToBase64String(devMode));
                sessizKisitlar = kabul is null ? null
                    : MerkezKontrol.Shared.Models.DevModeAraci.Tutmayanlar(alanlar, kabul.Alanlar);
            }

            // The new DEVMODE gets its own unmanaged buffer. The struct is repointed to it and
            // written back into the GetPrinter buffer, so every other level-2 value is resubmitted
            // as read.
            pDevModeMem = Marshal.AllocHGlobal(devMode.Length);
            Marshal.Copy(devMode, 0, pDevModeMem, devMode.Length);
            info.pDevMode = pDevModeMem;
            info.pSecurityDescriptor = nint.Zero;
            Marshal.StructureToPtr(info, pInfo, false);

            // Command 0 means a plain settings update, not pause, resume or purge.
            if (!SetPrinter(handle, 2, pInfo, 0))
                return new UygulamaSonucu(false, $"Ayar yazılamadı ({Marshal.GetLastWin32Error()}).");
        }
        catch (Exception e)
        {
            return new UygulamaSonucu(false, MerkezKontrol.Shared.HataCevirici.Turkce(e));
        }
        finally
        {
            // Both buffers must stay alive until SetPrinter returns, so they are freed only here.
            if (pDevModeMem != nint.Zero) Marshal.FreeHGlobal(pDevModeMem);
            if (pInfo != nint.Zero) Marshal.FreeHGlobal(pInfo);
            ClosePrinter(handle);
        }

        // Registry cleanup runs only after SetPrinter succeeded, because every failure above
        // returns early.
        int silinen = kullanicilariTemizle ? KullaniciKopyalariniTemizle(yaziciAdi) : 0;
        string mesaj = kullanicilariTemizle
            ? $"Makine varsayılanı yazıldı, {silinen} kullanıcı kopyası temizlendi."
            : "Makine varsayılanı yazıldı.";
        // Reported as failure even though the machine default was written, so callers learn that
        // some values did not hold.
        if (sessizKisitlar is { Count: > 0 })
            return new UygulamaSonucu(false,
                mesaj + " Ancak sürücü şu ayarları kabul etmedi: "
                + string.Join(", ", sessizKisitlar)
                + ". Bu değerler bu yazıcı modelinde desteklenmiyor olabilir.");
        // This branch is reached when fields were given but the decoded driver result was null.
        // The outcome stays a success but is marked as unverified.
        if (alanlar is { Bos: false } && sessizKisitlar is null)
            mesaj += " (Sürücüye danışılamadı; ayarın tuttuğu doğrulanamadı.)";
        return new UygulamaSonucu(true, mesaj);
    }



    /// <summary>Yazıcının kullanıcı-başına DEVMODE kopyalarını siler (silinen
    /// kopya sayısı döner). HKEY_USERS altındaki kullanıcı profillerinin
    /// Printers\DevModes2 ve Printers\DevModePerUser anahtarlarını tarar;
    /// sistem hesapları ve _Classes anahtarları atlanır.</summary>
    static int KullaniciKopyalariniTemizle(string yaziciAdi)
    {
        int silinen = 0;
        string[] anahtarlar = { @"Printers\DevModes2", @"Printers\DevModePerUser" };
        try
        {
            foreach (string kullaniciAnahtari in Registry.Users.GetSubKeyNames())
            {
                // Example: a key S-1-5-21-…-1001 is scanned, while S-1-5-18 and
                // S-1-5-21-…-1001_Classes are skipped.
                if (!kullaniciAnahtari.StartsWith("S-1-5-21-", StringComparison.Ordinal)) continue;
                if (kullaniciAnahtari.EndsWith("_Classes", StringComparison.OrdinalIgnoreCase)) continue;
                foreach (string anahtar in anahtarlar)
                {
                    try
                    {
                        // Opening for write can fail on access rights. The inner catch limits that
                        // failure to this key, so other keys and profiles are still processed.
                        using var key = Registry.Users.OpenSubKey($@"{kullaniciAnahtari}\{anahtar}", writable: true);
                        if (key is null) continue;
                        foreach (string deger in key.GetValueNames())
                        {
                            // Value names are compared to the printer name ignoring case. Each
                            // deleted value adds one, so each profile contributes at most two.
                            if (string.Equals(deger, yaziciAdi, StringComparison.OrdinalIgnoreCase))
                            {
                                key.DeleteValue(deger, false);
                                silinen++;
                            }
                        }
                    }
                    catch { /* bu profil temizlenemediyse diğerlerine geç */ }
                }
            }
        }
        catch { /* taramanın kendisi patlarsa sessizce geç — silinen kadarı yeterli */ }
        return silinen;
    }

    /// <summary>Seçilen sürücüyü (veya "*" → tüm yazıcılar) kullanan her yazıcıya
    /// aynı DEVMODE'u uygular. Sürücü eşleştirmesini her zaman büyük/küçük harf
    /// duyarsız yapar.</summary>
    public static UygulamaSonucu SurucuyeUygula(
        string surucuAdi, string? devModeB64, bool kullanicilariTemizle)
        => SurucuyeUygula(surucuAdi, devModeB64, null, kullanicilariTemizle);

    /// <summary>Seçilen sürücüyü kullanan her yazıcıya ayarı ve verilmişse
    /// alanları uygular.</summary>
    public static UygulamaSonucu SurucuyeUygula(
        string surucuAdi, string? devModeB64,
        MerkezKontrol.Shared.Models.YaziciAyarAlanlari? alanlar,
        bool kullanicilariTemizle)
    {
        // "*" selects every printer regardless of driver.
        bool tumuHedefi = surucuAdi == "*";

        // Makineden alınmış bir ayar yalnız seçilen sürücünün yazıcılarına uygulanır.
        if (tumuHedefi && !string.IsNullOrWhiteSpace(devModeB64))
            return new UygulamaSonucu(false,
                "Makineden alınmış bir ayar bütün yazıcılara uygulanamaz; sürücü seçilmeli.");

        var hedefler = new List<string>();
        try
        {
            using var searcher = new System.Management.ManagementObjectSearcher("SELECT * FROM Win32_Printer");
            foreach (System.Management.ManagementObject p in searcher.Get())
            {
                // WMI values may be null. Printers without a name are skipped, and a null driver
                // never matches a specific driver name.
                string? ad = p["Name"]?.ToString();
                string? surucu = p["DriverName"]?.ToString();
                if (string.IsNullOrWhiteSpace(ad)) continue;
                if (tumuHedefi || string.Equals(surucu, surucuAdi, StringComparison.OrdinalIgnoreCase))
                    hedefler.Add(ad);
            }
        }
        catch (Exception e)
        {
            return new UygulamaSonucu(false,
                "Yazıcı listesi okunamadı: " + MerkezKontrol.Shared.HataCevirici.Turkce(e));
        }

        if (hedefler.Count == 0)
            return new UygulamaSonucu(false, tumuHedefi
                ? "Bu makinede hiç yazıcı yok."
                : $"Bu makinede \"{surucuAdi}\" sürücüsünü kullanan yazıcı yok.");

        int basarili = 0;
        var hatalar = new List<string>();
        foreach (var ad in hedefler)
        {
            // Each printer goes through the full Uygula pipeline on its own, so one failure does
            // not stop the rest. Registry cleanup, if requested, runs once per printer that was
            // written.
            var s = Uygula(ad, devModeB64, alanlar, kullanicilariTemizle);
            if (s.Basarili) basarili++;
            else hatalar.Add($"{ad}: {s.Mesaj}");
        }

        if (hatalar.Count == 0)
            return new UygulamaSonucu(true, $"{basarili} yazıcıya uygulandı ({string.Join(", ", hedefler)}).");
        // Partial success counts as success. Example: with 3 targets and 2 successes, Basarili is
        // true and the message reads 2/3 followed by the failing printer's error.
        return new UygulamaSonucu(basarili > 0,
            $"{basarili}/{hedefler.Count} yazıcıya uygulandı — " + string.Join(" | ", hatalar));
    }


    [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern int StartDocPrinter(nint hPrinter, int Level, ref DOC_INFO_1 pDocInfo);

    [DllImport("winspool.drv", SetLastError = true)]
    static extern bool WritePrinter(nint hPrinter, byte[] pBuf, int cbBuf, out int pcWritten);

    [DllImport("winspool.drv", SetLastError = true)]
    static extern bool EndDocPrinter(nint hPrinter);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct DOC_INFO_1 { public string pDocName; public string? pOutputFile; public string pDatatype; }

    /// <summary>Profilin komut metnini (ZPL/TSPL…) sürücünün her yazıcısına RAW iş olarak gönderir.</summary>
    public static UygulamaSonucu HamGonder(string surucuAdi, string komut)
    {
        // The command text is sent as its UTF-8 bytes, with no conversion by the driver.
        var veri = System.Text.Encoding.UTF8.GetBytes(komut);
        var hatalar = new List<string>();
        int gonderilen = 0;
        // Unlike SurucuyeUygula, WMI errors here are not caught and reach the caller.
        using var searcher = new System.Management.ManagementObjectSearcher("SELECT * FROM Win32_Printer");
        foreach (System.Management.ManagementObject p in searcher.Get())
        {
            string? ad = p["Name"]?.ToString();
            if (string.IsNullOrWhiteSpace(ad) || (surucuAdi != "*" && !string.Equals(p["DriverName"]?.ToString(), surucuAdi, StringComparison.OrdinalIgnoreCase))) continue;
            var def = new PRINTER_DEFAULTS { DesiredAccess = PRINTER_ACCESS_USE };
            if (!OpenPrinter(ad, out var h, ref def)) { hatalar.Add($"{ad}: açılamadı ({Marshal.GetLastWin32Error()})"); continue; }
            try
            {
                // The RAW datatype tells the spooler to pass the bytes to the printer without
                // driver rendering.
                var doc = new DOC_INFO_1 { pDocName = "Yazıcı komutu", pDatatype = "RAW" };
                if (StartDocPrinter(h, 1, ref doc) == 0 || !WritePrinter(h, veri, veri.Length, out _))
                    hatalar.Add($"{ad}: yazılamadı ({Marshal.GetLastWin32Error()})");
                else gonderilen++;
                EndDocPrinter(h);
            }
            finally { ClosePrinter(h); }
        }
        // Success needs at least one send and no errors. With no matching printer the result is
        // false, with a count of zero.
        return new UygulamaSonucu(gonderilen > 0 && hatalar.Count == 0,
            $"Komut {gonderilen} yazıcıya gönderildi." + (hatalar.Count > 0 ? " " + string.Join(" | ", hatalar) : ""));
    }

    /// <summary>Bu makinedeki yazıcı adları; okunamazsa liste boş.</summary>
    public static List<string> Yazicilar()
    {
        var liste = new List<string>();
        // Any WMI failure yields an empty list instead of an exception.
        try
        {
            using var searcher = new System.Management.ManagementObjectSearcher("SELECT * FROM Win32_Printer");
            foreach (System.Management.ManagementObject p in searcher.Get())
            {
                string? ad = p["Name"]?.ToString();
                if (!string.IsNullOrWhiteSpace(ad)) liste.Add(ad);
            }
        }
        catch { }
        return liste;
    }
}
