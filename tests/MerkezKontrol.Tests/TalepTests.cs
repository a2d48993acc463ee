using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using MailKit.Net.Imap;
using MailKit.Security;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Server.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using MimeKit;
using Xunit;

namespace MerkezKontrol.Tests;

/// <summary>
/// Talepler (J81–J87) ve SMS testi (J124): lisans denetiminin arkasındaki sunucuda; posta aiosmtpd'ye,
/// IMAP dovecot'tan (scripts/imap-baslat.sh), SMS stubs/sms-gecidi'ye (scripts/sms-baslat.sh).
/// </summary>
[Collection(SunucuKoleksiyonu.Ad)]
public class TalepTests(SunucuFabrikasi sunucu)
{
    internal const string SmsAnahtari = "sms-deneme-anahtari";
    private static string SmsKaydi => Environment.GetEnvironmentVariable("MK_SMS_KAYIT") ?? "/tmp/mk-sms/istekler.jsonl";
    private static string Ek() => PolitikaOrtami.Ek();

    private Task<HttpClient> AdminAsync() => SunucuFabrikasi.GirisYapmisIstemciAsync(sunucu.Lisansli);

    internal static async Task AyarlarAsync(HttpClient admin, Dictionary<string, string> ayarlar)
        => (await admin.PostAsJsonAsync("api/Settings", ayarlar)).EnsureSuccessStatusCode();

    private async Task<T> DbAsync<T>(Func<MerkezKontrolDbContext, Task<T>> is_)
    {
        using var kapsam = sunucu.Services.CreateScope();
        var db = kapsam.ServiceProvider.GetRequiredService<MerkezKontrolDbContext>();
        var sonuc = await is_(db);
        await db.SaveChangesAsync();
        return sonuc;
    }

    private Task<FacilityEntity> TesisAsync(bool talepAcik = true) => DbAsync(async db =>
    {
        var ek = Ek();
        var t = new FacilityEntity { Code = "T" + ek, Name = "Tesis " + ek, TalepAcik = talepAcik };
        db.Facilities.Add(t);
        await db.SaveChangesAsync();
        return t;
    });

    private static async Task<JsonElement> TalepAcAsync(HttpClient c, object govde)
        => await (await c.PostAsJsonAsync("api/Talep", govde)).EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonElement>();

    private static async Task<List<JsonElement>> ListeAsync(HttpClient c, string sorgu = "")
        => (await c.GetFromJsonAsync<List<JsonElement>>("api/Talep?count=800" + sorgu))!;

