/*
 * Holds the state of a Blazor page component that manages packages: flags for open modals and
 * running operations, progress counters, selected browser files and the package being edited or
 * deployed. The class is partial and declares IAsyncDisposable.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;

namespace MerkezKontrol.Web.Components.Pages;

public partial class SoftwareManagement : ComponentBase, IAsyncDisposable
{
    private bool _guncellemeYukleniyor;
    private int _guncellemeToplam;
    /// <summary>
    /// A nullable tuple of an int, a string, an int and a DateTime; null until a value is assigned.
    /// </summary>
    private (int, string, int, DateTime)? _sonGonderim;
    private int? _acikGuncelleme;
    private string? _appliedTabKey;
    private bool _showUploadModal;
    private bool _showDeployModal;
    private bool _showNetworkModal;
    private bool _katalogPenceresi;
    private bool _katalogAraniyor;
    private bool _katalogEkleniyor;
    private KatalogPaketBilgisi? _katalogSecili;
    /// <summary>
    /// Kept in a field so the token source outlives the call that creates it; null when none
    /// exists.
    /// </summary>
    private CancellationTokenSource? _katalogAramaCts;
    private bool _showEditModal;
    private bool _uploading;
    private int _uploadProgress;
    private bool _addingNet;
    private bool _saving;
    private PackageDto? _editingPackage;
    /// <summary>
    /// IBrowserFile comes from Blazor's InputFile; null means no file is selected.
    /// </summary>
    private IBrowserFile? _selectedFile;
    private PackageDto? _deployTarget;
    private bool _showNetBrowser;
    private bool _netBrowsing;

    // Background scan state
    private bool _isBulkScanning = false;
    /// <summary>
    /// Both counters start at zero.
    /// </summary>
    private int  _scanProgress   = 0;
    private int  _scanTotal      = 0;

    private bool _isEditScanning;
    private ScanResultDto? _editScanResult;
    private bool _bilesenYukleniyor;
    private bool _dagitimSuruyor;
    private int _dagitimToplam;
    private int _dagitimIlerleme;
    private int _dagitimKayitToplami;
    private int _dagitimPaketFiltre;
    private PackageDto? _ekPaket;
    private IBrowserFile? _ekSecilen;
    private bool _ekHata;
    private bool _ekYukleniyor;
    private int _ekSilOnay;
    private int _ekKutuNo;
}
