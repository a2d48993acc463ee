/*
 * Declares the per-instance state of the Blazor component routed at /settings: boolean flags, a
 * nullable string key, nullable DTO references and one list. The flags start false, the key and
 * DTOs start null, and the list starts empty. Each page instance keeps its own copy, and a new
 * instance starts again from these defaults.
 */
using MerkezKontrol.Web.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using System.Net.Http.Json;
using System.Text.Json;

namespace MerkezKontrol.Web.Components.Pages;

[Microsoft.AspNetCore.Components.Route("/settings")]
public partial class Settings : ComponentBase
{
    private bool _saving;
    private bool _itDropdownOpen;
    private bool _dhcpStatusOpen;
    private bool _dhcpServersOpen;
    private bool _dhcpSmsOpen;
    private bool _testingSmtp;
    private bool _smtpSuccess;
    private bool _hasCustomIcon;
    private bool _iconSuccess;
    /// <summary>
    /// Stays null until assigned, so null can be told apart from any real key, including an empty
    /// string.
    /// </summary>
    private string? _appliedTabKey;
    /// <summary>
    /// Null until assigned, so any code that reads it must handle the null case.
    /// </summary>
    private ServerInfoDto? _serverInfo;
    private bool _diskExpanded = false;
    private bool _logBoyutYukleniyor = false;
    private bool _logTemizliyor = false;
    private bool _logTemizlikOnay = false;
    private bool _logTemizlikBasarili = false;
    private bool _yedekDurumYukleniyor = false;
    private bool _yedekAliniyor = false;
    private bool _yedekBasarili = false;
    private YedekDurumuDto? _yedekDurumu;
    private DbYedekDurumuDto? _dbYedekDurumu;
    private bool _dbYedekDurumYukleniyor = false;
    private bool _dbYedekAliniyor = false;
    private bool _webdavTest = false;
    private bool _webdavBasarili = false;
    private bool _dbYedekBasarili = false;


    /// <summary>
    /// Two separate bool fields share this line; both start false.
    /// </summary>
    private bool _smsTestGonderiliyor = false; private bool _smsTestBasarili = false;
    private bool _talepPostaCalisiyor = false; private bool _talepPostaBasarili = false;
    private bool _raporGonderiliyor = false;

    /// <summary>
    /// Starts as an empty list rather than null, so it can be enumerated or counted before anything
    /// assigns it.
    /// </summary>
    private List<HazirlikDto> _hazirlik = new();
    private bool _hazirlikYukleniyor = false;
    private bool _kuyrukCalisiyor = false;
    private KuyrukDurumDto? _kuyruk;
    private bool _cevrimdisiCalisiyor = false;
    private bool _slaCalisiyor = false;
    private bool _tatbikatCalisiyor = false;
    private bool _tatbikatBasarili = false;
    private bool _raporBasarili = false;
    private SaglikDto? _saglik;
    private bool _saglikYukleniyor = false;
    private SertifikaDto? _sertifika;
    private bool _sertifikaYukleniyor = false;
    private bool _adOUsLoading;
    private bool _savingOUs;
    private bool _ouSaveSuccess;
}
