/*
 * Declares the private data shapes used by the Settings page. Two positional records describe
 * setting fields and page sections, and the rest are mutable property-bag classes with no
 * behaviour of their own. Many string and list members start as empty strings or empty lists, so
 * an instance created with new or filled by a serializer keeps those values for any member it was
 * not given, rather than null. Because the types are nested as private members of the partial
 * Settings class, only code inside Settings can name them.
 */
using System.Runtime.InteropServices;
using Microsoft.AspNetCore.Components.Web;
using System.Net.Http.Json;
using System.Text.Json;
using MerkezKontrol.Web;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using MerkezKontrol.Shared.Models;

namespace MerkezKontrol.Web.Components.Pages
{
    public partial class Settings
    {
        /// <summary>
        /// Positional record, so equality compares all six values. InputStyle can be left out by
        /// callers, in which case the input gets full width.
        /// </summary>
        private record SettingItem(string Key, string Label, string Description, string Placeholder, string Group, string InputStyle = "width:100%;");

        /// <summary>
        /// Every string member defaults to empty, so a partially filled user never yields null for
        /// these fields.
        /// </summary>
        private sealed class ItUserDto
        {
            public int Id { get; set; }
            public string Username { get; set; } = "";
            public string DisplayName { get; set; } = "";
            public string Email { get; set; } = "";
            public string Phone { get; set; } = "";
        }

        /// <summary>
        /// A missing Installed member leaves the default false, which cannot be told apart from an
        /// explicit false.
        /// </summary>
        private sealed class NpcapStatusDto
        {
            public bool Installed { get; set; }
        }

        /// <summary>
        /// Record equality compares the Gruplar array by reference, so two sections with the same
        /// group names in different arrays are not equal. Ek may be null, and YalnizYonetici is
        /// false when omitted.
        /// </summary>
        private sealed record Bolum(string Anahtar, string Ad, string Grup, string[] Gruplar, string? Ek, bool YalnizYonetici = false);

        private sealed class ServerInfoDto
        {
            public string MachineName { get; set; } = "";
            public string Os { get; set; } = "";
            public string OsArchitecture { get; set; } = "";
            public int ProcessorCount { get; set; }
            public string Framework { get; set; } = "";
            public string AppVersion { get; set; } = "";
            /// <summary>
            /// Held as a plain count of seconds; for example, 90061 is one day, one hour, one
            /// minute and one second.
            /// </summary>
            public int UptimeSeconds { get; set; }
            public double WorkingSetMB { get; set; }
            public double GcMemoryMB { get; set; }
            public int ThreadCount { get; set; }
            public int AgentCount { get; set; }
            public int OnlineAgentCount { get; set; }
            public int DeviceCount { get; set; }
            public int PrinterCount { get; set; }
            /// <summary>
            /// Unlike the list members in later types, Drives has no initializer and stays null
            /// when absent, so readers must check for null before iterating.
            /// </summary>
            public List<DriveInfoDto>? Drives { get; set; }
        }

        private sealed class DriveInfoDto
        {
            public string Name { get; set; } = "";
            public double TotalGB { get; set; }
            public double FreeGB { get; set; }
            public double UsedPercent { get; set; }
        }

        private sealed class LogTabloBoyutu
        {
            public string Tablo { get; set; } = "";
            public string Grup { get; set; } = "";
            /// <summary>
            /// Row counts use long, so tables with more than 2,147,483,647 rows still fit.
            /// </summary>
            public long SatirSayisi { get; set; }
            public double Mb { get; set; }
        }

        private sealed class LogTemizlikSonucu
        {
            public string Mesaj { get; set; } = "";
        }

        private sealed class YedekDurumuDto
        {
            public string Klasor { get; set; } = "";
            public string AnahtarKlasoru { get; set; } = "";
            public int AnahtarDosyaSayisi { get; set; }
            /// <summary>
            /// Starts as an empty list, so iterating it is valid even when no entries were
            /// supplied. Hata is nullable and carries no default.
            /// </summary>
            public List<YedekKaydiDto> Yedekler { get; set; } = new();
            public string? Hata { get; set; }
        }

        private sealed class YedekKaydiDto
        {
            public string Gun { get; set; } = "";
            public int DosyaSayisi { get; set; }
        }

        private sealed class DbYedekDurumuDto
        {
            public bool Acik { get; set; }
            public int Saat { get; set; }
            public int GunSayisi { get; set; }
            public string Klasor { get; set; } = "";
            public string AracYolu { get; set; } = "";
            public string SonCalisma { get; set; } = "";
            public string SonSonuc { get; set; } = "";
            public string ToplamBoyut { get; set; } = "";
            /// <summary>
            /// Starts as an empty list, like the one in YedekDurumuDto.
            /// </summary>
            public List<DbYedekKaydiDto> Yedekler { get; set; } = new();
            public string? Hata { get; set; }
        }