    [Fact]
    public async Task J81_TalepMasasi_AcListeleCozNotBenzerSil()
    {
        using var admin = await AdminAsync();
        var tesis = await TesisAsync();
        var ek = Ek();
        var kisa = await admin.PostAsJsonAsync("api/Talep", new { title = "Yazıcı " + ek, requesterPhone = "0555 11" });
        Assert.Equal(HttpStatusCode.BadRequest, kisa.StatusCode);
        Assert.Equal("Cep telefonu zorunludur (en az 10 rakam).", (await kisa.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("hata").GetString());

        var acilan = await TalepAcAsync(admin, new { title = $"Yazıcı kağıt sıkıştırıyor {ek}", requesterPhone = "0555 111 22 33", facilityId = tesis.Id, priority = "Yüksek" });
        var id = acilan.GetProperty("id").GetInt32();
        var no = acilan.GetProperty("no").GetString()!;
        Assert.Matches($@"^{DateTime.UtcNow.Year}-\d{{5}}$", no);
        var ikinci = await TalepAcAsync(admin, new { title = "Ekran " + ek, requesterPhone = "05551112233" });
        Assert.Equal(int.Parse(no[5..]) + 1, int.Parse(ikinci.GetProperty("no").GetString()![5..]));

        var satir = (await ListeAsync(admin, $"&acikOlanlar=true&tesisId={tesis.Id}")).Single();
        Assert.Equal(id, satir.GetProperty("id").GetInt32());
        Assert.Equal(tesis.Name, satir.GetProperty("tesisAdi").GetString());
        Assert.Equal("Yeni", satir.GetProperty("status").GetString());
        Assert.Empty(await ListeAsync(admin, $"&tesisId={tesis.Id}&oncelik=Acil"));

        var onceki = (await admin.GetFromJsonAsync<JsonElement>("api/Talep/summary")).GetProperty("sonGunKapanan").GetInt32();
        (await admin.PutAsJsonAsync($"api/Talep/{id}", new { status = "Çözüldü", resolution = "Makara temizlendi, kağıt yolu açıldı" })).EnsureSuccessStatusCode();
        Assert.Equal(onceki + 1, (await admin.GetFromJsonAsync<JsonElement>("api/Talep/summary")).GetProperty("sonGunKapanan").GetInt32());
        Assert.Empty(await ListeAsync(admin, $"&acikOlanlar=true&tesisId={tesis.Id}"));

        (await admin.PostAsJsonAsync($"api/Talep/{id}/notes", new { note = "Parça siparişi gerekmedi" })).EnsureSuccessStatusCode();
        var detay = await admin.GetFromJsonAsync<JsonElement>($"api/Talep/{id}");
        Assert.Contains(detay.GetProperty("notlar").EnumerateArray(), n => n.GetProperty("note").GetString() == "Parça siparişi gerekmedi");
        Assert.Equal(1, (await ListeAsync(admin, $"&tesisId={tesis.Id}")).Single().GetProperty("notSayisi").GetInt32());

        // Yeni talep formundaki benzer çözümler: başlıkta ortak kelime.
        var benzer = await admin.GetFromJsonAsync<List<JsonElement>>($"api/Talep/benzer?baslik={Uri.EscapeDataString("yazici kagit sikismasi " + ek)}&agentId=&kategori=");
        Assert.Equal(id, benzer![0].GetProperty("id").GetInt32());
        Assert.Equal("Makara temizlendi, kağıt yolu açıldı", benzer[0].GetProperty("resolution").GetString());

        (await admin.DeleteAsync($"api/Talep/{id}")).EnsureSuccessStatusCode();
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"api/Talep/{id}")).StatusCode);

        // Talep, istekteki tesise değil ajanın tesisine düşer: orada talep kapalıysa açılmaz.
        var kapali = await TesisAsync(talepAcik: false);
        await DbAsync(db => Task.FromResult(db.Agents.Add(new AgentEntity { AgentId = "j81k-" + ek, MachineName = "J81K-" + ek, FacilityId = kapali.Id })));
        var red = await admin.PostAsJsonAsync("api/Talep", new { title = "Kapalı " + ek, requesterPhone = "05551112233", agentId = "j81k-" + ek, facilityId = tesis.Id });
        Assert.Equal(HttpStatusCode.BadRequest, red.StatusCode);
        Assert.Equal("Bu tesiste destek talebi kapalıdır.", (await red.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("hata").GetString());
    }

    [Fact]
    public async Task J82_AjandanTalep_AnahtarlaMakineAdiylaGelir_DorduncusuSinirda()
    {
        var tesis = await TesisAsync();
        var kapali = await TesisAsync(talepAcik: false);
        var ek = Ek();
        var anahtar = await DbAsync(async db =>
        {
            db.Agents.Add(new AgentEntity { AgentId = "j82-" + ek, MachineName = "MUHASEBE-" + ek, FacilityId = tesis.Id });
            db.Agents.Add(new AgentEntity { AgentId = "j82k-" + ek, MachineName = "KAPALI-" + ek, FacilityId = kapali.Id });
            return await AuthSeedService.GetAgentSecretAsync(db);
        });
        var ajan = sunucu.Lisansli.CreateClient();
        ajan.DefaultRequestHeaders.Add("X-Agent-Secret", anahtar);
        object Govde(string ajanId) => new { agentId = ajanId, title = "Mouse çalışmıyor", description = "", category = "Donanım", requester = "Ayşe", requesterPhone = "0532 000 11 22" };

        Assert.Equal(HttpStatusCode.Unauthorized, (await sunucu.Lisansli.CreateClient().PostAsJsonAsync("api/Talep/ajandan", Govde("j82-" + ek))).StatusCode);
        for (var i = 0; i < 3; i++)
            (await ajan.PostAsJsonAsync("api/Talep/ajandan", Govde("j82-" + ek))).EnsureSuccessStatusCode();
        Assert.Equal((HttpStatusCode)429, (await ajan.PostAsJsonAsync("api/Talep/ajandan", Govde("j82-" + ek))).StatusCode);
        var red = await ajan.PostAsJsonAsync("api/Talep/ajandan", Govde("j82k-" + ek));
        Assert.Equal(HttpStatusCode.BadRequest, red.StatusCode);
        Assert.Equal("Bu tesiste destek talebi kapalıdır.", (await red.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("hata").GetString());

        using var admin = await AdminAsync();
        Assert.False((await admin.GetFromJsonAsync<JsonElement>("api/Talep/kapaliMi/j82k-" + ek)).GetProperty("talepAcilabilir").GetBoolean());
        var makinedekiler = await admin.GetFromJsonAsync<List<JsonElement>>("api/Talep/agent/j82-" + ek);
        Assert.Equal(3, makinedekiler!.Count);
        var satir = (await ListeAsync(admin, $"&tesisId={tesis.Id}")).First();
        Assert.Equal("MUHASEBE-" + ek, satir.GetProperty("machineName").GetString());
        Assert.Equal(tesis.Name, satir.GetProperty("tesisAdi").GetString());
    }

    private static async Task PostaKoyAsync(params MimeMessage[] iletiler)
    {
        using var imap = new ImapClient();
        await imap.ConnectAsync("127.0.0.1", 143, SecureSocketOptions.None);
        await imap.AuthenticateAsync("talep", "talep");
        foreach (var i in iletiler) await imap.Inbox.AppendAsync(new MailKit.AppendRequest(i));
        await imap.DisconnectAsync(true);
    }

    private static MimeMessage Ileti(string gonderen, string konu, string kimlik)
    {
        var i = new MimeMessage { Subject = konu, MessageId = kimlik, Body = new TextPart("plain") { Text = "Merhaba, " + konu } };
        i.From.Add(MailboxAddress.Parse(gonderen));
        i.To.Add(MailboxAddress.Parse("talep@merkez.test"));
        return i;
    }

    [Fact]
    public async Task J83_EpostaIleTalep_IzinliAlandanAcilir_SaatlikSinirVeAyniIletiBirKez()
    {
        using var admin = await AdminAsync();
        var ek = Ek();
        await AyarlarAsync(admin, new()
        {
            ["TalepMailEnabled"] = "true", ["TalepMailHost"] = "127.0.0.1", ["TalepMailPort"] = "143", ["TalepMailSsl"] = "false",
            ["TalepMailUser"] = "talep", ["TalepMailPassword"] = "talep", ["TalepMailAllowedDomains"] = $"@izinli-{ek}.test; ornek.test",
            ["TalepMailReply"] = "false",
        });
        var gonderen = $"ali@izinli-{ek}.test";
        await PostaKoyAsync(Enumerable.Range(1, 6).Select(n => Ileti(gonderen, n == 1 ? "Yazıcı çalışmıyor " + ek : $"Soru {n} {ek}", $"m{n}-{ek}@izinli.test"))
            .Append(Ileti($"veli@baska-{ek}.test", "Dışarıdan " + ek, $"d-{ek}@baska.test")).ToArray());

        var sonuc = await (await admin.PostAsync("api/Settings/talep-mail/kontrol", null)).EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(sonuc.GetProperty("basarili").GetBoolean(), sonuc.ToString());
        // Aynı gönderenden saatte en çok 5 talep; başka alan adı atlanır.
        Assert.Equal(5, sonuc.GetProperty("acilan").GetInt32());
        var talepler = await DbAsync(db => db.Talepler.AsNoTracking().Where(t => t.Title.EndsWith(ek)).ToListAsync());
        Assert.Equal(5, talepler.Count);
        Assert.All(talepler, t => Assert.Equal(gonderen, t.RequesterEmail));
        Assert.Equal("Yüksek", talepler.Single(t => t.Title.StartsWith("Yazıcı")).Priority);
        Assert.Equal("Normal", talepler.First(t => t.Title.StartsWith("Soru")).Priority);

        // Aynı Message-Id ikinci kez talep açmaz.
        await PostaKoyAsync(Ileti($"can@ornek.test", "Tekrar " + ek, $"m1-{ek}@izinli.test"));
        sonuc = await (await admin.PostAsync("api/Settings/talep-mail/kontrol", null)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(0, sonuc.GetProperty("acilan").GetInt32());
        await AyarlarAsync(admin, new() { ["TalepMailEnabled"] = "false" });
    }

    private async Task<(string Ad, string Telefon, string Eposta)> NobetciAsync(HttpClient admin)
    {
        var (id, ad, _) = await KullaniciTests.KullaniciAcAsync(sunucu.Lisansli, "tickets.view");
        var telefon = "53" + Random.Shared.NextInt64(10_000_000, 99_999_999);
        var eposta = ad + "@nobet.test";
        await DbAsync(async db =>
        {
            var k = await db.AppUsers.SingleAsync(u => u.Id == id);
            (k.Phone, k.Email) = ("0" + telefon, eposta);
            return k;
        });
        (await admin.PostAsJsonAsync("api/Nobet", new { username = ad, startAt = DateTimeOffset.Now.AddMinutes(-1), endAt = DateTimeOffset.Now.AddHours(1) })).EnsureSuccessStatusCode();
        return (ad, telefon, eposta);
    }

    private static List<string> SmsIstekleri(string numara)
        => File.Exists(SmsKaydi) ? File.ReadAllLines(SmsKaydi).Where(s => s.Contains(numara)).ToList() : new();

    [Fact]
    public async Task J84_HedefSuresiAsilanAcilTalep_NobetciyePostaVeSms_HatirlatmaSuresindeTekrarYok()
    {
        using var admin = await AdminAsync();
        await Posta.AyarlaAsync(sunucu.Services);
        await AyarlarAsync(admin, new()
        {
            ["SmsEnabled"] = "true", ["SmsApiUrl"] = "http://127.0.0.1:5097/api/sms", ["SmsApiId"] = "merkez", ["SmsApiKey"] = SmsAnahtari,
            ["TicketSlaAcil"] = "0", ["TalepSlaHatirlatmaSaati"] = "24",
        });
        // Kurulumun ilk turu yalnız işaretler.
        (await admin.PostAsync("api/Settings/talep-sla/kontrol", null)).EnsureSuccessStatusCode();
        var (ad, telefon, eposta) = await NobetciAsync(admin);
        var ek = Ek();
        var gec = (await TalepAcAsync(admin, new { title = "Sunucu kapalı " + ek, requesterPhone = "05551112233", priority = "Acil" })).GetProperty("id").GetInt32();
        var erken = (await TalepAcAsync(admin, new { title = "Ağ yavaş " + ek, requesterPhone = "05551112233", priority = "Acil" })).GetProperty("id").GetInt32();
        await DbAsync(async db =>
        {
            // Acil hedefi 0 geçersiz: varsayılan 4 saat geçerli.
            (await db.Talepler.SingleAsync(t => t.Id == gec)).CreatedAt = DateTimeOffset.UtcNow.AddHours(-5);
            (await db.Talepler.SingleAsync(t => t.Id == erken)).CreatedAt = DateTimeOffset.UtcNow.AddHours(-3);
            return 0;
        });
        Assert.Equal(4, (await admin.GetFromJsonAsync<JsonElement>("api/Talep/sla")).GetProperty("Acil").GetInt32());

        (await admin.PostAsync("api/Settings/talep-sla/kontrol", null)).EnsureSuccessStatusCode();
        var postalar = await Posta.BekleAsync(eposta);
        Assert.Single(postalar);
        Assert.DoesNotContain(postalar, p => p.Contains("Ağ yavaş"));
        var sms = Assert.Single(SmsIstekleri(telefon));
        Assert.Contains("Sunucu kapal", sms);

        (await admin.PostAsync("api/Settings/talep-sla/kontrol", null)).EnsureSuccessStatusCode();
        await Task.Delay(1500);
        Assert.Single(Posta.Oku(eposta));
        Assert.Single(SmsIstekleri(telefon));
        Assert.NotNull(await DbAsync(db => db.Talepler.Where(t => t.Id == gec).Select(t => t.SlaUyariZamani).SingleAsync()));
        Assert.Null(await DbAsync(db => db.Talepler.Where(t => t.Id == erken).Select(t => t.SlaUyariZamani).SingleAsync()));
    }

    [Fact]
    public async Task J85_Nobet_SuAnNobetteOlaniAdiylaVerir()
    {
        using var admin = await AdminAsync();
        var (ad, telefon, _) = await NobetciAsync(admin);
        var suAn = (await admin.GetFromJsonAsync<List<JsonElement>>("api/Nobet/su-an"))!.Single(n => n.GetProperty("username").GetString() == ad);
        Assert.StartsWith("Kullanıcı ", suAn.GetProperty("adSoyad").GetString());
        Assert.Equal("0" + telefon, suAn.GetProperty("telefon").GetString());
        var kayit = (await admin.GetFromJsonAsync<List<JsonElement>>("api/Nobet"))!.Single(n => n.GetProperty("username").GetString() == ad);
        Assert.True(kayit.GetProperty("suAn").GetBoolean());
        Assert.False(kayit.GetProperty("bildirimGidemez").GetBoolean());
    }

    [Fact]
    public async Task J86_BilgiBankasi_CozumKelimesiBulur_AcikTalepGelmez()
    {
        using var admin = await AdminAsync();
        var ek = Ek();
        var cozulen = (await TalepAcAsync(admin, new { title = "Outlook açılmıyor", requesterPhone = "05551112233", category = "Yazılım" })).GetProperty("id").GetInt32();
        (await admin.PutAsJsonAsync($"api/Talep/{cozulen}", new { status = "Kapandı", resolution = $"Profil onarıldı ({ek}), OST silindi" })).EnsureSuccessStatusCode();
        await TalepAcAsync(admin, new { title = $"Outlook {ek} yine", requesterPhone = "05551112233", category = "Yazılım" });

        var bulunan = Assert.Single((await admin.GetFromJsonAsync<List<JsonElement>>($"api/Talep/cozumler?ara={ek}+ost&kategori="))!);
        Assert.Equal(cozulen, bulunan.GetProperty("id").GetInt32());
        Assert.Empty((await admin.GetFromJsonAsync<List<JsonElement>>($"api/Talep/cozumler?ara={ek}&kategori=Donanım"))!);
    }

    [Fact]
    public async Task J87_Istatistik_AcilanKapananHedefteSayilari()
    {
        using var admin = await AdminAsync();
        var once = await admin.GetFromJsonAsync<JsonElement>("api/Talep/istatistik?gun=30");
        var id = (await TalepAcAsync(admin, new { title = "İstatistik " + Ek(), requesterPhone = "05551112233" })).GetProperty("id").GetInt32();
        (await admin.PutAsJsonAsync($"api/Talep/{id}", new { status = "Çözüldü", resolution = "tamam" })).EnsureSuccessStatusCode();
        var sonra = await admin.GetFromJsonAsync<JsonElement>("api/Talep/istatistik?gun=30");
        foreach (var alan in new[] { "donemdeAcilan", "donemdeKapanan", "zamanindaKapanan" })
            Assert.Equal(once.GetProperty(alan).GetInt32() + 1, sonra.GetProperty(alan).GetInt32());
        Assert.NotEqual(JsonValueKind.Null, sonra.GetProperty("zamanindaOran").ValueKind);
        Assert.Contains(sonra.GetProperty("durumDagilimi").EnumerateArray(), d => d.GetProperty("ad").GetString() == "Çözüldü");

        // Dönemden önce açılıp dönemde kapanan talep de dönemde kapananlara sayılır.
        var eski = (await TalepAcAsync(admin, new { title = "Eski " + Ek(), requesterPhone = "05551112233" })).GetProperty("id").GetInt32();
        await DbAsync(async db => (await db.Talepler.FirstAsync(t => t.Id == eski)).CreatedAt = DateTimeOffset.UtcNow.AddDays(-40));
        (await admin.PutAsJsonAsync($"api/Talep/{eski}", new { status = "Çözüldü", resolution = "tamam" })).EnsureSuccessStatusCode();
        var son = await admin.GetFromJsonAsync<JsonElement>("api/Talep/istatistik?gun=30");
        Assert.Equal(sonra.GetProperty("donemdeKapanan").GetInt32() + 1, son.GetProperty("donemdeKapanan").GetInt32());
    }

    [Fact]
    public async Task J124_SmsTesti_AgGecidineGider_YanlisAnahtarGecidinMetnini()
    {
        using var admin = await AdminAsync();
        var numara = "54" + Random.Shared.NextInt64(10_000_000, 99_999_999);
        await AyarlarAsync(admin, new() { ["SmsEnabled"] = "true", ["SmsApiUrl"] = "http://127.0.0.1:5097/api/sms", ["SmsApiId"] = "merkez", ["SmsApiKey"] = SmsAnahtari });
        var iyi = await (await admin.PostAsJsonAsync("api/Settings/sms/test", new { telefon = "+90 " + numara })).EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(iyi.GetProperty("basarili").GetBoolean(), iyi.ToString());
        Assert.Contains("\"kod\": 200", Assert.Single(SmsIstekleri(numara)));

        await AyarlarAsync(admin, new() { ["SmsApiKey"] = "yanlis-anahtar" });
        var kotu = await (await admin.PostAsJsonAsync("api/Settings/sms/test", new { telefon = "0" + numara })).Content.ReadFromJsonAsync<JsonElement>();
        Assert.False(kotu.GetProperty("basarili").GetBoolean());
        Assert.Contains("Kullanıcı adı ya da API anahtarı hatalı.", kotu.GetProperty("mesaj").GetString());
        await AyarlarAsync(admin, new() { ["SmsApiKey"] = SmsAnahtari });
    }

    [Fact]
    public void SmsNumaralari_UlkeVeSifirOnekiAtilir_SabitHatVeTekrarDuser()
        => Assert.Equal(new[] { "5321234567", "5551112233" },
            SmsServisi.Temizle(new[] { "+90 532 123 45 67", "0532 123 45 67", "0212 123 45 67", "555-111-22-33", "12345" }));
}
