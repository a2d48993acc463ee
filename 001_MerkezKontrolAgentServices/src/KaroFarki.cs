/*
 * Turns successive full-screen BGRA captures into packets. Each packet is either a whole-screen
 * JPEG key frame or JPEGs of just the 128-pixel tiles that differ from the previous capture.
 * Paketle copies the capture into a reused buffer and compares it tile by tile with the previous
 * pixels. After encoding, Takas swaps the two buffers so this capture becomes the baseline for the
 * next call. A key frame is sent on a size change, when no baseline is valid, three seconds after
 * the last key frame, after AnahtarKareIste, or when too many tiles changed. The state holds no
 * locks.
 */
using MerkezKontrol.Shared.Models;
using SkiaSharp;

namespace MerkezKontrol.Agent.Services;

/// <summary>
/// Ekran yakalamalarindan <see cref="KarePaketi"/> paketi uretir. Anahtar kareler tum ekrani tek kare olarak; iki anahtar
/// kare arasi yalnizca degisen karolar olarak gider. Her agent oturumunun kendi ornegi olmalidir.
/// </summary>
public sealed class KaroFarki : IDisposable
{
	public const int KaroOlcusu = 128;
	/// <summary>
	/// Example: a 1920x1080 screen has 15 x 9 = 135 tiles, so 55 or more changed tiles send a full
	/// frame instead of tiles.
	/// </summary>
	private const double TamKareEsigi = 0.4;
	private static readonly TimeSpan AnahtarKareAraligi = TimeSpan.FromSeconds(3);

	/// <summary>
	/// Two equal-sized buffers that Takas swaps: _tampon receives each new capture and
	/// _oncekiPikseller holds the last encoded one. _oncekiGecerli says whether that baseline may
	/// be compared against.
	/// </summary>
	private byte[]? _oncekiPikseller;
	private byte[]? _tampon;
	private bool _oncekiGecerli;
	private int _genislik;
	private int _yukseklik;
	private DateTime _sonAnahtarKare = DateTime.MinValue;

    /// <summary>
    /// Bir sonraki cagrimin tum ekrani anahtar kare olarak gondermesini saglar.
    /// </summary>
    public void AnahtarKareIste()
    {
        // Clearing both the flag and the timestamp makes the next Paketle take the key-frame
        // branch whatever the screen shows.
        _oncekiGecerli = false;
        _sonAnahtarKare = DateTime.MinValue;
    }

    /// <summary>
    /// Son <see cref="Paketle"/> cagrisinda kodlanan karo sayisi; anahtar karede 0 olur.
    /// </summary>
    public int SonKaroSayisi { get; private set; }

    /// <summary>
    /// Son <see cref="Paketle"/> cagrisi tam-kare (anahtar kare) paketi mi uretti?
    /// </summary>
    public bool SonAnahtarKareydi { get; private set; }