        private sealed class DbYedekKaydiDto
        {
            public string Dosya { get; set; } = "";
            /// <summary>
            /// DateTimeOffset keeps the UTC offset together with the time.
            /// </summary>
            public DateTimeOffset Tarih { get; set; }
            /// <summary>
            /// The raw byte count is a long, so files over about 2 GB do not overflow. It is kept
            /// alongside the string Boyut.
            /// </summary>
            public long BoyutBayt { get; set; }
            public string Boyut { get; set; } = "";
        }

        private sealed class WebDavTestDto
        {
            public bool Basarili { get; set; }
            public string Mesaj { get; set; } = "";
        }

        private sealed class SmsTestSonucDto
        {
            public bool Basarili { get; set; }
            public string Mesaj { get; set; } = "";
        }

        private sealed class TalepPostaSonucDto
        {
            public bool Basarili { get; set; }
            /// <summary>
            /// Holds a count next to the success flag, so a call can succeed with zero opened.
            /// </summary>
            public int Acilan { get; set; }
            public string Mesaj { get; set; } = "";
        }

        private sealed class HazirlikDto
        {
            public string Baslik { get; set; } = "";
            public string Durum { get; set; } = "";
            public string Mesaj { get; set; } = "";
            public string Cozum { get; set; } = "";
        }

        private sealed class KuyrukDurumDto
        {
            public int Bekleyen { get; set; }
            public int Gonderilen { get; set; }
            public int Vazgecilen { get; set; }
        }

        private sealed class DenemeSonucDto
        {
            public int Denenen { get; set; }
            public int Gonderilen { get; set; }
            public int Vazgecilen { get; set; }
        }

        private sealed class CevrimdisiSonucDto
        {
            public int Makine { get; set; }
            public int Tesis { get; set; }
            public string Mesaj { get; set; } = "";
        }

        private sealed class SlaSonucDto
        {
            public int Asan { get; set; }
            public int Bildirilen { get; set; }
        }

        private sealed class TatbikatSonucDto
        {
            public bool Basarili { get; set; }
            public int Tablo { get; set; }
            /// <summary>
            /// The long type allows row totals beyond the int range.
            /// </summary>
            public long Satir { get; set; }
            public int Saniye { get; set; }
            public string Mesaj { get; set; } = "";
        }

        private sealed class SaglikDto
        {
            public string Durum { get; set; } = "";
            public bool VeritabaniTamam { get; set; }
            /// <summary>
            /// Both values are nullable, so a missing value stays null rather than reading as zero
            /// hours or zero days.
            /// </summary>
            public int? YedekYasiSaat { get; set; }
            public int? SertifikaKalanGun { get; set; }
            /// <summary>
            /// Starts as an empty list, so a missing disk list reads as no disks.
            /// </summary>
            public List<DiskDto> Diskler { get; set; } = new();
        }

        private sealed class DiskDto
        {
            public string Ad { get; set; } = "";
            public double ToplamGb { get; set; }
            public double BosGb { get; set; }
            public int BosYuzde { get; set; }
        }

        private sealed class SertifikaDto
        {
            public bool Var { get; set; }
            public string Konu { get; set; } = "";
            public string ParmakIzi { get; set; } = "";
            /// <summary>
            /// Bitis and KalanGun are nullable, so Var can be false without forcing a placeholder
            /// date or day count.
            /// </summary>
            public DateTime? Bitis { get; set; }
            public int? KalanGun { get; set; }
        }

        private sealed class DbYedekSonucDto
        {
            public bool Basarili { get; set; }
            public string Mesaj { get; set; } = "";
            public string Dosya { get; set; } = "";
            public long BoyutBayt { get; set; }
            /// <summary>
            /// Count of older backups removed during the same run.
            /// </summary>
            public int SilinenEskiYedek { get; set; }
            public string Uyari { get; set; } = "";
        }

        private sealed class YedekSonucuDto
        {
            public bool Basarili { get; set; }
            public string Mesaj { get; set; } = "";
        }

        /// <summary>
        /// Unlike ItUserDto, every text member here is nullable with no default, so consumers must
        /// handle null for each of them.
        /// </summary>
        private sealed class ItRecipientDto
        {
            public int Id { get; set; }
            public string? Username { get; set; }
            public string? DisplayName { get; set; }
            public string? Email { get; set; }
            public string? Phone { get; set; }
        }

        private sealed class ErrorDto
        {
            /// <summary>
            /// Nullable, so a body without this member leaves it null rather than empty.
            /// </summary>
            public string? ErrorMessage { get; set; }
        }
    }
}
