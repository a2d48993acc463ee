/*
 * Holds the whole guide as static data in Bolumler: 14 sections, each with an anchor Id, a
 * numbered title, an optional summary and an array of Konu topics. Each topic carries a title, an
 * optional description, arrays of steps and notes, and an optional relative screen route. The
 * page's search and render code read only this array, so its order is the order of both the
 * contents list and the body, and the numbers in the titles are plain text, not derived from
 * position. Text other than titles may use **bold** markers. Id values become element ids and link
 * fragments, so each stays distinct.
 */
namespace MerkezKontrol.Web.Components.Pages;

public partial class Kilavuz
{
    /// <summary>
    /// Konular order is the display order within the section. A null or empty Ozet means no summary
    /// paragraph is drawn.
    /// </summary>
    private sealed record Bolum(
        string Id,
        string Baslik,
        string? Ozet,
        Kilavuz.Konu[] Konular);

    // Her konu, isteğe bağlı olarak ilgili ekrana götüren bir bağlantı taşır.
    private sealed record Konu(
        string Baslik,
        string? Aciklama,
        string[] Adimlar,
        string[] Notlar,
        string? Ekran = null);

    /// <summary>
    /// Lets the topic data write arrays as A("…", "…") through params; it returns the argument
    /// array itself.
    /// </summary>
    private static string[] A(params string[] x) => x;
    /// <summary>
    /// One shared empty array for topics with no steps or notes. Using it instead of null lets the
    /// page's Length checks and its Any searches run without null handling.
    /// </summary>
    private static readonly string[] Yok = Array.Empty<string>();