    /// <summary>
    /// Tam ekran boyutunda BGRA yakalamayi <see cref="KarePaketi"/> paketine kodlar.
    /// </summary>
    public unsafe byte[] Paketle(nint veriIsaretcisi, int satirAdimi, int genislik, int yukseklik, int kalite)
	{
		var simdi = DateTime.UtcNow;
		var olcuDegisti = genislik != _genislik || yukseklik != _yukseklik;
        var anahtarKare = olcuDegisti || !_oncekiGecerli || simdi - _sonAnahtarKare >= AnahtarKareAraligi;

		var satirBayt = genislik * 4;
		var toplam = satirBayt * yukseklik;
		// Total bytes change only when the size changes, which has already forced a key frame, so
		// fresh buffers are never diffed.
		if (_tampon == null || _tampon.Length != toplam)
		{
			_tampon = new byte[toplam];
			_oncekiPikseller = new byte[toplam];
			_oncekiGecerli = false;
		}

		var yeni = _tampon!;
		// Copies row by row because the source stride may include padding, with at most satirBayt
		// bytes per row. The long casts keep offsets on large screens from overflowing int.
		fixed (byte* hedef = yeni)
		{
			var kaynak = (byte*)veriIsaretcisi;
			for (int satir = 0; satir < yukseklik; satir++)
				System.Buffer.MemoryCopy(kaynak + satir * (long)satirAdimi, hedef + satir * (long)satirBayt,
					satirBayt, Math.Min(satirAdimi, satirBayt));
		}

		if (anahtarKare)
		{
			_genislik = genislik;
			_yukseklik = yukseklik;
			var kare = MerkezKontrol.Shared.Models.KarePaketi.TamKare(TumunuKodla(yeni, genislik, yukseklik, kalite), genislik, yukseklik);
			Takas();
			_sonAnahtarKare = simdi;
			SonKaroSayisi = 0;
			SonAnahtarKareydi = true;
			return kare;
		}

		// Ceiling division includes partial tiles at the right and bottom edges, whose width and
		// height are clipped by kg and kh.
		var karoX = (genislik + KaroOlcusu - 1) / KaroOlcusu;
		var karoY = (yukseklik + KaroOlcusu - 1) / KaroOlcusu;
		var degisenler = new List<(int x, int y, int g, int h)>();
		for (int ky = 0; ky < karoY; ky++)
		{
			var y0 = ky * KaroOlcusu;
			var kh = Math.Min(KaroOlcusu, yukseklik - y0);
			for (int kx = 0; kx < karoX; kx++)
			{
				var x0 = kx * KaroOlcusu;
				var kg = Math.Min(KaroOlcusu, genislik - x0);
				if (KaroDegistiMi(yeni, _oncekiPikseller!, satirBayt, x0, y0, kg, kh))
					degisenler.Add((x0, y0, kg, kh));
			}
		}

		_genislik = genislik;
		_yukseklik = yukseklik;

		if (degisenler.Count > karoX * karoY * TamKareEsigi)
		{
			var kare = MerkezKontrol.Shared.Models.KarePaketi.TamKare(TumunuKodla(yeni, genislik, yukseklik, kalite), genislik, yukseklik);
			Takas();
			_sonAnahtarKare = simdi;
			SonKaroSayisi = 0;
			SonAnahtarKareydi = true;
			return kare;
		}

		SonKaroSayisi = degisenler.Count;
		SonAnahtarKareydi = false;
		var kodlananlar = new List<(int x, int y, int g, int h, byte[] jpeg)>(degisenler.Count);
		foreach (var (x, y, g, h) in degisenler)
			kodlananlar.Add((x, y, g, h, KaroyuKodla(yeni, satirBayt, x, y, g, h, kalite)));
		// Swapping after encoding matters because the encoders read yeni, which is still _tampon;
		// afterwards it becomes the baseline.
		Takas();
		return MerkezKontrol.Shared.Models.KarePaketi.Karolar(kodlananlar, genislik, yukseklik);
	}

	/// <summary>
	/// Compares the tile one row span at a time and returns at the first differing row, so changed
	/// tiles often exit early.
	/// </summary>
	private static bool KaroDegistiMi(byte[] yeni, byte[] eski, int satirBayt, int x0, int y0, int g, int h)
	{
		var kaydirma = g * 4;
		for (int y = y0; y < y0 + h; y++)
		{
			var ofset = y * satirBayt + x0 * 4;
			if (!System.MemoryExtensions.SequenceEqual(System.MemoryExtensions.AsSpan(yeni, ofset, kaydirma), (ReadOnlySpan<byte>)System.MemoryExtensions.AsSpan(eski, ofset, kaydirma)))
				return true;
		}
		return false;
	}

	private static byte[] TumunuKodla(byte[] pikseller, int genislik, int yukseklik, int kalite)
		=> KoduUret(pikseller, genislik * 4, 0, 0, genislik, yukseklik, kalite);

	private static byte[] KaroyuKodla(byte[] pikseller, int satirBayt, int x, int y, int g, int h, int kalite)
		=> KoduUret(pikseller, satirBayt, x, y, g, h, kalite);

	/// <summary>
	/// Verilen bolgeyi BGRA tampondan alip JPEG olarak kodlar.
	/// </summary>
	private static unsafe byte[] KoduUret(byte[] pikseller, int satirBayt, int x, int y, int g, int h, int kalite)
	{
		// The bitmap's RowBytes can exceed g*4, so each row copies g*4 bytes into a destination
		// stride of RowBytes before JPEG encoding at the given quality.
		using var bitap = new SKBitmap(g, h, SKColorType.Bgra8888, SKAlphaType.Premul);
		var hedef = (byte*)bitap.GetPixels();
		var hedefSatirBayt = bitap.Info.RowBytes;
		fixed (byte* kaynak = pikseller)
			for (int satir = 0; satir < h; satir++)
				System.Buffer.MemoryCopy(kaynak + (y + satir) * (long)satirBayt + x * 4L,
					hedef + satir * (long)hedefSatirBayt, hedefSatirBayt, (long)g * 4L);
		using var image = SKImage.FromBitmap(bitap);
		using var kodlanmis = image.Encode(SKEncodedImageFormat.Jpeg, kalite);
		return kodlanmis.ToArray();
	}

	private void Takas()
	{
		(_oncekiPikseller, _tampon) = (_tampon!, _oncekiPikseller!);
		_oncekiGecerli = true;
	}

	/// <summary>
	/// After disposal, the next Paketle reallocates both buffers and, with no valid baseline, sends
	/// a key frame.
	/// </summary>
	public void Dispose()
	{
		_oncekiPikseller = null;
		_tampon = null;
		_oncekiGecerli = false;
	}
}
