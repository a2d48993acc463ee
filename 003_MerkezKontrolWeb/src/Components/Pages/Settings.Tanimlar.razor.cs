/*
 * Holds the static tables that the Settings page partial class uses to build its settings screen.
 * Each entry in the settings table has a setting key, a Turkish label, a help text, a sample
 * value, a category code and an inline CSS style. The category code links an entry to the
 * navigation sections. Each section lists the category codes it shows, along with an id, a title,
 * a menu group and search keywords. A separate case-insensitive dictionary maps other setting keys
 * directly to a section id, and a short tuple list pairs notification event keys with display
 * labels. All four tables are static readonly fields, so they are built once and shared by every
 * instance of the page.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using System.Text.Json;
using System.Net.Http.Json;

namespace MerkezKontrol.Web.Components.Pages;

public partial class Settings
{
    /// <summary>
    /// Editable settings table. Constructor arguments are, in order: key, label, help text, sample
    /// value, category code and inline style. The category code decides which section shows the
    /// entry. For example, DbBackupHour has category dbbackup, which the yedek section lists, so it
    /// appears under Yedekleme. Every code used here is listed by exactly one section, except
    /// dhcp-servers and dhcp-sms, which no section lists because the dhcp section's list is empty.
    /// Secret fields use masked dots as their sample value. Numeric fields mostly get width:200px
    /// and free text gets width:100%. GarantiSorguAdresleri also gets a min-height for its
    /// multi-line marka=adres input.
    /// </summary>
    private static readonly SettingItem[] _settingItems = new SettingItem[]
    {
        new("ServerUrl", "Sunucu URL", "Ajan ve web arayüzünün bağlandığı sunucu adresi", "https://sunucu:5000", "connection", "width:100%;"),
        new("SoftwareSharePaths", "Yazılım Paylaşım Yolu", "Yazılım paketlerinin depolandığı ağ paylaşım yolu", "\\\\sunucu\\yazilimlar", "software", "width:100%;"),
        new("AgentDownloadUrl", "Ajan İndirme URL", "Ajan kurulum dosyasının indirileceği adres", "https://sunucu:5000/downloads/agent.exe", "software", "width:100%;"),
        new("HeartbeatIntervalSeconds", "Heartbeat Aralığı (saniye)", "Ajanların sunucuya kalp atışı gönderme sıklığı", "30", "general", "width:200px;"),
        new("PingTimeoutMs", "Ping Timeout (ms)", "Bulk ping işleminde bekleme süresi", "1500", "general", "width:200px;"),
        new("OrganizationName", "Kurum Adı", "Arayüzde görüntülenecek kurum adı (boş bırakılırsa ürün adı görünür)", "Kurum adınız", "general", "width:100%;"),
        new("PingIntervalMinutes", "Ping Aralığı (dakika)", "Ağ cihazları ve yazıcılara otomatik ping sıklığı", "5", "scan", "width:200px;"),
        new("SnmpScanIntervalHours", "SNMP Tarama Aralığı (saat)", "Switch'lerin otomatik SNMP tarama sıklığı", "24", "scan", "width:200px;"),
        new("ResolveIntervalMinutes", "IP Çözümleme Aralığı (dakika)", "Port eşleştirme IP güncellemesi sıklığı", "30", "scan", "width:200px;"),
        new("AgentAutoUpdateIntervalHours", "Otomatik Güncelleme Aralığı (saat)", "Ajanların sunucudan yeni versiyon kontrolü yapma sıklığı (0 = devre dışı)", "24", "general", "width:200px;"),
        new("GarantiSorguAcik", "Otomatik Garanti Sorgusu", "Aktif ise garanti bilgisi üreticiden periyodik olarak çekilir ve saklanır. Kimlik bilgisi girilmemişse hiçbir sorgu yapılmaz (true/false)", "true", "garanti", "width:100%;"),
        new("GarantiSorguAralikSaat", "Sorgu Aralığı (saat)", "Kaç saatte bir yeni makineler sorgulanır.", "24", "garanti", "width:200px;"),
        new("GarantiTazelemeGun", "Kaydı Yenileme (gün)", "Bu süreden eski kayıtlar yeniden sorgulanır. Elle girilen tarihler hiç sorulmaz.", "30", "garanti", "width:200px;"),
        new("GarantiSorguTurBasina", "Tur Başına Makine", "Her turda en çok kaç makine sorgulanır (üreticinin hız sınırına çarpmamak için).", "100", "garanti", "width:200px;"),
        new("GarantiDellClientId", "Dell TechDirect Client ID", "Dell TechDirect'e kaydolup Warranty API için onay aldıktan sonra verilen kimlik. Boşsa Dell makineleri otomatik sorgulanmaz.", "0123456789abcdef...", "garanti", "width:100%;"),
        new("GarantiDellSecret", "Dell TechDirect Secret", "Client ID'nin gizli anahtarı. Şifreli saklanır ve panele geri dönmez. Dell bu anahtarı yılda bir yeniletir.", "••••••", "garanti", "width:100%;"),
        new("GarantiSorguAdresleri", "Üretici Sorgu Adresleri", "API'si olmayan markalar için teknisyenin yönlendirileceği sayfalar. Her satır: marka=adres. Seri numarasının geleceği yere {seri} yazın. Boş adres o markanın düğmesini kaldırır. Boş bırakılırsa yerleşik liste kullanılır.", "casper=https://www.casper.com.tr/destek", "garanti", "width:100%; min-height:90px;"),
        new("SyslogAcik", "Merkezî Log Aktarımı", "Denetim izi kurumun SIEM/syslog sunucusuna da gönderilsin (true/false). Adres boşsa hiçbir paket gitmez.", "false", "syslog", "width:100%;"),
        new("SyslogSunucu", "Log Sunucusu", "SIEM/syslog sunucusunun adresi ya da IP'si. Boş bırakılırsa aktarım yapılmaz.", "siem.kurum.gov.tr", "syslog", "width:100%;"),
        new("SyslogPort", "Port", "Varsayılan 514.", "514", "syslog", "width:200px;"),
        new("SyslogProtokol", "Protokol", "udp ya da tcp. TCP kaybı önler, UDP sunucuyu yavaşlatmaz.", "udp", "syslog", "width:200px;"),
        new("ParolaEnAzUzunluk", "En Az Uzunluk", "Yerel hesap parolalarının en az kaç karakter olacağı. 8'in altı kabul edilmez.", "10", "parola", "width:200px;"),
        new("ParolaKarmasiklik", "Karmaşıklık Zorunlu", "Parola; küçük harf, BÜYÜK harf, rakam ve simge gruplarından en az üçünü içersin (true/false)", "true", "parola", "width:100%;"),
        new("AdRolGeriAlma", "AD Grubundan Çıkanın Rolü Geri Alınsın", "Aktıf ise, AD grubu eşlemesiyle verilmiş bir rol, kişi o gruptan çıkarıldığında bir sonraki girişinde geri alınır. Eşlemede hiç geçmeyen (panelden elle verilen) roller etkilenmez. Kapatırsanız roller yalnızca eklenir ve zamanla birikir (true/false)", "true", "addizin", "width:100%;"),
        new("ParolaGecmisSayisi", "Tekrar Kullanım Engeli", "Son kaç parola yeniden kullanılamaz (0 = kontrol yok). Mevcut parola her durumda reddedilir.", "3", "parola", "width:200px;"),
        new("ParolaGecerlilikGun", "Geçerlilik Süresi (gün)", "Parola kaç günde bir değiştirilmeli (0 = süresiz). Açarsanız süresi dolan kullanıcı panele girer ama değiştirene kadar parola ekranında tutulur.", "0", "parola", "width:200px;"),
        new("KunyeEnabled", "Künye No Takibi", "Aktif ise cihaz ve bileşen detaylarında künye numarası alanları gösterilir (true/false)", "true", "features", "width:100%;"),
        new("KunyeSorguAdresi", "Künye Sorgu Adresi", "Künye numarasına tıklanınca açılan kurum sorgu sayfası. Numaranın geleceği yere {kunye} yazın. BOŞ BIRAKILIRSA sorgu düğmesi hiç görünmez. Varsayılan Sağlık Bakanlığı SBÜ adresidir; üniversite ve diğer kurumlar kendi adresini yazar.", "https://sbu2.saglik.gov.tr/QR/QR.aspx?kno={kunye}", "features", "width:100%;"),
        new("KunyeSorguKaynagi", "Künye Sorgu Kaynağının Adı", "Sorgu penceresinin başlığında görünür: SBÜ, Taşınır Kayıt, Demirbaş gibi.", "SBÜ", "features", "width:100%;"),
        new("GuncellemeDenetimiAcik", "Yeni Sürüm Bildirimi", "Aktif ise sunucu yazılım sağlayıcısının sitesinden yeni sürüm bilgisini 12 saatte bir okur ve yöneticilere gösterir. Hiçbir şey indirmez ya da kurmaz; bilgi imzalıdır, imzası tutmayan bilgi gösterilmez (true/false)", "true", "features", "width:100%;"),
        new("GuncellemeDenetimAdresi", "Sürüm Bilgisi Adresi", "Yeni sürüm bilgisinin okunacağı adres. Boş bırakılırsa yazılım sağlayıcısının adresleri (talvirio.com.tr, olmazsa talvirio.com) sırayla denenir. Sunucu internete çıkamıyorsa kurum içi bir aynanın adresi yazılabilir.", "https://talvirio.com.tr/surum.json", "features", "width:100%;"),
        new("SessionControlEnabled", "Kullanıcı Oturum Kontrolü", "Aktif ise kullanıcıların eşzamanlı oturum sayısı kontrol edilir (true/false)", "false", "features", "width:100%;"),
        new("AutoShutdownEnabled", "Otomatik Kapatma Sistemi", "Aktif ise 'Otomatik Kapatma' menüsü açılır (ayar/hariç yapılabilir). Bu TEK BAŞINA kapatma yapmaz; zamanlanmış kapatma o menüdeki anahtarla ayrıca açılır (true/false)", "false", "features", "width:100%;"),
        new("AutoDeployNewComputers", "Yeni Bilgisayara Otomatik Ajan Kur", "Aktif ise AD'de yeni keşfedilen (agentsız) bilgisayarlara otomatik WMI ile ajan kurulur. Aşağıdaki Dağıtım Kimlik Bilgileri gerekir (true/false)", "false", "features", "width:100%;"),
        new("DeployUsername", "Dağıtım Kullanıcısı", "Panelden ve otomatik olarak ajan kurarken kullanılır; hedef makinede yerel yönetici olmalı (ör: DOMAIN\\administrator)", "DOMAIN\\administrator", "connection", "width:100%;"),
        new("DeployPassword", "Dağıtım Şifresi", "Dağıtım kullanıcısının şifresi. Boşsa panelden ajan kurulumu \"Erişim engellendi\" ile başarısız olur", "••••••", "connection", "width:100%;"),
        new("DeployDomain", "Dağıtım Domaini", "Dağıtım için domain adı (boş bırakılabilir)", "talvirio.lokal", "connection", "width:100%;"),
        new("SessionControlDefaultMax", "Varsayılan Oturum Limiti", "Kuralı olmayan kullanıcılar için varsayılan max oturum sayısı (0=sınırsız, boş=kontrol yok)", "1", "features", "width:200px;"),
        new("KeyBackupPath", "Yedek Klasörü", "Anahtarların kopyalanacağı klasör. Başka bir diski ya da ağ yolunu verin (ağ yolu kullanırsanız servis hesabının yazma yetkisi olmalı). Boş bırakılırsa sunucu klasörünün yanındaki Yedek dizini kullanılır.", "D:\\MerkeziKontrol\\Yedek", "keybackup", "width:100%;"),
        new("KeyBackupKeepDays", "Kaç Gün Saklansın", "Bu süreden eski günlük yedek klasörleri silinir.", "30", "keybackup", "width:200px;"),
        new("DbBackupPath", "Yedek Klasörü", "Veritabanı dökümünün yazılacağı klasör. Sunucunun diskinden BAŞKA bir yer verin (aynı disk bozulursa yedek de gider). Döküm önce sunucuda yerel geçici klasöre alınır, bittikten sonra buraya kopyalanır; bu yüzden ağ hedefi güvenlidir. Yerel disk, UNC paylaşımı ve WebDAV kullanılabilir — WebDAV için yol biçimi ornek: \\\\sunucu@SSL\\DavWWWRoot\\yedek ve Windows'ta WebClient servisi çalışıyor olmalı. Hedefin kimlik doğrulaması servis hesabıyla yapılır: NSSM servisini o hesapla çalıştırın. Boş bırakılırsa sunucu klasörünün yanındaki Yedek\\Veritabani dizini kullanılır.", "D:\\MerkeziKontrol\\Yedek\\Veritabani", "dbbackup", "width:100%;"),
        new("DbBackupHour", "Yedek Saati (0-23)", "Gece yedeğinin alınacağı saat (İstanbul saati). Yoğun saatlere denk getirmeyin: döküm sırasında veritabanı okunur.", "3", "dbbackup", "width:200px;"),
        new("DbBackupKeepDays", "Kaç Gün Saklansın", "Bu süreden eski .sql.gz dosyaları silinir. En az 3 gün saklanır.", "14", "dbbackup", "width:200px;"),
        new("DbBackupSifre", "Yedek Şifresi", "Doldurulursa yedek AES-256 ile şifrelenir (.enc) ve hedefe ASLA düz dosya yazılmaz; yedeğiniz NAS'ta, ortak klasörde ya da bulutta okunamaz olur. DİKKAT: bu şifreyi kaybederseniz yedekler AÇILAMAZ — şifreyi yedekten ayrı bir yerde saklayın. Boş bırakılırsa şifreleme yapılmaz. Şifreli saklanır, panele geri dönmez.", "••••••", "dbbackup", "width:100%;"),
        new("DbBackupToolPath", "mysqldump Yolu", "Boş bırakılırsa PATH ve bilinen MySQL kurulum klasörleri taranır. Bulunamıyorsa tam yolu yazın.", "C:\\Program Files\\MySQL\\MySQL Server 8.0\\bin\\mysqldump.exe", "dbbackup", "width:100%;"),
        new("WebDavUrl", "WebDAV Sunucu Adresi", "Nextcloud/ownCloud adresi — ör. https://bulut.kurum.gov.tr. Ağ sürücüsü bağlamaya gerek yok: dosyalar doğrudan HTTP üzerinden yüklenir, çünkü Windows'un ağ sürücüsü kimliği servis hesabıyla doğrular ve uygulama şifresi taşıyamaz.", "https://bulut.kurum.gov.tr", "webdav", "width:100%;"),
        new("WebDavKullanici", "Kullanıcı Adı", "Kurumun WebDAV hesabı. Nextcloud'da AD/e-posta ile giriş yapılıyorsa dosya yolu iç kullanıcı kimliğiyle kurulur; bunu sunucudan kendimiz soruyoruz.", "bt.kullanici", "webdav", "width:100%;"),
        new("WebDavSifre", "Uygulama Şifresi", "Hesabın kendi şifresi DEĞİL: Nextcloud → Kişisel → Güvenlik → 'Uygulama şifresi oluştur' ile alınan anahtar. İptal edilince yalnızca bu bağlantı kapanır, hesap etkilenmez. Şifreli saklanır, panele geri dönmez.", "••••••", "webdav", "width:100%;"),
        new("WebDavYedekKlasor", "Yedek Klasörü (uzak)", "Veritabanı yedeklerinin yükleneceği uzak klasör — ör. MerkezKontrol/Yedek. Boş bırakılırsa WebDAV'a yedek yüklenmez. Klasör yoksa oluşturulur. Yerel/ağ klasörüne alınan kopya yerinde kalır: iki ayrı yerde yedek demektir.", "MerkezKontrol/Yedek", "webdav", "width:100%;"),
        new("WebDavKayitKlasor", "Ekran Kaydı Klasörü (uzak)", "Biten ekran kayıtlarının yükleneceği uzak klasör — ör. MerkezKontrol/EkranKayitlari. Boş bırakılırsa yükleme yapılmaz. Kayıt sürerken kareler sunucuda yerel yazılır, oturum bitince yüklenir; yükleme yarım kalırsa kayıt yerelde korunur.", "MerkezKontrol/EkranKayitlari", "webdav", "width:100%;"),
        new("WebDavSertifikaYoksay", "Sertifika Hatasını Yoksay", "Yalnızca kendinden imzalı sertifika kullanan iç sunucular için. Açıkken araya giren biri trafiği okuyabilir; mümkünse kapalı tutun.", "false", "webdav", "width:100%;"),
        new("TonerAlertThreshold", "Toner Uyarı Eşiği (%)", "Bir sarf bu yüzdenin altına düşünce tesisin e-posta adresine (yoksa merkeze) uyarı gider. Aynı sarf için 3 günde bir posta atılır.", "15", "toner", "width:200px;"),
        new("TicketSlaAcil", "Acil (saat)", "Acil öncelikli talep için hedef çözüm süresi.", "4", "ticketsla", "width:200px;"),
        new("TicketSlaYuksek", "Yüksek (saat)", "Yüksek öncelikli talep için hedef çözüm süresi.", "8", "ticketsla", "width:200px;"),
        new("TicketSlaNormal", "Normal (saat)", "Normal öncelikli talep için hedef çözüm süresi.", "24", "ticketsla", "width:200px;"),
        new("TicketSlaDusuk", "Düşük (saat)", "Düşük öncelikli talep için hedef çözüm süresi.", "72", "ticketsla", "width:200px;"),
        new("SmsApiUrl", "SMS Servis Adresi", "SMS sağlayıcının JSON uç adresi. Boş bırakılırsa DHCP izleyicisinin ayarı kullanılır (eski kurulumlar bozulmasın diye).", "https://api.saglayici.com/sms/send", "sms", "width:100%;"),
        new("SmsApiId", "SMS API Kimliği", "Sağlayıcıdan alınan api_id.", "", "sms", "width:100%;"),
        new("SmsApiKey", "SMS API Anahtarı", "Sağlayıcıdan alınan api_key (şifreli saklanır).", "••••••", "sms", "width:100%;"),
        new("SmsSender", "Gönderen Başlığı", "Mesajda görünecek başlık (sağlayıcıda tanımlı olmalı).", "HASTANE", "sms", "width:100%;"),
        new("OturumKaydiSaniye", "Kare Aralığı (saniye)", "Kaç saniyede bir ekran karesi saklansın? Küçük değer daha akıcı kayıt ama daha çok disk demek (1-60).", "2", "kayit", "width:200px;"),
        new("OturumKaydiSaklamaGun", "Kaç Gün Saklansın", "Bu süreden eski ekran kayıtları (kareler dahil) silinir.", "30", "kayit", "width:200px;"),
        new("OturumKaydiArsivYolu", "Kayıt Arşiv Klasörü", "Biten ekran kayıtlarının taşınacağı klasör. Boş bırakılırsa kayıtlar sunucuda kalır. Kayıt SÜRERKEN kareler sunucuya yerel yazılır, oturum bitince klasör buraya taşınır — bu yüzden ağ hedefi (paylaşım, NAS, WebDAV) güvenlidir. WebDAV yol biçimi: \\\\sunucu@SSL\\DavWWWRoot\\kayitlar (Windows'ta WebClient servisi çalışmalı). Arşive ulaşılamazsa kayıt yerelde kalır, kayıp olmaz.", "\\arsiv\\EkranKayitlari", "kayit", "width:100%;"),
        new("ServerDiskWarnPercent", "Disk Uyarı Eşiği (%)", "Sunucu diskinde boş alan bu yüzdenin altına düşünce e-posta gider.", "10", "saglik", "width:200px;"),
        new("ServerDiskCriticalPercent", "Disk Kritik Eşiği (%)", "Bu yüzdenin altında ayrıca SMS gönderilir.", "5", "saglik", "width:200px;"),
        new("CevrimdisiUyariGunu", "Kaç gündür bağlanmıyorsa", "Bu kadar gündür bağlanmayan bilgisayarlar bildirilir.", "7", "cevrimdisi", "width:200px;"),
        new("HizTestiInternetAdresi", "Hız testi: internet ölçüm adresi", "Bilgisayar detayındaki hız testi, sunucuya olan hızın yanında bu adresten indirme hızını da ölçer. İnternete çıkışı olmayan kurumda boş bırakın: yalnızca sunucuya olan hız ölçülür.", "https://speed.cloudflare.com/__down?bytes=50000000", "cevrimdisi", "width:100%;"),
        new("KritikIzlemeDakika", "Kritik izleme süresi (dakika)", "Bilgisayar detayında \"Kritik izleme\" açılmış bir bilgisayar bu kadar dakikadan uzun çevrimdışı kalırsa nöbetçiye ve tesise hemen bildirim gider (2-240). Yalnızca işaretlenen bilgisayarlar için geçerlidir.", "5", "cevrimdisi", "width:200px;"),
        new("YazilimIzlemeListesi", "İzlenen yazılımlar", "Virgülle ayrılmış kelimeler (ör: torrent, teamviewer, anydesk, oyun). Bu kelimeleri içeren bir program KURULUNCA BT'ye posta gider. Boşsa yalnızca kayıt tutulur, posta gönderilmez.", "torrent, anydesk, teamviewer", "yazilimfark", "width:100%;"),
        new("TalepSlaHatirlatmaSaati", "Hatırlatma aralığı (saat)", "Süre aşan talep kapanmazsa kaç saatte bir tekrar hatırlatılsın.", "24", "slauyari", "width:200px;"),
        new("YedekTatbikatGunu", "Ayın Günü", "Sınamanın yapılacağı gün (1-28). Gece 03:00'te çalışır.", "7", "tatbikat", "width:200px;"),
        new("TalepMailHost", "IMAP Sunucu", "Taleplerin okunacağı posta kutusunun IMAP adresi (ör: outlook.office365.com).", "imap.kurum.gov.tr", "talepmail", "width:100%;"),
        new("TalepMailPort", "IMAP Port", "993 = SSL, 143 = StartTLS.", "993", "talepmail", "width:200px;"),
        new("TalepMailUser", "Posta Kutusu", "Hangi kutudan okunacak. BOŞ BIRAKILIRSA Posta ve SMS bölümündeki SMTP kullanıcısı kullanılır — çoğu kurumda gönderen ve okunan kutu aynıdır, aynı bilgiyi iki kez girmeniz gerekmez.", "bilgiislem@kurum.gov.tr", "talepmail", "width:100%;"),
        new("TalepMailPassword", "Posta Şifresi", "Kutunun şifresi (şifreli saklanır). BOŞ BIRAKILIRSA SMTP şifresi kullanılır.", "••••••", "talepmail", "width:100%;"),
        new("TalepMailFolder", "Klasör", "Okunacak klasör. Boşsa INBOX.", "INBOX", "talepmail", "width:220px;"),
        new("TalepMailIntervalMinutes", "Kontrol Aralığı (dk)", "Kutuya kaç dakikada bir bakılsın.", "5", "talepmail", "width:200px;"),
        new("TalepMailAllowedDomains", "İzin Verilen Etki Alanları", "Virgülle: kurum.gov.tr, saglik.gov.tr. BOŞ BIRAKILIRSA her adresten gelen posta talep açar (spam riski).", "kurum.gov.tr", "talepmail", "width:100%;"),
        new("GpupdateIntervalHours", "Yenileme Aralığı (saat)", "Kaç saatte bir yenilensin. En az 1, en çok 168 (bir hafta). Çoğu kurumda 12 saat yeterlidir; makineler aynı anda değil, ajanın kendi sayacına göre yeniler.", "12", "gpupdate", "width:200px;"),
        new("SnmpTrapPort", "Trap Portu", "Cihazların bildirim göndereceği UDP port (standart 162). Güvenlik duvarında açık olmalı.", "162", "snmptrap", "width:200px;"),
        new("UzakEkranMaxFps", "Saniyedeki Kare Sayısı", "Uzak ekranda saniyede en çok kaç kare gönderilsin (1-60, boşsa 25). Ajan bu sayıya uyar, makinelere ayrıca bir şey kurmak gerekmez. Yükseltmek akıcılığı artırır ve bant genişliği ister: 1080p ekranda kare ~140 KB, yani 25 kare ≈ 3,5 MB/sn. Değişmeyen ekran hiç gönderilmediği için hareketsiz masaüstünde bu maliyet oluşmaz.", "25", "uzakekran", "width:200px;"),
        new("YonetimRaporuGunu", "Ayın Günü", "Raporun gönderileceği gün (1-28).", "1", "yonetimrapor", "width:200px;"),
        new("YonetimRaporuSaati", "Saat", "Gönderim saati (0-23, İstanbul).", "8", "yonetimrapor", "width:200px;"),
        new("YonetimRaporuAlicilar", "Alıcılar", "Virgülle ayrılmış adresler. Boşsa BT bildirim adresleri kullanılır.", "mudur@kurum.gov.tr", "yonetimrapor", "width:100%;"),
        new("LogRetentionAuditDays", "Denetim Kayıtları (gün)", "Oturum açma/kapama, USB takılma, uzak bağlantı, dosya transferi ve ajan dağıtım kayıtları. Denetim için gerekebileceğinden uzun tutulur.", "365", "logretention", "width:200px;"),
        new("LogRetentionOperationalDays", "İşletim Kayıtları (gün)", "Açılış/kapanış geçmişi, uyarılar, zamanlanmış görev ve tarama kayıtları, mail günlüğü. 90 günün altına inilemez: cihaz detayındaki \"Son 90 Gün\" çalışma süresi raporu eksik kalır.", "180", "logretention", "width:200px;"),
        new("LogRetentionUpdateDays", "Ajan Güncelleme Kayıtları (gün)", "Ajan sürüm güncelleme denemeleri. Kısa sürede değerini kaybeder.", "30", "logretention", "width:200px;"),
        new("LogRetentionFileDays", "Sunucu Log Dosyaları (gün)", "Sunucunun diske yazdığı .log dosyaları. NSSM dosyayı 20 MB'ta döndürüp yenisini açar ama eskileri silmez; birikince disk dolar. 7 günün altına inilemez. O an yazılmakta olan dosyaya dokunulmaz.", "30", "logretention", "width:200px;"),
        new("SmtpHost", "SMTP Sunucu", "Mail sunucu adresi (ör: smtp.office365.com)", "smtp.office365.com", "mail", "width:100%;"),
        new("SmtpPort", "SMTP Port", "Mail sunucu portu (587=StartTLS, 465=SSL, 25=Plain)", "587", "mail", "width:200px;"),
        new("SmtpUsername", "SMTP Kullanıcı", "Mail sunucu kullanıcı adı", "bilgi@kurum.gov.tr", "mail", "width:100%;"),
        new("SmtpPassword", "SMTP Şifre", "Mail sunucu şifresi", "••••••", "mail", "width:100%;"),
        new("SmtpUseSsl", "SSL/TLS Kullan", "StartTLS ile güvenli bağlantı (true/false)", "true", "mail", "width:200px;"),
        new("SmtpSenderEmail", "Gönderen E-posta", "Mailların gönderileceği e-posta adresi", "bilgi@kurum.gov.tr", "mail", "width:100%;"),
        new("SmtpSenderName", "Gönderen Adı", "Mail gönderen adı", "MerkezKontrol", "mail", "width:100%;"),
        new("PasswordMaxAgeDays", "Şifre Max Süresi (gün)", "AD şifre politikası max süresi", "90", "notification", "width:200px;"),
        new("PasswordExpiryWarningDays", "Şifre Uyarı Süresi (gün)", "Şifre süresi dolmadan kaç gün önce uyarı gönderilsin", "7", "notification", "width:200px;"),
        new("PasswordExpiryNotificationEnabled", "Şifre Süresi Bildirimi", "Şifresi dolacak kullanıcılara otomatik mail gönder (true/false)", "false", "notification", "width:200px;"),
        new("ItNotificationEmails", "BT Bildirim E-postaları", "Önemli olayların bildirileceği BT ekibi e-posta adresleri (virgülle ayırın)", "it@kurum.gov.tr", "notification", "width:100%;"),
        new("EventNotificationEnabled", "Olay Bildirimleri", "Önemli olaylarda BT ekibine mail gönder (true/false)", "false", "notification", "width:200px;"),
        new("EventNotificationTypes", "Bildirim Olay Türleri", "Bildirilecek olay türleri (virgülle ayırın: agent-offline,deployment-fail,disk-critical,security)", "agent-offline,deployment-fail,disk-critical", "notification", "width:100%;"),
        new("TesisRaporuAcik", "Haftalık Tesis Raporu", "Her tesise kendi bilgisayarlarının durumunu mail at (true/false)", "false", "notification", "width:200px;"),
        new("TesisRaporuGun", "Rapor Günü", "Haftanın günü: 1=Pazartesi ... 7=Pazar", "1", "notification", "width:160px;"),
        new("TesisRaporuSaat", "Rapor Saati", "0-23 arası, İstanbul saati", "8", "notification", "width:160px;"),
        new("TalepBildirimAcik", "Talep Bildirimleri", "Talep açıldığında/kapandığında tesise ve üstlenen kişiye mail (true/false)", "false", "notification", "width:200px;"),
        new("DhcpMonitorAllowedServers", "Yetkili DHCP Sunucu IP'leri", "Bu listedeki IP'lerden gelen DHCP yanitlari normal kabul edilir (virgülle ayirin)", "10.0.0.1, 10.0.0.2", "dhcp-servers", "width:100%;"),
        new("DhcpMonitorNetworkInterface", "Ag Arayuzu", "Dinlenecek ag arayuzu (bos ise otomatik seciilr, orn: Intel, Realtek, Ethernet)", "", "dhcp-servers", "width:300px;"),
        new("DhcpMonitorSmsApiUrl", "SMS API URL", "SMS gonderim servisi adresi", "https://api.toplusmspaketleri.com/api/v1/1toN", "dhcp-sms", "width:100%;"),
        new("DhcpMonitorSmsApiId", "API ID", "SMS servisi api_id degeri", "", "dhcp-sms", "width:300px;"),
        new("DhcpMonitorSmsApiKey", "API Key", "SMS servisi api_key degeri", "", "dhcp-sms", "width:300px;"),
        new("DhcpMonitorSmsSender", "Gönderen Adi", "SMS gönderen basligi", "MERKEZKONTROL", "dhcp-sms", "width:300px;"),
    };

    /// <summary>
    /// Gezinme menüsündeki bölümler.
    /// </summary>
    private static readonly Bolum[] Bolumler =
    {
        new("durum", "Durum", "Sistem", Array.Empty<string>(), "hazirlik kontrolu sunucu bilgileri surum versiyon disk bellek"),
        new("genel", "Genel", "Sistem", new[] { "connection", "general", "software", "scan" }, "sunucu baglantisi kurum adi dagitim kimlik yazilim paylasimi otomatik tarama zamanlamasi ping snmp"),
        new("ozellik", "Özellikler", "Sistem", new[] { "features", "garanti" }, "kunye guncelleme surum bildirimi otomatik kapatma oturum kontrolu garanti dell"),
        new("gorunum", "Görünüm", "Sistem", Array.Empty<string>(), "ajan ikonu logo tepsi", true),
        new("posta", "Posta ve SMS", "Bildirim", new[] { "mail", "notification", "sms" }, "smtp e-posta eposta bildirim alicilari parola suresi sms gonderilemeyen postalar kuyruk"),
        new("uyari", "Uyarılar ve Raporlar", "Bildirim", new[] { "cevrimdisi", "yazilimfark", "saglik", "toner", "yonetimrapor" }, "baglanmayan bilgisayar cevrimdisi yazilim degisiklik sunucu sagligi toner aylik yonetim raporu"),
        new("talep", "Destek Talepleri", "Bildirim", new[] { "ticketsla", "slauyari", "talepmail" }, "talep ariza sla e-posta ile talep imap talep sahibi"),
        new("guvenlik", "Güvenlik", "Güvenlik", new[] { "parola" }, "parola politikasi iki adimli dogrulama 2fa https sertifika"),
        new("ad", "Active Directory", "Güvenlik", new[] { "addizin" }, "ldap domain ou etki alani grup eslemesi rol"),
        new("uzak", "Uzak Bağlantı", "Güvenlik", new[] { "uzakekran", "kayit" }, "uzak ekran izleme kare hizi tarayici gecmisi oturum ekran kaydi"),
        new("yedek", "Yedekleme", "Veri", new[] { "dbbackup", "webdav", "tatbikat", "keybackup" }, "veritabani yedek webdav nextcloud tatbikat anahtar yedekleme"),
        new("gunluk", "Günlükler", "Veri", new[] { "logretention", "syslog" }, "log saklama temizlik siem syslog merkezi log aktarimi"),
        new("ag", "Ağ ve Cihazlar", "Ağ", new[] { "snmptrap", "gpupdate" }, "snmp trap grup ilkesi gpupdate"),
        new("dhcp", "DHCP İzleme", "Ağ", Array.Empty<string>(), "dhcp monitor npcap sahte dhcp"),
    };

    /// Ayar anahtarından sekmeye.
    private static readonly Dictionary<string, string> AnahtarBolumu =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["TalepSistemiAcik"] = "talep", ["TalepSlaUyariAcik"] = "talep",
            ["TalepMailEnabled"] = "talep", ["TalepMailReply"] = "talep",
            ["TalepSahibiBildirim"] = "talep",
            ["DbBackupEnabled"] = "yedek", ["YedekTatbikatAcik"] = "yedek",
            ["KeyBackupEnabled"] = "yedek", ["WebDavYedekKlasor"] = "yedek",
            ["LogRetentionEnabled"] = "gunluk",
            ["OturumKaydiAcik"] = "uzak", ["OturumKaydiKullaniciyaBildir"] = "uzak",
            ["UzakBaglantiIzlemeIleBasla"] = "uzak", ["TarayiciGecmisiAcik"] = "uzak",
            ["CevrimdisiUyariAcik"] = "uyari", ["YazilimDegisiklikAcik"] = "uyari",
            ["ServerHealthEnabled"] = "uyari", ["TonerAlertEnabled"] = "uyari",
            ["YonetimRaporuAcik"] = "uyari",
            ["SmsEnabled"] = "posta", ["ItNotificationEmails"] = "posta",
            ["EventNotificationTypes"] = "posta",
            ["TwoFactorRequired"] = "guvenlik",
            ["SnmpTrapEnabled"] = "ag", ["GpupdateEnabled"] = "ag", ["GpupdateForce"] = "ag",
        };

    /// <summary>
    /// Notification event types as key and label pairs. The keys use the same lowercase, hyphenated
    /// form as the comma-separated EventNotificationTypes setting. That setting's sample value,
    /// agent-offline,deployment-fail,disk-critical, shares only deployment-fail with this list;
    /// ad-sync-fail and password-expiry do not appear in it. The array holds three entries.
    /// </summary>
    private static readonly (string key, string label)[] _notificationTypes = new[]
    {
        ("deployment-fail", "Dağıtım Hatası"),
        ("ad-sync-fail", "AD Senkron Hatası"),
        ("password-expiry", "Şifre Süresi Raporu (IT'ye toplu)"),
    };
}