    // Notlar içeri kodlanmış güvenlidir; kod olarak görünen anlatımda
    // değişiklik gerekirse yalın **kalın** ver.
    private static readonly Bolum[] Bolumler =
    {
        new(
            Id: "baslarken",
            Baslik: "1. Başlarken",
            Ozet: "Panele giriş, hesabınızın güvenliği ve ekranı kendinize göre ayarlamanın yolları.",
            Konular: new[]
            {
                new Konu(
                    Baslik: "Giriş yapmak",
                    Aciklama: "Panel adresini tarayıcınızda açın ve size verilen kullanıcı adı ile parolayı yazın. Kurumunuz Active Directory kullanıyorsa Windows hesabınızla girebilirsiniz.",
                    Adimlar: A(
                        "Kullanıcı adınızı ve parolanızı yazın.",
                        "Her gün parola yazmak istemiyorsanız **Beni hatırla** kutusunu işaretleyin; oturumunuz bu bilgisayarda 7 gün açık kalır. Seçiminiz bu tarayıcıda hatırlanır, bir sonraki girişte kutu işaretli gelir.",
                        "Hesabınızda iki adımlı doğrulama açıksa bir sonraki ekranda telefonunuzdaki doğrulayıcı uygulamanın ürettiği 6 haneli kodu yazın. Kod tamamlanınca kendiliğinden gönderilir."),
                    Notlar: A(
                        "Ortak kullanılan bir bilgisayarda **Beni hatırla** seçeneğini işaretlemeyin.",
                        "Oturum süresi dolunca (Beni hatırla olmadan 8 saat) parola ve iki adımlı doğrulama kodu yeniden sorulur.",
                        "Parolanızı değiştirdiğinizde diğer bilgisayarlarda açık kalmış oturumlarınız kapanır; bu bilinçli bir güvenlik önlemidir.")),

                new Konu(
                    Baslik: "İki adımlı doğrulama",
                    Aciklama: "Parolanız ele geçse bile hesabınıza girilememesi için telefonunuzdaki bir doğrulayıcı uygulamayla (Google Authenticator, Microsoft Authenticator vb.) ikinci bir kod istenir.",
                    Adimlar: A(
                        "Menünün altındaki kullanıcı adınızın yanından **Profilim** ekranını açın.",
                        "İki adımlı doğrulama bölümünde etkinleştirme adımını başlatın ve ekrandaki karekodu telefonunuzdaki uygulamayla okutun. Kameranız yoksa karekodun altındaki anahtarı elle girebilirsiniz.",
                        "Uygulamanın ürettiği kodu yazıp onaylayın.",
                        "Ekranda gösterilen **kurtarma kodlarını** güvenli bir yere yazın. Bu kodlar yalnızca bir kez gösterilir; telefonunuza erişemediğinizde giriş için kullanılır."),
                    Notlar: A(
                        "Telefonunuzu değiştirdiyseniz ya da bozulduysa Profilim'deki **Telefonumu değiştirdim / bozuldu** seçeneğiyle doğrulayıcıyı yeniden bağlayın; eski kodlar geçersiz olur.",
                        "Aynı kodu ikinci bir cihazda (ör. tablet) da görmek istiyorsanız **İkinci cihaz karekodu** seçeneğini kullanın; bu işlem ilk cihazı geçersiz kılmaz.",
                        "Panele hiç giremiyorsanız yöneticinizden iki adımlı doğrulamanızı sıfırlamasını isteyin."),
                    Ekran: "profil"),

                new Konu(
                    Baslik: "Yazı boyutu ve tema",
                    Aciklama: "Yazıları büyütebilir, açık ya da koyu tema seçebilirsiniz. Tercihiniz hesabınıza kaydedilir; başka bir bilgisayardan girdiğinizde de aynı görünümle açılır.",
                    Adimlar: A(
                        "**Profilim** ekranında Görünüm bölümünü açın.",
                        "**Yazı boyutu** ve **Tema** seçeneklerinden birini seçin; değişiklik hemen uygulanır."),
                    Notlar: A(
                        "Menünün altındaki tema düğmesiyle de açık/koyu tema arasında hızlıca geçebilirsiniz."),
                    Ekran: "profil"),

                new Konu(
                    Baslik: "Menüyü kullanmak",
                    Aciklama: "Sol menü konulara göre gruplanmıştır. Grup başlığına tıklayarak açıp kapatabilirsiniz.",
                    Adimlar: A(
                        "Aradığınız ekranın adını menünün üstündeki arama kutusuna yazın; menü yalnızca eşleşen ekranları gösterir.",
                        "Daha geniş çalışma alanı için menüyü daraltma düğmesiyle simge şeridine indirin (klavyede **Ctrl+B**). Simgenin üzerine geldiğinizde ekranın adı görünür."),
                    Notlar: A(
                        "Menüde göremediğiniz bir ekran, rolünüzde o ekranın yetkisi olmadığı anlamına gelir.")),

                new Konu(
                    Baslik: "Telefon ve tablet",
                    Aciklama: "Panel telefonda ve tablette de çalışır. Dar ekranda menü, sol üstteki düğmeyle açılan bir çekmeceye dönüşür.",
                    Adimlar: A(
                        "Panel adresini telefonunuzun tarayıcısında açın.",
                        "iPhone/iPad'de Safari'nin **Paylaş** menüsünden **Ana Ekrana Ekle**, Android'de Chrome menüsünden **Ana ekrana ekle** seçeneğini kullanın.",
                        "Ana ekrana eklenen simgeden açılan panel tam ekran çalışır; uzak bağlantıda tarayıcı çubuğu yer kaplamaz."),
                    Notlar: A(
                        "Ana ekrana ekleme ve bazı pano özellikleri yalnızca panel **https** adresiyle açıldığında çalışır.")),
            }),

        new(
            Id: "dashboard",
            Baslik: "2. Dashboard ve bilgisayar kartları",
            Ozet: "Dashboard, yönettiğiniz bütün bilgisayarları kartlar halinde gösterir. Günlük işin büyük kısmı buradan başlar.",
            Konular: new[]
            {
                new Konu(
                    Baslik: "Kartları okumak",
                    Aciklama: "Her kart bir bilgisayardır. Kartın sol kenarındaki renk bandı durumu gösterir: **yeşil** çevrimiçi, **sarı** meşgul (uzak bağlantı açık), **gri** çevrimdışı.",
                    Adimlar: A(
                        "Kartın üst bandında bilgisayarın adı, altında IP adresi, işlemci/bellek kullanımı ve oturum açmış kullanıcı yer alır.",
                        "Alt satırda ajan sürümü, son görülme zamanı ve varsa künye (demirbaş) numarası bulunur.",
                        "Karta tıkladığınızda işlem menüsü açılır: **Bağlan**, **Detay**, mesaj gönderme gibi işlemler buradadır."),
                    Notlar: A(
                        "Çevrimdışı bir kartta gördüğünüz işlemci, bellek ve kullanıcı bilgisi **son bilinen** değerdir, canlı değildir.")),

                new Konu(
                    Baslik: "Aramak ve süzmek",
                    Aciklama: "Üstteki arama kutusu bilgisayar adı, açıklama, IP adresi ve kullanıcıda arar. Türkçe harfleri yazmanız gerekmez: **zuleyha** yazmak **Züleyha** kaydını da bulur.",
                    Adimlar: A(
                        "Arama kutusuna adın, IP'nin ya da kullanıcının bir kısmını yazın.",
                        "Durum, tesis ve diğer seçicilerle listeyi daraltın.",
                        "Kart ya da liste görünümü arasında görünüm düğmesiyle geçin."),
                    Notlar: Yok),

                new Konu(
                    Baslik: "Toplu işlem",
                    Aciklama: "Birden fazla bilgisayarda aynı işlemi yapmak için kullanılır.",
                    Adimlar: A(
                        "**Toplu İşlem** düğmesine basın; kartlar seçilebilir hale gelir.",
                        "İşlem yapılacak bilgisayarları işaretleyin ya da **Tümünü Seç** kutusunu kullanın.",
                        "Açılan şeritten işlemi seçin: **Yeniden Başlat**, **Kapat**, **WOL Uyandır** (kapalı bilgisayarları ağ üzerinden açar), **Servis Restart**, **Toplu Mesaj**, **Görev Temizle** vb.",
                        "Komut gönderildiğinde sağ üstte bir bildirim çıkar (ör. \"uyandırma paketi gönderildi\"); sunucuya bağlı değilseniz \"gönderilmedi\" yazar. Birden çok bilgisayar seçtiyseniz kaçına gidip kaçına gidemediği yazar.",
                        "Onay penceresinde seçimi kontrol edip işlemi başlatın."),
                    Notlar: A(
                        "**Tümünü Seç** yalnızca o anda listede görünen (süzgeçten geçen) bilgisayarları seçer; arama yaptıktan sonra seçim yaparken bunu göz önünde bulundurun.",
                        "Çevrimdışı bilgisayarlara yeniden başlatma/kapatma komutu gönderilmez; ekranda \"çevrimdışı - gönderilmedi\" yazar.",
                        "Bilgisayarlar mesai saatinde kendiliğinden yeniden başlatılmaz; toplu yeniden başlatma her zaman sizin kararınızdır.")),
            }),

        new(
            Id: "detay",
            Baslik: "3. Bilgisayar detayı",
            Ozet: "Bir bilgisayarın bütün bilgileri ve ona yapılabilecek işlemler detay ekranındadır.",
            Konular: new[]
            {
                new Konu(
                    Baslik: "Detayı açmak",
                    Aciklama: "Panelde bilgisayar adı geçen her yerde (alarmlar, raporlar, oturum logları...) ada tıklamak o bilgisayarın detayını üstteki sekme şeridinde **yeni bir sekme** olarak açar. Bulunduğunuz liste, arama ve süzgeç yerinde kalır.",
                    Adimlar: A(
                        "Dashboard'da karta tıklayıp **Detay**'ı seçin ya da herhangi bir listede bilgisayar adına tıklayın.",
                        "Aynı anda birden fazla bilgisayarın detayını, uzak ekranını ve dosya yöneticisini açabilirsiniz; aralarında sekmelerle geçin.",
                        "İşiniz bitince sekmenin çarpısıyla kapatın; arkadaki ekrana dönersiniz."),
                    Notlar: Yok),

                new Konu(
                    Baslik: "Sekmeler",
                    Aciklama: "Detay ekranı bilgileri sekmelere ayırır: **Özet**, **Notlar**, **Donanım**, **Yazılımlar**, **Uygulamalar**, **Ağ**, **Kullanıcı Geçmişi**, **Yazıcılar**, **Görev Yöneticisi**, **Servisler**, **Başlangıç**, **Olay Günlüğü**, **Zamanlanmış Görevler**, **Uzak Komutlar**, **Çalışma Süresi**, **Bağlantı Logları**, **USB Olayları**, **Talepler** ve **İşlem Geçmişi**.",
                    Adimlar: A(
                        "Görev Yöneticisi sekmesinde çalışan programları görebilir, gerekirse sonlandırabilirsiniz. **CPU %** sütunu her programın o anki işlemci kullanımını gösterir ve liste buna göre sıralanır: bilgisayarı neyin yorduğu ilk satırdadır. **CPU Süresi** ise programın açıldığından beri kullandığı toplam süredir.",
                        "Servisler sekmesinden bir Windows servisini durdurup başlatabilirsiniz (yetkiniz varsa).",
                        "İşlem Geçmişi, bu bilgisayarda panelden kimin ne yaptığını gösterir."),
                    Notlar: A(
                        "Bazı sekmeler yalnızca ilgili yetkisi olan kullanıcılara görünür.")),

                new Konu(
                    Baslik: "Envanteri yenilemek",
                    Aciklama: "Donanım ve yazılım bilgisi bilgisayardan belirli aralıklarla gelir. Yeni bir program kurduysanız ya da parça değiştirdiyseniz hemen yenileyebilirsiniz.",
                    Adimlar: A(
                        "Detay ekranının üstündeki **Envanteri Yenile** düğmesine basın.",
                        "Bilgisayar çevrimiçiyse birkaç saniye içinde güncel bilgiler gelir."),
                    Notlar: Yok),

                new Konu(
                    Baslik: "Notlar",
                    Aciklama: "Bir bilgisayar hakkında bilinmesi gerekenleri (\"anakart değişti\", \"kablosu dolaptan geçiyor\") kayda geçirmek için kullanılır. Sekme başlığında not sayısı görünür.",
                    Adimlar: A(
                        "**Notlar** sekmesini açın.",
                        "Notunuzu yazın. **Herkese açık** kutusunu işaretlerseniz bilgisayarı görebilen herkes okur; işaretlemezseniz not yalnızca size görünür.",
                        "Kaydedin."),
                    Notlar: A(
                        "Bir notu yalnızca yazan kişi silebilir.")),

                new Konu(
                    Baslik: "Araçlar (portlar, güvenlik duvarı, kayıt defteri...)",
                    Aciklama: "**Araçlar** sekmesi bilgisayardan anlık bilgi okur: dinleyen portlar ve hangi programın dinlediği, güvenlik duvarı kuralları, ağ ayarları (IP, ağ geçidi, DNS, DHCP), aygıtlar, yerel hesaplar ve yöneticiler grubu, uygulanan grup ilkeleri, hesap olayları (hesap oluşturma/silme, parola sıfırlama, gruba ekleme) ve kayıt defteri.",
                    Adimlar: A(
                        "Bilgisayar detayında **Araçlar** sekmesini açın ve bir araca tıklayın. Sorgu o anda bilgisayarda çalışır; bilgisayar çevrimiçi olmalıdır.",
                        "**Güvenlik Duvarı**'nda **Yeni kural ekle** ile port ya da adres bazında izin/engel kuralı ekleyin. Panelden eklenen kural listede **Sil** düğmesiyle kaldırılır.",
                        "**Kayıt Defteri**'nde yolu yazın (ör. HKLM\\SOFTWARE\\Microsoft) ya da bir kovandan başlayıp alt anahtarlara tıklayarak ilerleyin.",
                        "**Aygıt Yöneticisi** varsayılan olarak yalnızca sorunlu aygıtları gösterir; hepsini görmek için kutuyu işaretleyin."),
                    Notlar: A(
                        "Sekme, komut çalıştırma yetkisi olan kullanıcılara görünür; her sorgu İşlem Logu'na yazılır.",
                        "Kayıt defteri yalnızca görüntülenir. HKLM\\SAM ve HKLM\\SECURITY gösterilmez. Kullanıcıya ait ayarlar için HKCU yerine HKU altındaki kullanıcı anahtarını açın.",
                        "Ajanın sunucuya bağlantısını kesecek bir güvenlik duvarı kuralı (portsuz ya da sunucu portunu kapsayan giden engel) kabul edilmez; bilgisayar panelden yönetilemez hale gelirdi.",
                        "Windows'un ve kurumun kendi güvenlik duvarı kuralları buradan silinemez.")),

                new Konu(
                    Baslik: "Hız testi",
                    Aciklama: "Bilgisayarın **panel sunucusuna** olan bağlantı hızını (gecikme, indirme, gönderme) ve internet indirme hızını ölçer. \"Uzak ekran yavaş\", \"yazılım inmiyor\" şikâyetinde sorunun ağda mı bilgisayarda mı olduğunu ayırır.",
                    Adimlar: A(
                        "Bilgisayar detayında **Araçlar → Hız Testi**'ne basın. Ölçüm birkaç saniye sürer.",
                        "\"Sunucu\" değerleri kurum içi ağı gösterir; uzak ekran ve yazılım dağıtımı bu hatta bağlıdır. \"İnternet\" değeri bilgisayarın dışarıya çıkış hızıdır."),
                    Notlar: A(
                        "Ölçüm o sırada hattı kullanır; çok yavaş hatlarda mesai içinde art arda çalıştırmayın.",
                        "Kurumun internete çıkışı yoksa internet ölçülemez; bu bir arıza değildir. İnternet ölçümünün adresi Sunucu Ayarları'ndaki **Hız testi: internet ölçüm adresi** ile değiştirilir ya da boş bırakılarak kapatılır.",
                        "Bilgisayardaki ajan 2.28.77 ya da daha yeni olmalıdır.")),

                new Konu(
                    Baslik: "Tarayıcı geçmişi (tesis bazında)",
                    Aciklama: "Bir bilgisayarda Chrome, Edge ve Firefox ile ziyaret edilen sayfaları gösterir. Kişisel veri olduğu için **üç koşul birden** aranır: tesiste özellik açık olmalı, kullanıcının ayrı bir yetkisi olmalı ve her görüntüleme kayda geçer.",
                    Adimlar: A(
                        "**Tesis Tanımları**'nda tesisi düzenleyip **Tarayıcı geçmişi görüntülemeye izin ver** kutusunu işaretleyin. Karar tesisindir; varsayılan kapalıdır.",
                        "**Roller**'de ilgili role **Tarayıcı Geçmişi** yetkisini verin. Bu yetki hiçbir hazır rolde yoktur.",
                        "Bilgisayar detayında **Araçlar → Tarayıcı Geçmişi**'ni açın, süreyi (24 saat / 7 gün / 30 gün) seçip **Geçmişi getir**'e basın."),
                    Notlar: A(
                        "Geçmiş sunucuda saklanmaz; yalnızca o istekte bilgisayardan okunur. İçerik işlem kaydına yazılmaz, **kimin hangi bilgisayara baktığı** yazılır.",
                        "Bir tesise bağlı olmayan bilgisayarlarda (tesis tanımlamayan kurumlar dahil) karar kurum genelindedir: **Ayarlar → Uzak Bağlantı → Uzak Ekran → Tarayıcı geçmişi görüntülenebilsin** seçeneği açılmalıdır (varsayılan kapalı).",
                        "Gizli pencerede (InPrivate / Incognito) gezilen sayfalar ve kullanıcının sildiği geçmiş görünmez. En çok 1000 kayıt gösterilir.",
                        "Kurumunuzun aydınlatma metni ve iç kuralları bu görüntülemeyi kapsamalıdır; özelliği açmadan önce veri sorumlunuza danışın.",
                        "Bilgisayardaki ajan 2.28.77 ya da daha yeni olmalıdır.")),

                new Konu(
                    Baslik: "Kritik izleme",
                    Aciklama: "Sunucu, kiosk ya da kesintisiz çalışması gereken bir bilgisayar çevrimdışı kaldığında **hemen** haber verir; geri geldiğinde de bildirir.",
                    Adimlar: A(
                        "Bilgisayar detayının başlığındaki **☆ Kritik izleme** düğmesine basın; düğme **★ Kritik izleme açık** olur.",
                        "Bilgisayar 5 dakikadan uzun çevrimdışı kalırsa nöbetçiye SMS, nöbetçi + tesis + merkez adreslerine e-posta gider ve **Alarmlar** ekranına \"Çevrimdışı\" satırı düşer."),
                    Notlar: A(
                        "Yalnızca işaretlediğiniz bilgisayarlar izlenir; her akşam kapanan yüzlerce bilgisayar için bildirim gitmez.",
                        "Bakım modundaki bilgisayar bildirilmez. Her kesinti bir kez bildirilir.",
                        "Süre (varsayılan 5 dakika) Sunucu Ayarları'ndaki **Kritik izleme süresi** ile değiştirilir.",
                        "Sunucu yeniden başlatıldığında ajanların yeniden bağlanması beklenir; sunucunun kendi yeniden başlaması bildirim üretmez.")),

                new Konu(
                    Baslik: "İzleme kuralları (hizmet, port, klasör)",
                    Aciklama: "Bilgisayarlarda **bir hizmetin çalışmasını**, **bir portun açık ya da kapalı kalmasını** ve **bir klasördeki dosyaların değişmemesini** izler; durum bozulduğunda kaydeder ve haber verir.",
                    Adimlar: A(
                        "**İzleme Kuralları** ekranında **Yeni kural**'a basın.",
                        "Ne izleneceğini seçin: **Hizmet** (ör. Spooler, MSSQLSERVER — Hizmetler penceresindeki \"Hizmet adı\"), **Port** (kapanınca ya da açılınca haber ver) ya da **Klasör** (içindeki bir dosya eklenir, değişir ya da silinirse).",
                        "Nerede izleneceğini seçin: tek bilgisayar, bir tesisin bütün bilgisayarları ya da bütün tesisler.",
                        "**Olaylar** sekmesinde ne zaman ne olduğunu görün; bir kuralın \"N sorun\" düğmesi o kuralın olaylarını açar."),
                    Notlar: A(
                        "Bilgisayar durumu dakikada bir denetler. Kural bilgisayara en geç birkaç dakikada ulaşır.",
                        "Bildirim açıksa nöbetçiye ve tesis sorumlusuna e-posta gider (hizmet ve portta SMS de) ve **Alarmlar**'a satır düşer. Aynı sorun aynı bilgisayarda 6 saatte bir (klasör değişikliği 30 dakikada bir) bildirilir; olay her seferinde kaydedilir.",
                        "Tesise yazılan hizmet kuralı, o hizmetin hiç kurulu olmadığı bilgisayarlarda olay üretmez.",
                        "Klasör izlemede alt klasörler 4 düzeye, toplam 5000 dosyaya kadar izlenir; Windows, Users ve ProgramData gibi sürekli değişen klasörler seçilemez (hosts dosyası için C:\\Windows\\System32\\drivers\\etc yazılabilir).",
                        "Bütün tesislere işleyen kuralı yalnızca merkez kullanıcıları yazar; tesis yetkilisi kendi tesisine ve kendi bilgisayarlarına kural yazar.",
                        "Kuralları bilgisayardaki ajan uygular (2.28.77 ve sonrası). Ajanı eski olan bilgisayar sayısı ekranın üstünde yazar."),
                    Ekran: "izleme"),

                new Konu(
                    Baslik: "Künye (demirbaş) numarası",
                    Aciklama: "Bilgisayarın kurumdaki demirbaş numarasını kaydeder. Künye etiket basımında, aramada ve raporlarda kullanılır.",
                    Adimlar: A(
                        "Dashboard kartının işlem menüsünden ya da detay ekranından künye numarasını girin.",
                        "Kurumunuzun demirbaş sorgu adresi tanımlıysa numaranın yanındaki büyüteç ile kaydı sorgulayabilirsiniz.",
                        "Etiket basmak için **Demirbaş Etiketi Bas** ekranını kullanın."),
                    Notlar: Yok,
                    Ekran: "etiketler"),
            }),

        new(
            Id: "uzak",
            Baslik: "4. Uzak bağlantı",
            Ozet: "Bilgisayarın ekranını görüp fare ve klavyeyle kullanmanızı sağlar.",
            Konular: new[]
            {
                new Konu(
                    Baslik: "Bağlanmak",
                    Aciklama: null,
                    Adimlar: A(
                        "Dashboard'da karta tıklayıp **Bağlan**'ı seçin ya da detay ekranındaki **Uzak Bağlantı** düğmesine basın.",
                        "Uzak ekran yeni bir sekmede açılır. Bilgisayarda oturum açmış kullanıcıya bağlantı bildirilir.",
                        "İşiniz bitince araç çubuğundaki **Bağlantıyı Kes** düğmesine ya da sekmenin çarpısına basın."),
                    Notlar: A(
                        "Bilgisayar bir **KVKK onay grubundaysa** bağlanmadan önce bilgisayardaki kullanıcıya onay sorulur; kullanıcı kabul edene kadar ekran açılmaz. Bekleme süresince ekranda bu yazar.",
                        "Ekran siyah geliyorsa birkaç saniye bekleyin; sorun sürerse \"Sık sorulanlar\" bölümüne bakın.")),

                new Konu(
                    Baslik: "İzleme ve denetim kipi",
                    Aciklama: "Uzak ekran iki kipte çalışır: **Denetim** kipinde fare ve klavye bilgisayara gider, **İzleme** kipinde yalnızca ekranı görürsünüz. Kurumunuz bağlantıların izleme kipinde başlamasını seçmiş olabilir.",
                    Adimlar: A(
                        "Araç çubuğundaki **İzleme / Denetim** düğmesine basarak kipler arasında geçin.",
                        "İzleme kipindeyken fare, klavye, pano ve Ctrl+Alt+Del gönderilmez; bilgisayardaki kullanıcının işini bozmadan bakabilirsiniz."),
                    Notlar: A(
                        "Kilitleme, oturumu kapatma ve yeniden başlatma gibi menü işlemleri izleme kipinde de kullanılabilir; bunlar bilinçli yönetici işlemleridir.")),

                new Konu(
                    Baslik: "Pano (kopyala / yapıştır)",
                    Aciklama: "Kendi bilgisayarınızla uzak bilgisayar arasında metin ve dosya aktarabilirsiniz.",
                    Adimlar: A(
                        "Uzak bilgisayarın içinde kopyalayıp yine orada yapıştırmak (**Ctrl+C**, **Ctrl+X**, **Ctrl+V**) normal bilgisayardaki gibi çalışır; metin de dosya da (ör. Gezgin'de **Ctrl+A** ile seçip başka klasöre kopyalamak) doğrudan uzak bilgisayarda yapılır.",
                        "Kendi bilgisayarınızda kopyaladığınız metni ya da dosyayı uzak ekranda **Ctrl+V** ile yapıştırın; uzak bilgisayara gönderilir.",
                        "Pano kutusunu araç çubuğundaki pano düğmesiyle açın; kutuya yazdığınız metni **Uzağa gönder** ile uzak panoya, **Uzaktan al** ile uzak panodakini kendi tarafınıza alabilirsiniz.",
                        "Uzak bilgisayarda kopyalanan dosyalar pano kutusunda listelenir; **İndir** ile kendi bilgisayarınıza alırsınız."),
                    Notlar: A(
                        "Tarayıcı, kendi bilgisayarınızın panosuna dosya koyamaz; uzaktaki dosyalar bu yüzden indirilir.",
                        "Panonuzun uzak bilgisayara kendiliğinden gönderilmesini istemiyorsanız pano kutusundaki anahtarı kapatın.")),

                new Konu(
                    Baslik: "Tuş kombinasyonları ve araç çubuğu",
                    Aciklama: "Ctrl, Alt ve Win ile yapılan kısayollar (Ctrl+A, Ctrl+S, Ctrl+Z, Alt+F gibi) klavyeden doğrudan uzak bilgisayara gider. Kendi bilgisayarınızın yakaladığı tuşlar (Ctrl+Alt+Del, Alt+Tab, Win, Win+R) ise menüden ya da tam ekrandan gönderilir.",
                    Adimlar: A(
                        "**Tam ekran** düğmesine basın: Chrome ve Edge'de (panel https ile açılıyorsa) **Alt+Tab**, **Win** tuşu ve **Alt+F4** artık uzak bilgisayara gider. Tam ekrandan çıkmak için **Esc** tuşunu basılı tutun.",
                        "Ya da araç çubuğundaki menüden **Ctrl + Alt + Del**, **Ctrl + Shift + Esc**, **Alt + Tab**, **Win**, **Win + R**, **Win + E**, **Win + D**, **Ctrl + W** gibi tuşları seçin.",
                        "Tuşlar takılı kalmış gibi davranıyorsa **Tuşları Sıfırla**'ya basın.",
                        "Bilgisayarda birden fazla monitör varsa monitör seçicisiyle hangi ekranı izleyeceğinizi seçin.",
                        "**Ekranı Kilitle**, **Oturumu Kapat**, **Yeniden Başlat** ve **Bilgisayarı Kapat** da aynı menüdedir. Yeniden başlatma, kapatma ve oturumu kapatma önce onay sorar; gönderildiğinde sağ üstte bildirim çıkar."),
                    Notlar: Yok),

                new Konu(
                    Baslik: "Oturumu konsola almak",
                    Aciklama: "Bilgisayara biri Uzak Masaüstü (RDP) ile bağlanıp pencereyi küçültmüş ya da kapatmışsa Windows o ekranı çizmez ve fare/klavye ulaşmaz. Panel bu durumda bir uyarı gösterir.",
                    Adimlar: A(
                        "Uyarıdaki **Oturumu konsola al** düğmesine basın ve onaylayın.",
                        "Oturum bilgisayarın kendi ekranına alınır; programlar kapanmaz ve görüntü gelir."),
                    Notlar: A(
                        "Bu işlem, bilgisayara Uzak Masaüstü ile bağlı olan kişinin bağlantısını keser.")),

                new Konu(
                    Baslik: "Tablette ve telefonda kullanım",
                    Aciklama: "Dokunmatik ekranda uzak masaüstü küçük görüneceği için yakınlaştırma ve hassas imleç araçları vardır.",
                    Adimlar: A(
                        "İki parmakla sıkıştırarak yakınlaştırın; yakınlaşmışken iki parmakla sürükleyerek görüntüyü kaydırın.",
                        "Tek parmak kipini seçin: **Dokunma** kipinde dokunduğunuz yere tıklanır, **Fare** kipinde parmağınız dokunmatik yüzey gibi imleci taşır ve imlecin durduğu yere tıklanır.",
                        "İki parmakla dokunmak sağ tıktır. Ekran klavyesini klavye düğmesiyle açın.",
                        "Sürükleyip bırakmak için **Sürükle** kipini kullanın; ekranı tam sığdırmak için sığdır düğmesine basın."),
                    Notlar: A(
                        "Uzak masaüstü için tableti yatay tutmanız önerilir.")),

                new Konu(
                    Baslik: "Misafir bağlantısı",
                    Aciklama: "Panel hesabı olmayan birine (ör. bir yazılım firmasının teknisyeni) tek bir bilgisayar için süreli erişim verir.",
                    Adimlar: A(
                        "Uzak ekranın menüsünden ya da detay ekranından **Misafir bağlantısı oluştur**'u seçin.",
                        "Süreyi ve misafirin yapabileceklerini (ekranı kullanma, dosya erişimi, pano) seçin; **Tek kullanımlık** seçeneği varsayılan olarak açıktır.",
                        "Oluşan bağlantıyı misafire iletin. Bağlantı süre dolunca, oturum kapanınca (tek kullanımlıksa) ya da siz iptal edince geçersiz olur."),
                    Notlar: A(
                        "Bağlantı adresi bir parola gibidir; yalnızca ilgili kişiye gönderin.",
                        "Misafir yalnızca o bilgisayarı görür ve yeniden başlatma/kapatma yapamaz.")),
            }),

        new(
            Id: "dosya",
            Baslik: "5. Dosya yöneticisi",
            Ozet: "Uzak bilgisayarın diskindeki dosyaları görmenizi, dosya göndermenizi ve almanızı sağlar.",
            Konular: new[]
            {
                new Konu(
                    Baslik: "Dosya göndermek ve almak",
                    Aciklama: null,
                    Adimlar: A(
                        "Detay ekranındaki **Dosya Yönetimi** düğmesiyle ya da uzak ekrandaki dosyalar düğmesiyle dosya yöneticisini açın.",
                        "Klasörlere çift tıklayarak ilerleyin.",
                        "Kendi bilgisayarınızdan dosya göndermek için dosyaları alana sürükleyip bırakın ya da dosya seçme düğmesini kullanın. Bir **klasörü** sürükleyip bırakabilir ya da **Klasör seç** ile seçebilirsiniz; alt klasörleriyle birlikte gönderilir.",
                        "Bir dosyayı ya da klasörü almak için yanındaki indirme düğmesine basın. Klasörler bilgisayarda sıkıştırılıp tek dosya olarak iner."),
                    Notlar: A(
                        "Panel bir dosyanın yazıldığını ancak bilgisayar onayladığında \"yazıldı\" olarak gösterir; \"gönderildi\" yazısı henüz yazılmadığı anlamına gelir.",
                        "Windows sistem klasörlerine dosya yazılamaz; panel bunu gönderimden önce söyler.")),

                new Konu(
                    Baslik: "Yeni klasör, yeniden adlandırma, silme",
                    Aciklama: null,
                    Adimlar: A(
                        "Yeni bir klasör için **Yeni klasör** düğmesine basıp adını yazın.",
                        "Bir dosyanın ya da klasörün adını değiştirmek için yanındaki kalem simgesine basın.",
                        "Silmek için çöp kutusu simgesine basın ve onaylayın."),
                    Notlar: A(
                        "Silme işlemi geri alınamaz.",
                        "Sürücü kökü, Windows ve Program Files gibi korunan konumlar ile kullanıcı profillerinin kendisi silinemez.")),
            }),

        new(
            Id: "dagitim",
            Baslik: "6. Ajan dağıtımı ve bilgisayar keşfi",
            Ozet: "Panelin bir bilgisayarı yönetebilmesi için o bilgisayara ajan kurulmalıdır.",
            Konular: new[]
            {
                new Konu(
                    Baslik: "Bilgisayarları bulmak",
                    Aciklama: "**Bilgisayar Keşfi** ekranı Active Directory'deki ve ağdaki bilgisayarları listeler; hangisinde ajan kurulu olduğunu gösterir.",
                    Adimlar: A(
                        "**Bilgisayar Keşfi** ekranını açın.",
                        "**Tümünü Tara** ile listeyi Active Directory'den güncelleyin; **Çevrimiçi Durumu Yenile** hangi bilgisayarların açık olduğunu denetler.",
                        "Etki alanı ve diğer süzgeçlerle listeyi daraltın."),
                    Notlar: Yok,
                    Ekran: "discovery"),

                new Konu(
                    Baslik: "Panelden ajan kurmak",
                    Aciklama: "**Ajan Dağıtım** ekranı seçtiğiniz bilgisayarlara ağ üzerinden ajan kurar.",
                    Adimlar: A(
                        "**Ajan Dağıtım** ekranında bilgisayarları seçin.",
                        "Kullanıcı adı ve parola alanlarını boş bırakabilirsiniz: bu durumda **Sunucu Ayarları**'ndaki dağıtım hesabı kullanılır.",
                        "Dağıtımı başlatın; ilerleme ekranda görünür."),
                    Notlar: A(
                        "Dağıtım hesabı, bilgisayarlarda yönetici yetkisi olan bir hesap olmalıdır. Hesap tanımlı değilse panel işe başlamadan bunu söyler.",
                        "Bir bilgisayar hiçbir tesisin IP aralığına ya da kuralına uymuyorsa, tesis yetkilisi o bilgisayara dağıtım yapamaz."),
                    Ekran: "deploy"),

                new Konu(
                    Baslik: "Dağıtım geçmişi",
                    Aciklama: "Yapılan her dağıtım denemesi, başarılı ya da başarısız, kaydedilir.",
                    Adimlar: A(
                        "**Dağıtım Takip** ekranını açın.",
                        "**Dağıtım Geçmişi** bölümünde hangi bilgisayara, kimin, ne zaman denediğini ve sonucu görün."),
                    Notlar: Yok,
                    Ekran: "deploy-jobs"),

                new Konu(
                    Baslik: "Elle kurulum (Manuel Dağıtım)",
                    Aciklama: "Ağdan kurulamayan bilgisayarlar için kurulum paketi, ağ paylaşımı, Grup İlkesi (GPO) ve PowerShell betiği seçenekleri sunar.",
                    Adimlar: A(
                        "**Manuel Dağıtım** ekranını açın.",
                        "Kapsamınız bir tesisle sınırlıysa tesisinizi seçin; kurulan ajan doğrudan o tesise yerleşir.",
                        "Uygun seçeneği (kurulum paketi indir, ağ paylaşımı, GPO, PowerShell) seçip ekrandaki adımları izleyin."),
                    Notlar: A(
                        "Kurulum paketi ve betik kuruma özel bir anahtar taşır; yalnızca kurumunuz içinde paylaşın."),
                    Ekran: "manual-deploy"),
            }),

        new(
            Id: "yazilim",
            Baslik: "7. Yazılım yönetimi",
            Ozet: "Programları kurum deposuna yükleyip bilgisayarlara sessizce kurmanızı, kaldırmanızı ve güncel tutmanızı sağlar.",
            Konular: new[]
            {
                new Konu(
                    Baslik: "Katalogdan eklemek",
                    Aciklama: "Yaygın programları (WinRAR, Foxit, Notepad++, 7-Zip...) kurulum dosyası aramadan ekleyebilirsiniz. Program winget kataloğunda aranır; uygunsa kurulum dosyası üreticinin adresinden indirilir, parmak iziyle doğrulanır ve depoya eklenir. Bundan sonra yeni sürümleri de kendiliğinden izlenir.",
                    Adimlar: A(
                        "**Yazılım Dağıtım** ekranında **Katalogdan Ekle** düğmesine basın.",
                        "Programın adını yazın ve listeden seçin.",
                        "Yayıncıyı, lisans durumunu (**Ücretsiz** / **Lisans gerekebilir**) ve uygunluk sonucunu kontrol edin.",
                        "Uygunsa **Depoya ekle**'ye basın. İndirme **Yama Kataloğu** sekmesinde izlenir; bitince paket Yazılım Deposu'nda görünür."),
                    Notlar: A(
                        "\"Lisans gerekebilir\" yazan programları dağıtmadan önce kurumun lisansı olduğundan emin olun.",
                        "Uygun olmayan programlarda sebep yazılır (ör. bilgisayar geneline kurulum yok, birden fazla kurulum türü var). Bu programları ve katalogda olmayan kuruma özel yazılımları **Dosya Yükle** ile ekleyin.",
                        "Sunucunun internete çıkabilmesi gerekir."),
                    Ekran: "software"),

                new Konu(
                    Baslik: "Paket eklemek (dosya yükleyerek)",
                    Aciklama: null,
                    Adimlar: A(
                        "**Yazılım Dağıtım** ekranında **Yazılım Deposu** sekmesini açın.",
                        "**Dosya Yükle** ile kurulum dosyasını (MSI ya da EXE) yükleyin, adını ve sessiz kurulum parametrelerini yazın. Ağ paylaşımındaki bir dosya için **Ağdan Ekle**'yi kullanın.",
                        "Programın yapılandırma dosyası (ör. .ini) gerekiyorsa paketin **Ek dosyalar** bölümünden ekleyin; kurulum sırasında kurulum dosyasının yanına konur.",
                        "Paketin açıklama alanına neden yüklendiğini yazın; listede adın altında görünür."),
                    Notlar: A(
                        "Ek dosya en çok 100 MB olabilir."),
                    Ekran: "software"),

                new Konu(
                    Baslik: "Dağıtmak ve kaldırmak",
                    Aciklama: null,
                    Adimlar: A(
                        "**Dağıtım** sekmesinde paketi ve bilgisayarları seçip dağıtımı başlatın. Çevrimdışı bilgisayarlar sıraya alınır, açıldıklarında kurulur.",
                        "İlerlemeyi ve geçmişi **Yazılım Dağıtım Görevleri** ekranında izleyin.",
                        "Bir programı birçok bilgisayardan kaldırmak için **Yazılım Envanteri**'nden programı bulup kaldırma işlemini başlatın."),
                    Notlar: Yok,
                    Ekran: "software-tasks"),

                new Konu(
                    Baslik: "Güncelleme gereken bilgisayarlar",
                    Aciklama: "Depodaki paketin sürümünden eski sürümün kurulu olduğu bilgisayarları listeler. Karşılaştırma **kurumunuzun dağıttığı** sürüme göre yapılır; Yama Kataloğu yeni sürümü depoya aldıkça liste kendiliğinden güncellenir.",
                    Adimlar: A(
                        "**Yazılım Dağıtım** ekranında **Güncelleme Gerekenler** sekmesini açın. Her paket tek satırdır; en çok eski kurulumu olan en üsttedir.",
                        "Paket adıyla arayabilir, **Yalnızca eski sürüm olanlar** kutusunu kapatarak güncel paketleri de görebilirsiniz.",
                        "Paketin satırına ya da **Bilgisayarları göster**'e tıklayın; güncellenecek bilgisayarları seçip **Seçilenlere gönder**'e basın.",
                        "Gönderdikten sonra üstte beliren **Dağıtımı izle** düğmesi Dağıtım sekmesini o pakete süzülmüş olarak açar; her bilgisayarın durumunu orada görürsünüz."),
                    Notlar: A(
                        "Programı hiç kurulu olmayan bilgisayarlar bu listede yer almaz; onlar yeni kurulumdur.",
                        "32 bit kurulu bir programa 64 bit güncelleme önerilmez (64 bit kurulum 32 bitin yerine geçmez, yanına ikinci kopya kurar)."),
                    Ekran: "software?tab=guncelleme"),

                new Konu(
                    Baslik: "Yama Kataloğu",
                    Aciklama: "Yaygın programların güncel sürümünü her gün winget kataloğundan öğrenir ve yeni sürümü tek tıkla (ya da isterseniz kendiliğinden) depoya alır. Bilgisayarlara kendiliğinden kurulum **yapılmaz**; gönderme kararı Güncelleme Gerekenler'de sizdedir.",
                    Adimlar: A(
                        "**Yazılım Dağıtım** ekranında **Yama Kataloğu** sekmesini açın. Onaylı listedeki programlar ve sonradan eklenenler, katalogdaki ve depodaki sürümleriyle listelenir.",
                        "Yeni sürüm görünen programda **Depoya al**'a basın. **Otomatik depoya al** işaretli programlarda yeni sürüm kendiliğinden depoya alınır.",
                        "**Bilgisayarlarda bulunan uygulamalar** bölümünde **Tara**'ya basın: bilgisayarlarda kurulu olup katalogda karşılığı bulunan programlar, kaç bilgisayarda kurulu ve kaçının eski sürümde olduğuyla listelenir.",
                        "Listeden bir programın **Denetle ve ekle** düğmesine basın. Sistem uygunluğu kendisi denetler; uygunsa kataloğa eklenir, değilse sebebi yazılır.",
                        "Sonradan eklenen bir programı **Çıkar** ile katalogdan çıkarabilirsiniz; depodaki paket silinmez."),
                    Notlar: A(
                        "İndirilen her kurulum dosyasının parmak izi (SHA-256) katalogdakiyle karşılaştırılır; tutmazsa dosya depoya alınmaz. Chrome gibi üreticiler yeni sürümü aynı adreste yayımladığında bu bir iki gün sürebilir; ekranda sebebiyle yazar.",
                        "Uygunluk denetiminde aranan koşullar: program bilgisayar geneline kurulmalı, aynı mimaride tek kurulum türü olmalı, sessiz kurulum parametresi bilinmeli ve bilgisayarlardaki sürüm numarası katalogdakiyle karşılaştırılabilmeli. EXE kurulumlarda ajanın vereceği parametre de dosya indirilirken denetlenir.",
                        "Sunucunun internete çıkamadığı kurumda katalog **Katalog açık** anahtarıyla kapatılabilir; programlar eskisi gibi dosya yüklenerek güncellenir."),
                    Ekran: "software?tab=katalog"),

                new Konu(
                    Baslik: "Zimmet Yönetimi",
                    Aciklama: "Bilgisayar, monitör, yazıcı, telefon gibi varlıkların **kime teslim edildiğini** kayda geçirir; teslim alan kişi panele girmeden onaylar ya da reddeder.",
                    Adimlar: A(
                        "**Zimmet Yönetimi** ekranında **Yeni zimmet**'e basın.",
                        "Panelde kayıtlı bir bilgisayar seçin ya da varlığı elle yazın (monitör, yazıcı, telefon...).",
                        "Teslim alan kişinin adını, birimini ve e-posta adresini yazıp **Zimmetle**'ye basın. Kişiye bir onay bağlantısı gider; bağlantıda varlık bilgilerini görür, **Teslim aldım, onaylıyorum** der ya da gerekçesini yazarak reddeder.",
                        "E-postası olmayan kişi için **Tutanak**'ı yazdırıp imzalatın ve **Elle onayla**'ya basın.",
                        "Varlık geri alındığında **İade al**'a basın; aynı varlık artık başka birine zimmetlenebilir.",
                        "Listeyi **Excel'e aktar (CSV)** ile denetim için dışa aktarın."),
                    Notlar: A(
                        "Onaylanmış ya da iade edilmiş zimmet silinmez; varlığın geçmişidir. Yalnızca hiç teslim alınmamış (onay bekleyen ya da reddedilen) kayıt iptal edilebilir.",
                        "Bir bilgisayarın aynı anda yalnızca bir süren zimmeti olabilir.",
                        "Reddedilen zimmet, gerekçesiyle birlikte bilgi işleme e-postayla bildirilir.",
                        "Tesis yetkilisi yalnızca kendi tesisinin zimmetlerini görür ve düzenler."),
                    Ekran: "zimmet"),

                new Konu(
                    Baslik: "Yazılım Portalı (kullanıcının kendi kurulumu)",
                    Aciklama: "Bilgisayardaki kullanıcı, saat yanındaki ajan simgesine sağ tıklayıp **Yazılım Portalı**'nı açarak izin verilen programları kendisi kurabilir.",
                    Adimlar: A(
                        "Portalda görünecek paketleri **Yazılım Dağıtım** ekranında belirleyin.",
                        "Kullanıcının göreceği görünümü **Self-Service Önizleme** sekmesinde kontrol edin."),
                    Notlar: Yok,
                    Ekran: "software"),

                new Konu(
                    Baslik: "Lisans takibi",
                    Aciklama: "**Yazılım Lisans Takibi** ekranı lisanslı programların kaç bilgisayarda kurulu olduğunu ve kullanılıp kullanılmadığını gösterir.",
                    Adimlar: A(
                        "Lisansı tanımlayıp programın çalıştırılabilir dosyalarını eşleştirin.",
                        "Uzun süredir kullanılmayan kurulumları listeden seçip kaldırabilirsiniz."),
                    Notlar: A(
                        "Kullanım bilgisi olmayan bir bilgisayar **bilinmiyor** olarak gösterilir, \"kullanılmıyor\" sayılmaz. Bilinmeyen kurulumları kaldırmadan önce kullanıcıya sorun."),
                    Ekran: "lisanslar"),
            }),

        new(
            Id: "guvenlik",
            Baslik: "8. Güvenlik",
            Ozet: "Bilgisayarlarda USB, internet ve program kullanımını kurala bağlayan ekranlar ile güvenlik durumu.",
            Konular: new[]
            {
                new Konu(
                    Baslik: "USB Politikası",
                    Aciklama: "USB bellek, harici disk ve telefon gibi **depolama** aygıtlarını kapatır ya da salt okunur yapar. E-imza okuyucusu, yazıcı, barkod okuyucu, tarayıcı, klavye ve fare etkilenmez.",
                    Adimlar: A(
                        "**USB Politikası** ekranında kuralın kapsamını seçin: tüm tesisler, bir tesis ya da tek bir bilgisayar.",
                        "Modu seçin: **Serbest**, **Salt okunur** ya da **Engelli**. İsterseniz telefonları ve USB CD/DVD'yi de kapsama alın.",
                        "Kaydedin; kural birkaç dakika içinde bilgisayarlara uygulanır. Hangi bilgisayarın uyguladığını kuralın durum görünümünde izleyin.",
                        "Bir bilgisayarda kısa süreliğine USB gerekiyorsa **geçici izin** verin; süre dolunca kural kendiliğinden geri gelir."),
                    Notlar: A(
                        "Makineye özel kural tesis kuralından, tesis kuralı tüm tesisler kuralından önce gelir.",
                        "Bazı e-imza aygıtları sürücü kurulumu için sanal CD açar; USB CD/DVD'yi kapsama almadan önce bunu düşünün.",
                        "Windows Server bilgisayarlara uygulanmaz."),
                    Ekran: "usb-politikasi"),

                new Konu(
                    Baslik: "İnternet Erişim Kuralları",
                    Aciklama: "Belirli sitelere ya da anahtar kelime içeren adreslere erişimi bilgisayar gruplarına göre engeller.",
                    Adimlar: A(
                        "**İnternet Erişim Kuralları** ekranında önce **Gruplar** sekmesinde bir bilgisayar grubu oluşturup bilgisayarları ekleyin.",
                        "Yeni kural oluşturun; engellenecek adresleri yazın (ör. youtube.com yazmak sitenin bütün alt adreslerini, *film* yazmak adresinde bu kelime geçen siteleri engeller).",
                        "Kuralın uygulanacağı grupları ya da **tüm bilgisayarları** seçin; muaf tutulacak grupları **hariç tutulan gruplar** olarak işaretleyin.",
                        "**Bilgisayar Durumu** sekmesinde kuralın hangi bilgisayarlarda uygulandığını kontrol edin."),
                    Notlar: A(
                        "\"İzin ver\" kuralları engellemelerden önce gelir.",
                        "Açık bir tarayıcıda engellenen site, tarayıcı kapatılana kadar açık kalabilir.",
                        "Windows Server bilgisayarlara uygulanmaz."),
                    Ekran: "web-filter"),

                new Konu(
                    Baslik: "Uygulama Engelleme",
                    Aciklama: "Bilgisayarda kurulu olsa bile bir programın çalıştırılmasını engeller (ör. Word, oyunlar, uzak masaüstü araçları). Program kurulu kalır; kullanıcı açmaya çalıştığında **Bu uygulama kurum tarafından engellenmiştir** mesajını görür.",
                    Adimlar: A(
                        "Kuralı birden çok bilgisayara uygulayacaksanız önce ekranın **Gruplar** sekmesinde bir grup oluşturun ve **Bilgisayarları Seç** ile bilgisayarlarını ekleyin. Bu gruplar yalnızca uygulama engellemede kullanılır.",
                        "**Kurallar** sekmesinde yeni bir kural oluşturun ve bir ad verin.",
                        "Engellenecek programların dosya adlarını yazın (ör. **winword.exe**; yalnızca **winword** yazmanız da yeterlidir).",
                        "Microsoft Store'dan kurulan uygulamaları (Spotify, WhatsApp, Netflix, Microsoft Store'un kendisi...) **Store uygulamaları** alanına paket adıyla yazın ya da hazır listeden ekleyin. Bir uygulamanın paket adını o bilgisayarda PowerShell'de **Get-AppxPackage | Select Name** komutuyla görebilirsiniz.",
                        "Hedefi seçin: **Tüm bilgisayarlar** ya da **Seçili gruplar ve bilgisayarlar** (grupları işaretleyin, tek tek bilgisayar için **Bilgisayar Seç** düğmesini kullanın). Muaf tutulacak grupları **Hariç tutulan gruplar** altında işaretleyin.",
                        "İsterseniz kullanıcıya gösterilecek bir not yazın (ör. kime başvuracağı). Hazır listelerle (Word, Excel, Chrome, uzak masaüstü araçları...) programları tek tıkla ekleyebilirsiniz.",
                        "Kural bir tesisle sınırlı olacaksa tesisi seçin; boş bırakılan tesis tüm tesisler demektir ve yalnızca merkez yöneticisi bu kuralı yazabilir.",
                        "Kaydedin; bilgisayarlar kuralı en geç bir dakika içinde uygular. Kural satırındaki **Bilgisayar Durumu** düğmesi kuralın hangi bilgisayarda uygulandığını, **Engellenen Denemeler** sekmesi kimin hangi bilgisayarda ne zaman engelli bir programı açmaya çalıştığını gösterir. Kuralı silmeden durdurmak için **Kapat** düğmesini kullanın."),
                    Notlar: A(
                        "Bu ekranın grupları **İnternet Erişim Kuralları**'nın gruplarından bağımsızdır; birinde yapılan değişiklik ötekini etkilemez. Bir tesise bağlı gruba yalnızca o tesisin bilgisayarları eklenebilir.",
                        "Programın adı değiştirilmiş kopyaları da, program dosyasının özgün adına bakılarak kapatılır.",
                        "Store uygulamaları açıldıkları anda kapatılır; kullanıcı aynı uyarı penceresini görür.",
                        "Windows'un kendi sistem programları (explorer, svchost vb.) engellenemez. Komut istemi ve PowerShell yalnızca kullanıcılar için kapatılır; sistem işleri çalışmaya devam eder.",
                        "Başlat menüsü, Ayarlar, Windows Güvenliği gibi Windows'un kendi Store bileşenleri engellenemez.",
                        "Windows Server bilgisayarlara uygulanmaz.",
                        "Kural silinirse ya da bilgisayardaki ajan kaldırılırsa engel kalkar."),
                    Ekran: "uygulama-engelleme"),

                new Konu(
                    Baslik: "Güvenlik Merkezi",
                    Aciklama: "Bilgisayarların antivirüs, Windows güncellemesi, disk şifreleme (BitLocker) ve benzeri güvenlik durumlarını tek ekranda toplar.",
                    Adimlar: A(
                        "**Güvenlik Merkezi** ekranında sorunlu bilgisayarları listeleyin.",
                        "Yetkiniz varsa Windows güncellemelerini kurdurabilir, Defender taraması başlatabilirsiniz."),
                    Notlar: A(
                        "Windows güncellemesi kurulduktan sonra bilgisayar kendiliğinden yeniden başlatılmaz; \"yeniden başlatma gerekli\" durumunu görüp kararı siz verirsiniz.",
                        "BitLocker kurtarma anahtarlarını görmek ayrı bir yetki ister ve her görüntüleme kayda geçer."),
                    Ekran: "guvenlik-merkezi"),

                new Konu(
                    Baslik: "Masaüstü Bilgi Ekranı",
                    Aciklama: "Bilgisayarların duvar kâğıdına ve kilit ekranına bilgisayar adı, IP adresi, künye numarası ve destek telefonu gibi bilgileri yazar.",
                    Adimlar: A(
                        "**Masaüstü Bilgi Ekranı** ekranında bir şablon oluşturun; arka plan görselini ve yazılacak alanları seçin.",
                        "Şablonu bir tesise ya da tüm tesislere atayın.",
                        "Birden fazla monitörü olan bilgisayarlar için **Tüm monitörler** seçeneğini açık bırakın."),
                    Notlar: A(
                        "Şablon kaldırılınca kullanıcının önceki duvar kâğıdı geri gelir.",
                        "Windows Server bilgisayarlara uygulanmaz."),
                    Ekran: "masaustu"),

                new Konu(
                    Baslik: "KVKK Onay Grupları",
                    Aciklama: "Bu gruplardaki bilgisayarlara uzak bağlantı ya da dosya erişimi yapılmadan önce bilgisayardaki kullanıcıdan onay alınır.",
                    Adimlar: A(
                        "**KVKK Onay Grupları** ekranında grup oluşturup bilgisayarları ekleyin.",
                        "Bu bilgisayarlara bağlanırken kullanıcının ekranına onay penceresi gelir; kullanıcı kabul etmeden bağlantı açılmaz."),
                    Notlar: Yok,
                    Ekran: "device-groups"),
            }),

        new(
            Id: "talep",
            Baslik: "9. Talepler",
            Ozet: "Kullanıcıların arıza ve destek isteklerini kaydeder, teknisyene atar ve takip eder.",
            Konular: new[]
            {
                new Konu(
                    Baslik: "Kullanıcının talep açması",
                    Aciklama: "Bilgisayardaki kullanıcı, saat yanındaki ajan simgesine sağ tıklayıp **Arıza Bildir**'i seçerek talep açabilir. Bilgisayar adı ve tesisi talebe kendiliğinden eklenir.",
                    Adimlar: A(
                        "Kullanıcı sorun türünü, konuyu ve açıklamayı yazar.",
                        "Kendisine ulaşılacak **telefon numarasını** yazması zorunludur.",
                        "Talep gönderilince panelde **Talepler** ekranına düşer."),
                    Notlar: A(
                        "Talep sistemi kurumunuzda ya da tesisinizde kapalıysa **Arıza Bildir** menüde görünmez."),
                    Ekran: "talepler"),

                new Konu(
                    Baslik: "Talebi yönetmek",
                    Aciklama: null,
                    Adimlar: A(
                        "**Talepler** ekranında talebi açın.",
                        "Teknisyene atayın, önceliğini (ör. **Acil**, **Yüksek**) ve durumunu güncelleyin, not ekleyin.",
                        "Telefonla gelen bir işi de buradan yeni talep olarak kaydedebilirsiniz.",
                        "İş bitince talebi çözüldü ya da kapandı olarak işaretleyin; kurumunuz açtıysa talep sahibine kısa bir bilgilendirme gider."),
                    Notlar: A(
                        "Her önceliğin bir çözüm süresi (SLA) vardır. Süre aşılırsa önce nöbetçiye, sonra tesise ve merkeze bildirim gider; Acil ve Yüksek talepler için SMS de gönderilebilir.",
                        "Talep istatistiklerini **Talep İstatistikleri** ekranında görebilirsiniz."),
                    Ekran: "talepler"),

                new Konu(
                    Baslik: "Nöbet Listesi",
                    Aciklama: "Mesai dışında bildirimlerin kime gideceğini belirler. Alarm, SLA aşımı ve yedekleme hatası bildirimleri önce nöbetçiye gider.",
                    Adimlar: A(
                        "**Nöbet Listesi** ekranında tarih aralığını ve nöbetçiyi girin.",
                        "Nöbetçinin profilinde cep telefonu ve e-posta adresinin dolu olduğundan emin olun."),
                    Notlar: Yok,
                    Ekran: "nobet"),

                new Konu(
                    Baslik: "Bilgi Bankası",
                    Aciklama: "Sık karşılaşılan sorunların çözümlerini kaydedip ekip içinde paylaşmanızı sağlar.",
                    Adimlar: Yok,
                    Notlar: Yok,
                    Ekran: "bilgi-bankasi"),
            }),

        new(
            Id: "gorev",
            Baslik: "10. Komut ve görevler",
            Ozet: "Birden fazla bilgisayarda komut çalıştırmak ve işleri zamanlamak için kullanılır.",
            Konular: new[]
            {
                new Konu(
                    Baslik: "Toplu Komut",
                    Aciklama: "Seçtiğiniz bilgisayarlarda aynı komutu çalıştırır ve her bilgisayarın sonucunu ayrı gösterir.",
                    Adimlar: A(
                        "**Toplu Komut** ekranında bilgisayarları seçin.",
                        "Komutu yazın ya da **Grup İlkesi Yenile** gibi hazır işlemleri kullanın.",
                        "Çalıştırın; her bilgisayarın satırında sonuç görünür."),
                    Notlar: A(
                        "Komutlar bilgisayarda en yüksek yetkiyle (SYSTEM) çalışır; dikkatli kullanın.",
                        "Uzun süren bir komut zaman aşımında \"sürüyor\" olarak görünür; bu hata değildir, komut bilgisayarda çalışmaya devam eder.",
                        "PowerShell komutları tırnak ve değişkenleriyle (ör. \"$env:COMPUTERNAME\") olduğu gibi çalışır; çıktıdaki Türkçe karakterler bozulmaz. Aynısı bilgisayar detayındaki **Uzak Komutlar** için de geçerlidir.",
                        "Sonuçlar **İşlem Logu**'na da yazılır; sayfadan ayrılsanız bile hangi bilgisayarda neyin olmadığını oradan görebilirsiniz."),
                    Ekran: "bulk-command"),

                new Konu(
                    Baslik: "Betik kütüphanesi ve hızlı aksiyonlar",
                    Aciklama: "Sık kullanılan komutları adlandırıp saklar; aynı komutu her seferinde yeniden yazmazsınız. \"Hızlı aksiyon\" olarak işaretlenen betikler bilgisayar detayında tek tıkla çalışan düğme olur.",
                    Adimlar: A(
                        "**Toplu Komut** ekranında ya da bilgisayar detayındaki **Uzak Komutlar** sekmesinde **Betik kütüphanesi**'ne basın.",
                        "**Yeni betik** ile adını, türünü (PowerShell ya da CMD) ve içeriğini yazıp kaydedin.",
                        "Kullanmak için **Kayıtlı betik seç** listesinden seçin; komut kutusuna yazılır, çalıştırmak sizin kararınızdır.",
                        "Hızlı aksiyon düğmeleri **Uzak Komutlar** sekmesinde görünür; düğmeye basınca betik o bilgisayarda hemen çalışır."),
                    Notlar: A(
                        "Kütüphaneyi yalnızca merkez (tesis sınırı olmayan) kullanıcılar düzenleyebilir; komut çalıştırma yetkisi olan herkes kullanabilir.",
                        "Betikler bilgisayarda en yüksek yetkiyle (SYSTEM) çalışır ve en fazla 30 saniye beklenir."),
                    Ekran: "bulk-command"),

                new Konu(
                    Baslik: "Zamanlanmış Görevler",
                    Aciklama: "Bir komutu ya da işlemi belirli saatlerde kendiliğinden çalıştırır.",
                    Adimlar: A(
                        "**Zamanlanmış Görevler** ekranında yeni görev oluşturun.",
                        "Hedef olarak bilgisayarları ya da bir tesisin tamamını seçin. Tesis seçerseniz, sonradan kurulan bilgisayarlar da kendiliğinden kapsanır.",
                        "Zamanlamayı belirleyip kaydedin; görev geçmişini aynı ekranda izleyin."),
                    Notlar: Yok,
                    Ekran: "scheduled-tasks"),

                new Konu(
                    Baslik: "Otomatik Kapatma ve Bakım Modu",
                    Aciklama: "**Otomatik Kapatma** bilgisayarları belirli saatte kapatır. Donanım değişikliği ya da yeniden kurulum gibi işlerde bilgisayarı **Bakım Modu**'na alın: bakımdaki bilgisayar çevrimdışı uyarılarına girmez ve uzaktan bağlantı kısıtlanır. İş bitince **Bakımdan Çıkar**'ı kullanın.",
                    Adimlar: Yok,
                    Notlar: Yok,
                    Ekran: "auto-shutdown"),
            }),

        new(
            Id: "rapor",
            Baslik: "11. Raporlar ve alarmlar",
            Ozet: "Bilgisayar envanteri, garanti, güvenlik ve kullanım raporları ile eşik alarmları.",
            Konular: new[]
            {
                new Konu(
                    Baslik: "Raporlar",
                    Aciklama: "**Raporlar** ekranı envanter, bağlantı geçmişi, güvenlik durumu ve garanti gibi raporları içerir. Raporları Excel'e aktarabilirsiniz.",
                    Adimlar: A(
                        "**Raporlar** ekranında raporu seçin.",
                        "Süzgeçleri uygulayıp dışa aktarma düğmesiyle indirin."),
                    Notlar: A(
                        "Raporlar yalnızca kapsamınızdaki tesislerin bilgisayarlarını içerir."),
                    Ekran: "reports"),

                new Konu(
                    Baslik: "Garanti takibi",
                    Aciklama: "Bilgisayarların garanti bitiş tarihlerini izler.",
                    Adimlar: A(
                        "**Raporlar** ekranında **Garanti / Demirbaş** raporunu açın.",
                        "Tarihi otomatik öğrenilemeyen bilgisayarlar için üreticinin sorgu sayfasından öğrendiğiniz tarihi tek tıkla kaydedin; o bilgisayar bir daha sorgulanmaz."),
                    Notlar: A(
                        "Otomatik sorgu, üreticinin kuruma verdiği erişim anahtarını gerektirir; anahtar yoksa tarihler elle girilir."),
                    Ekran: "reports?rapor=garanti"),

                new Konu(
                    Baslik: "Alarmlar",
                    Aciklama: "Disk, bellek ve işlemci kullanımı belirli bir eşiği geçince alarm üretir. Menüde son 24 saatteki alarm sayısı görünür.",
                    Adimlar: A(
                        "**Alarmlar** ekranında alarm kurallarını görün ve eşikleri düzenleyin.",
                        "İşlemci ve bellek alarmı, eşik **en az 2 dakika kesintisiz** aşılınca oluşur; program açılışı gibi birkaç saniyelik zirveler alarm üretmez. Disk alarmı hemen oluşur.",
                        "İşlemci ve bellek alarmlarında o anda en çok kaynak kullanan programlar da yazılır; sorunun kaynağını bilgisayara gitmeden görürsünüz. Ayrıntı için bilgisayarın **Görev Yöneticisi** sekmesindeki **CPU %** sütununa bakın.",
                        "İsterseniz bir kurala e-posta bildirimi ekleyin."),
                    Notlar: A(
                        "Eşik alarmları varsayılan olarak e-posta göndermez, yalnızca panelde görünür; yüzlerce bilgisayarda sürekli e-posta önemli bildirimleri gömerdi."),
                    Ekran: "alerts"),

                new Konu(
                    Baslik: "Otomatik düzeltme",
                    Aciklama: "Bir alarm kuralına **Komut Çalıştır** eylemi eklenirse, alarm oluştuğunda bilgisayarda o komut çalıştırılır (ör. dolan diskte geçici dosyaları temizlemek). Sonuç alarmın yanında \"Çalıştı / Başarısız\" olarak görünür.",
                    Adimlar: A(
                        "**Alarmlar** ekranında kuralı açın.",
                        "Eylem olarak **Komut Çalıştır**'ı seçip komutu yazın ve kaydedin."),
                    Notlar: A(
                        "Komutlu kuralları yalnızca merkez yöneticisi ve komut çalıştırma yetkisi olan kullanıcılar düzenleyebilir.",
                        "Aynı bilgisayar ve aynı ölçüm için komut 6 saatte bir çalışır."),
                    Ekran: "alerts"),
            }),

        new(
            Id: "ag",
            Baslik: "12. Ağ cihazları ve topoloji",
            Ozet: "Switch'ler, port eşleştirme ve ağ haritası.",
            Konular: new[]
            {
                new Konu(
                    Baslik: "Switch'leri yönetime almak",
                    Aciklama: "Ağ taraması switch'leri bulur, ama port ve bağlantı bilgisi yalnızca **yönetime alınan** ve SNMP ile taranan switch'lerden gelir.",
                    Adimlar: A(
                        "**Ağ Cihazları → Switch Yönetimi** sekmesinde switch'in IP adresini ve SNMP topluluk adını (community) girip ekleyin; taramanın bulduğu adayları **Yönetime al** ile de ekleyebilirsiniz.",
                        "**Tümünü Tara**'ya basın. Tarama arka planda sürer (ekranda bir radar ve geçen süre görünür; başka sayfaya geçebilirsiniz); belirli aralıklarla kendiliğinden de yinelenir.",
                        "**Port Eşleştirme** sekmesinde hangi bilgisayarın hangi portta olduğunu görün."),
                    Notlar: A(
                        "Switch'te SNMP v2c açık olmalı ve panel sunucusunun adresine izin verilmiş olmalıdır.",
                        "SNMP topluluk adı bir paroladır; panelde geri gösterilmez."),
                    Ekran: "network-devices?tab=switches"),

                new Konu(
                    Baslik: "Ağ haritası (Topoloji)",
                    Aciklama: "Switch'lerin birbirine **hangi porttan** bağlandığını, hangi portta ne olduğunu ve bir makinenin ağda nerede durduğunu gösterir. Üç görünümü vardır: **Harita**, **Liste** ve **Veri kalitesi**.",
                    Adimlar: A(
                        "**Ağ Cihazları → Topoloji** sekmesini açın. Harita son taramanın sonucudur; sekme cihazlara sorgu göndermez.",
                        "Switch'ler **konumlarına** (bina / kat / dolap) göre kutularda durur. Kutunun başlığına tıklayarak tek satıra indirin; **Grupları kapat** hepsini birden kapatır. Konum, switch'in kendi kaydından gelir; boşsa switch'i seçip **Konum → Düzenle** ile yazın.",
                        "Bir switch'e tıklayın: sağda **portları** gerçek cihazdaki gibi görünür. Yeşil dolu, boş çerçeve boş, mavi uplink, turuncu hatalı, üstü çizili kapatılmış porttur. Porta tıklayınca takılı bilgisayar, kullanıcısı, VLAN ve hız yazar. **Büyüt** paneli geniş açar.",
                        "**Bu makine nerede?** Arama kutusuna bilgisayar adı, IP, MAC ya da kullanıcı adı yazın. Bulunan makineler kutunun altında listelenir; birine tıklayınca takılı olduğu switch seçilir, portu vurgulanır ve merkeze giden yol haritada yanar.",
                        "Bir **çizgiye** tıklayın: bağlantının iki ucu, portları, hızı, kaynağı ve port hata sayacı açılır.",
                        "Fare tekerleğiyle (telefonda iki parmakla) yakınlaştırın, sürükleyerek kaydırın. **Sığdır** haritanın tamamını gösterir; **Port adları** kutusu port etiketlerini sürekli gösterir (kapalıyken çizginin üzerine gelince görünür).",
                        "**Liste** görünümü aynı bilgiyi switch → port → takılı cihaz olarak verir; aranır, **CSV** ile Excel'e aktarılır, **Yazdır** ile kâğıda dökülür. Çok switch'li kurumda harita yerine bunu kullanın.",
                        "**Veri kalitesi** görünümü haritanın eksik kaldığı yerleri sayar: taranmamış, komşusunu bildirmeyen, bağlantısı bulunamayan switch'ler ve her biri için ne yapılacağı."),
                    Notlar: A(
                        "**Düz çizgi** switch'in kendi bildirdiği bağlantıdır (LLDP/CDP) ve kesindir. **Kesikli çizgi** MAC tablolarından çıkarılan tahmindir. **Kalın çizgi** hızlı hattır (10G ve üstü), **kırmızı** kapalı, **turuncu** port hatası olan hattır.",
                        "**Elle düzeltme** (Ağ cihazı yönetme yetkisi gerekir): switch'i seçip **Bağlantı ekle** ile taramanın bulamadığı bağlantıyı ekleyin; yanlış çıkan bir çizgiye tıklayıp **Gizle**'ye basın. Tarama bu düzeltmeleri silmez; hepsi Veri kalitesi görünümünde durur ve **Geri al** ile kaldırılır.",
                        "**Yerleşimi düzenle** açıkken kutuları sürükleyip bırakın; yeri kaydedilir ve herkes aynı yerleşimi görür. **Kaydedilen yerleri sıfırla** hesaplanan yerleşime döner.",
                        "\"Yönetilmeyen switch\": tek bir erişim portunda üç ya da daha çok cihaz görülüyorsa arada panelin göremediği bir switch vardır. \"Belirlenemeyen bağlantı\": bir portun arkasında birden çok switch görülüyor ama hangisinin doğrudan bağlı olduğu bilinemiyor demektir; doğrusunu elle eklediğinizde kendiliğinden kalkar.",
                        "Bir makine aramada çıkıp \"portu bilinmiyor\" yazıyorsa: bağlı olduğu switch taranmamıştır, makine kablosuzdur ya da bir uplink / yönetilmeyen switch arkasındadır.",
                        "Kablosuz bağlantılar ve SNMP'si kapalı cihazlar haritada yer almaz. Haritada yalnızca kendi tesislerinizin cihazlarını görürsünüz."),
                    Ekran: "network-devices?tab=topoloji"),

                new Konu(
                    Baslik: "Yönlendirme (route) tablosu",
                    Aciklama: "Bir switch, router ya da güvenlik duvarının yönlendirme tablosunu gösterir: hangi ağa hangi ağ geçidinden, hangi arayüzden gidildiği ve rotanın kaynağı (statik, OSPF, BGP...).",
                    Adimlar: A(
                        "**Ağ Cihazları → Topoloji**'de cihazın kutusuna tıklayın ve **Yönlendirme tablosu**'na basın.",
                        "Arama kutusuna hedef ağ, ağ geçidi ya da arayüz yazarak süzün."),
                    Notlar: A(
                        "Tablo o anda cihazdan SNMP ile okunur; saklanmaz. Cihaz yönetime alınmış olmalıdır.",
                        "Yalnızca 2. katmanda çalışan switch'ler yönlendirme tablosu bildirmez; bu bir arıza değildir.",
                        "IPv4 rotaları gösterilir; çok büyük tablolarda ilk 2000 satır.")),

                new Konu(
                    Baslik: "Ağ cihazı yapılandırma yedeği",
                    Aciklama: "Switch, router ve güvenlik duvarlarının çalışan yapılandırmasını SSH ile okuyup saklar; yapılandırma değiştiğinde yeni sürüm oluşur ve neyin eklenip silindiği görülür. Cihaz arızalandığında ya da hatalı bir değişiklikten sonra elinizde son çalışan yapılandırma olur.",
                    Adimlar: A(
                        "**Ağ Cihazları → Switch Yönetimi**'nde cihazın satırındaki **Yedek**'e (ya da Topoloji'de kutuya tıklayıp **Yapılandırma yedeği**'ne) basın.",
                        "Cihazın SSH kullanıcı adını ve parolasını yazın. Cihaz türü **Otomatik tanı**'da bırakılabilir; tanınmazsa listeden seçin.",
                        "**Kaydet ve şimdi yedekle**'ye basın. İlk yedek alındıktan sonra **Her gece kendiliğinden yedekle** kutusunu işaretleyebilirsiniz.",
                        "Bir sürümü **Görüntüle** ile açın: bir önceki sürüme göre eklenen ve silinen satırlar üstte, yapılandırmanın tamamı altta görünür. **Dosya olarak indir** ile bilgisayarınıza alın."),
                    Notlar: A(
                        "Cihaza yalnızca okuma komutu gönderilir. **Geri yükleme otomatik değildir**: dosyayı indirip cihaza siz uygularsınız.",
                        "Yeni sürüm yalnızca yapılandırma değiştiğinde kaydedilir; cihaz başına son 30 sürüm saklanır.",
                        "Kullanılan hesap doğrudan yetkili kipte açılmalıdır (Cisco'da privilege 15); panel \"enable\" parolası girmez.",
                        "Gece yedeği art arda üç kez başarısız olursa o cihaz için kendini kapatır (yanlış parolayla her gece denemek cihazdaki hesabı kilitler); parolayı düzeltip yeniden açın.",
                        "SSH parolası ve yapılandırmalar şifreli saklanır; parola panelde geri gösterilmez. Her görüntüleme İşlem Logu'na yazılır.",
                        "Cihaz, Ağ Cihazları'nda kayıtlı olmalıdır; kayıtlı olmayan bir adrese bağlanılmaz."),
                    Ekran: "network-devices?tab=switches"),
            }),

        new(
            Id: "yonetim",
            Baslik: "13. Yönetim",
            Ozet: "Kullanıcılar, yetkiler, tesisler ve sunucu ayarları.",
            Konular: new[]
            {
                new Konu(
                    Baslik: "Kullanıcılar ve roller",
                    Aciklama: "Her kullanıcının bir ya da birden fazla rolü vardır; rol, kullanıcının hangi ekranları görüp hangi işlemleri yapabileceğini belirler. Kullanıcı ayrıca bir ya da birden fazla **tesise** bağlanabilir; bu durumda yalnızca o tesislerin bilgisayarlarını görür.",
                    Adimlar: A(
                        "**Kullanıcılar** ekranında yeni kullanıcı ekleyin ya da **AD Kullanıcılar**'dan etki alanı kullanıcısı seçin.",
                        "Rolünü ve tesislerini belirleyin. Tesis seçilmezse kullanıcı bütün tesisleri görür.",
                        "Rollerin içerdiği yetkileri **Roller** ekranında düzenleyin. Yetkiler menüdeki sırayla, ekran grupları halinde listelenir; her yetkinin yanında hangi ekranları açtığı yazar."),
                    Notlar: A(
                        "Kullanıcı silmek kalıcıdır; geçici olarak erişimi kesmek için kullanıcıyı pasif yapın.",
                        "Active Directory'de devre dışı bırakılan ya da süresi dolan hesaplar panelde de kendiliğinden pasif olur."),
                    Ekran: "users"),

                new Konu(
                    Baslik: "Tesisler",
                    Aciklama: "Her bilgisayar tek bir tesise aittir. Ajan bilgisayarın tesisini kurulumda kendisi bildirir ya da tesisin IP aralığı, bilgisayar adı veya AD yolu kurallarına göre yerleşir.",
                    Adimlar: A(
                        "**Tesis Tanımları** ekranında tesis ekleyin ve iletişim bilgilerini girin.",
                        "Atama kurallarını (IP aralığı, ad kalıbı vb.) tanımlayın.",
                        "Hiçbir kurala uymayan bilgisayarlar **atanmamış** olarak yalnızca merkez yöneticilerine görünür; elle atayabilirsiniz."),
                    Notlar: A(
                        "Elle yapılan atama kurallarla değiştirilmez."),
                    Ekran: "tesisler"),

                new Konu(
                    Baslik: "Sunucu Ayarları",
                    Aciklama: "E-posta, SMS, yedekleme, dağıtım hesabı, uzak ekran ve diğer kurum ayarları buradadır. Ayarlar soldaki menüde konularına göre bölümlere ayrılmıştır: Durum, Genel, Özellikler, Görünüm, Posta ve SMS, Uyarılar ve Raporlar, Destek Talepleri, Güvenlik, Active Directory, Uzak Bağlantı, Yedekleme, Günlükler, Ağ ve Cihazlar, DHCP İzleme.",
                    Adimlar: A(
                        "**Sunucu Ayarları** ekranında soldaki menüden bölümü seçin. Aradığınız ayarın nerede olduğunu bilmiyorsanız menünün üstündeki **Ayar ara** kutusuna yazın (ör. \"smtp\", \"yedek\", \"parola\").",
                        "Bir ayarı değiştirdiğiniz anda ekranın altında **kaydet çubuğu** çıkar; kaç ayarın değiştiğini ve hangi bölümlerde olduğunu yazar. **Kaydet** ile kaydedin, **Vazgeç** ile değişiklikleri geri alın. Menüde değişiklik olan bölümün yanında sayı görünür.",
                        "**Durum → Hazırlık Kontrolü**, açık bir özelliğin çalışması için eksik bir ayar olup olmadığını gösterir."),
                    Notlar: A(
                        "Kaydetmeden sayfadan çıkmaya çalışırsanız sorulur; tarayıcı sekmesini kapatırken tarayıcının kendi uyarısı çıkar.",
                        "Yalnızca değiştirdiğiniz ayarlar kaydedilir. Bir alanı boşaltmak da bir değişikliktir ve kaydedilir.",
                        "Bazı ayarlar (ör. ağ dinleme portları) sunucu yeniden başlatılınca geçerli olur; ekranda bu yazar."),
                    Ekran: "settings"),

                new Konu(
                    Baslik: "Güncellemeler",
                    Aciklama: "Yeni bir panel sürümü yayımlandığında menüde **Yeni** rozeti çıkar. Ekran, sürümde nelerin değiştiğini ve bilgisayarlara güncelleme gidip gitmeyeceğini gösterir.",
                    Adimlar: A(
                        "**Güncellemeler** ekranında sürüm notlarını okuyun.",
                        "Kurulum dosyasını ekrandan indirip sunucuda çalıştırın; mevcut ayarlar korunarak yükseltilir."),
                    Notlar: Yok,
                    Ekran: "guncellemeler"),

                new Konu(
                    Baslik: "İşlem Logu",
                    Aciklama: "Panelde yapılan her ekleme, değişiklik, silme ve bilgisayar işlemi; kimin, ne zaman, hangi IP'den, neyi değiştirdiği (önceki ve yeni değeriyle) kayda geçer.",
                    Adimlar: A(
                        "**İşlem Logu** ekranında kullanıcı, bilgisayar ya da tarih aralığına göre arayın."),
                    Notlar: Yok,
                    Ekran: "islem-loglari"),

                new Konu(
                    Baslik: "Aktif Bağlantılar",
                    Aciklama: "Şu anda hangi bilgisayara kimin, nereden bağlı olduğunu gösterir. Şüpheli bir bağlantıyı buradan kesebilirsiniz.",
                    Adimlar: A(
                        "**Aktif Bağlantılar** ekranında bağlantıyı bulun.",
                        "**Bağlantıyı kes** ile sonlandırın; isterseniz kişinin aynı bilgisayara bir süre yeniden bağlanmasını engelleyin."),
                    Notlar: A(
                        "Kalıcı çözüm için kişinin hesabını pasif yapın."),
                    Ekran: "aktif-baglantilar"),
            }),

        new(
            Id: "sss",
            Baslik: "14. Sık sorulanlar",
            Ozet: null,
            Konular: new[]
            {
                new Konu(
                    Baslik: "Bilgisayar panelde görünmüyor",
                    Aciklama: null,
                    Adimlar: A(
                        "Bilgisayara ajanın kurulu olduğunu **Bilgisayar Keşfi** ekranından kontrol edin.",
                        "Bilgisayarın bir tesise atanmış olduğundan emin olun; atanmamış bilgisayarları yalnızca merkez yöneticileri görür.",
                        "Kapsamınız bir tesisle sınırlıysa bilgisayar başka bir tesise yerleşmiş olabilir; yöneticinize sorun.",
                        "Ürün lisansınızın bilgisayar sayısı dolmuşsa yeni bilgisayarlar kaydedilmez; yöneticinize başvurun."),
                    Notlar: Yok),

                new Konu(
                    Baslik: "Ajan çevrimdışı görünüyor",
                    Aciklama: null,
                    Adimlar: A(
                        "Bilgisayarın açık ve ağa bağlı olduğunu kontrol edin.",
                        "Dashboard'da **Toplu İşlem** ile bilgisayarı seçip **Servis Restart**'ı deneyin.",
                        "Bilgisayar kapalıysa **WOL Uyandır** ile açmayı deneyin."),
                    Notlar: A(
                        "Bilgisayar yeniden başlarken ya da ajan güncellenirken kısa süre çevrimdışı görünmesi normaldir.")),

                new Konu(
                    Baslik: "Uzak ekran siyah geliyor",
                    Aciklama: null,
                    Adimlar: A(
                        "Birkaç saniye bekleyin; panel bağlantıyı kendisi yeniden dener.",
                        "Bilgisayara biri Uzak Masaüstü ile bağlıysa ekranda çıkan **Oturumu konsola al** düğmesini kullanın.",
                        "Bilgisayar kilit ekranındaysa **Ctrl + Alt + Del** gönderin."),
                    Notlar: Yok),

                new Konu(
                    Baslik: "Yapıştıramıyorum",
                    Aciklama: null,
                    Adimlar: A(
                        "Uzak ekranın üzerine bir kez tıklayın, sonra **Ctrl+V**'ye basın.",
                        "İzleme kipindeyseniz yapıştırma gönderilmez; **Denetim** kipine geçin.",
                        "Çalışmazsa pano kutusunu açıp metni kutuya yapıştırın ve **Uzağa gönder**'e basın."),
                    Notlar: A(
                        "Panel **https** ile açılmamışsa tarayıcı pano izlemeye izin vermez; Ctrl+V ve pano kutusu yine çalışır.")),

                new Konu(
                    Baslik: "Bilgisayar CPU %100 gösteriyor ama yavaş değil",
                    Aciklama: "Bazı bilgisayarlarda Windows'un performans sayaçları bozuktur ve eski ajan sürümleri bu yüzden işlemciyi sürekli %100 okur. Ajan 2.28.77 ve sonrası işlemciyi doğrudan Windows çekirdeğinden ölçer ve bu sorunu yaşamaz.",
                    Adimlar: A(
                        "Bilgisayarın **Görev Yöneticisi** sekmesinde **CPU %** sütununa bakın; gerçekten yük varsa programı orada görürsünüz.",
                        "Ajan güncellenene kadar o bilgisayarda **Uzak Komutlar**'da **cmd** seçip önce lodctr /R, sonra winmgmt /resyncperf komutunu çalıştırmak sayaçları yeniden kurar."),
                    Notlar: Yok),

                new Konu(
                    Baslik: "Güncelleme gönderdim, nereden izlerim?",
                    Aciklama: null,
                    Adimlar: A(
                        "Gönderdikten hemen sonra **Güncelleme Gerekenler**'in üstünde çıkan **Dağıtımı izle** düğmesine basın.",
                        "Ya da **Dağıtım** sekmesini açıp paket süzgecinden programı seçin; her bilgisayarın durumu (bekliyor, indiriliyor, tamamlandı, başarısız) ve mesajı orada görünür.",
                        "Kapalı bilgisayarlar \"açılınca kurulacak\" olarak bekler."),
                    Notlar: Yok),

                new Konu(
                    Baslik: "Ekranın üstünde \"yetkiniz yok\" uyarısı var",
                    Aciklama: "Bir ekran kendi işinin yanında yardımcı listeler de okur (bilgisayar listesi, tesisler gibi). Bu listelerden birine yetkiniz yoksa ekran çalışmaya devam eder, yalnızca o liste gelmez ve üstte hangi yetkinin gerektiği yazar.",
                    Adimlar: A(
                        "Uyarıda yazan yetkiyi yöneticinize iletin; rolünüze eklenince liste gelir."),
                    Notlar: Yok),
            }),
    };
}
