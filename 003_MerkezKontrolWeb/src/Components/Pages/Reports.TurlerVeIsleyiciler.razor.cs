/*
 * Holds the nested data types and small event handlers that drive the Reports page. Button and
 * input callbacks only write private view, filter and search fields, or forward to SetReport,
 * SortBy and DrillInto, which do the actual work. InventoryData is the per-machine row that the
 * filters, drill-downs and warranty checks read. CsvSafe and CsvEscape flatten text for
 * semicolon-separated export.
 */
using System.Net.Http.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Microsoft.AspNetCore.Components.Web;
using MerkezKontrol.Shared;
using MerkezKontrol.Shared.Models;

namespace MerkezKontrol.Web.Components.Pages;

public partial class Reports
{
	record struct ReportCategory(string Key, string Label, string Icon);
	record struct GroupItem(string Label, int Count, List<InventoryData> Machines);
	/// <summary>
	/// Per-machine record combining agent status, the collected hardware inventory and asset
	/// details; strings default to empty and Inventory to a new object, so filters can read them
	/// without null checks.
	/// </summary>
	sealed class InventoryData
	{
		public string AgentId { get; set; } = "";
		public string MachineName { get; set; } = "";
		public string IpAddress { get; set; } = "";
		public string ActiveUser { get; set; } = "";
		public bool IsOnline { get; set; }
		public DateTimeOffset CollectedAt { get; set; }
		public string AgentVersion { get; set; } = "";
		public HardwareInventory Inventory { get; set; } = new();
		public string KunyeNo { get; set; } = "";
		public string ComputerDescription { get; set; } = "";
		public string TesisAdi { get; set; } = "";
		public DateTime? PurchaseDate { get; set; }
		public DateTime? WarrantyEnd { get; set; }
		public string Supplier { get; set; } = "";
	}

	sealed class SoftwareGroup
	{
		public string Name { get; set; } = "";
		public string Publisher { get; set; } = "";
		public int Count { get; set; }
		public List<InventoryData> Machines { get; set; } = new();
	}


	// Drill-down filters
	sealed record DrillGroup(string Label, List<InventoryData> Machines, bool ShowNetFilter = false);

	/// <summary>
	/// The drill filter uses the same "", "eth" and "wifi" values as _netTypeFilter.
	/// </summary>
	void DrillNetAll() { _drillNetFilter = ""; }
	void DrillNetEth() { _drillNetFilter = "eth"; }
	void DrillNetWifi() { _drillNetFilter = "wifi"; }

	void OnDrillSearch(string val) => _drillSearch = val;

	// Öncelikli (Kritik & Yöneticiler) report
	Task OpenOncelikli() => SetReport("all");

	/// <summary>
	/// Each drill-down gets a list built from _data at click time, so later refreshes don't change
	/// an open drill view.
	/// </summary>
	void OpenOnlineMachines() => DrillInto("Çevrimiçi Bilgisayarlar",
		_data.Where(d => d.IsOnline).ToList());

	void OpenOfflineMachines() => DrillInto("Çevrimdışı Bilgisayarlar",
		_data.Where(d => !d.IsOnline).ToList());

	/// <summary>
	/// Only partitions whose drive letter starts with "C" count, with free space above zero and
	/// under 10 GiB (10,737,418,240 bytes). A C: partition with 5 GiB free qualifies; one reporting
	/// 0 free bytes is skipped.
	/// </summary>
	void OpenLowDisk() => DrillInto("Düşük Disk Alanı (<10 GB)",
		_data.Where(d => d.Inventory.Disks.Any(dk =>
			dk.Partitions.Any(p => p.DriveLetter.StartsWith("C") && p.FreeBytes > 0 && p.FreeBytes < 10L * 1024 * 1024 * 1024))).ToList());

	// Sistem özellikleri search
	void OnSearch(string val) => _search = val;

	void OpenCpuYonetimi() => SortBy("cpu");
	void OpenRamYonetimi() => SortBy("ram");
	void OpenDiskYonetimi() => SortBy("disk");
	void OpenTumSistemOzellikleri() => SortBy("machine");

	// Monitor report state
	void SetMonitorManufacturer() => _monitorView = "manufacturer";
	void SetMonitorResolution() => _monitorView = "resolution";
	void SetMonitorConnection() => _monitorView = "connection";
	void SetMonitorDetailed() => _monitorView = "detail";

	void SortByManufacturer() => SortBy("manufacturer");
	void OnSearchChange(string val) { _search = val; }

	// Ağ report state
	void SelectNetAll() => _netTypeFilter = "";
	void SelectNetEth() => _netTypeFilter = "eth";
	void SelectNetWifi() => _netTypeFilter = "wifi";
	/// <summary>
	/// An empty filter passes every adapter, "wifi" keeps adapters IsWifi accepts, and any other
	/// value, such as "eth", keeps the rest. Because x is dynamic, Nic.AdapterType is resolved at
	/// runtime.
	/// </summary>
	bool NicMatchesFilter(dynamic x) => _netTypeFilter == "" ||
		(_netTypeFilter == "wifi" ? IsWifi(x.Nic.AdapterType) : !IsWifi(x.Nic.AdapterType));

	// Oturum report state
	void OnSessionStart(DateTime? val) => _sessionStart = val;
	void OnSessionEnd(DateTime? val) => _sessionEnd = val;
	void SetSessionUsers() => _sessionView = "users";
	void SetSessionMachines() => _sessionView = "machines";
	void SetSessionDetailed() => _sessionView = "detail";

	// Garanti report state
	bool GarantiSuresiDolmus(InventoryData d) { var t = GarantiTarihi(d); return t.HasValue && t.Value.Date < Saat.Bugun; }
	/// <summary>
	/// The range includes its ends: a warranty ending today or exactly 90 days from today counts,
	/// 91 days does not. It never overlaps with the expired check, which needs a date before today.
	/// </summary>
	bool GarantiSuresiYaklasıyor(InventoryData d) { var t = GarantiTarihi(d); return t.HasValue && t.Value.Date >= Saat.Bugun && (t.Value.Date - Saat.Bugun).Days <= 90; }
	/// <summary>
	/// True only when GarantiTarihi gives no date and PurchaseDate is also empty.
	/// </summary>
	bool TarihiBulunamayan(InventoryData d) => !GarantiTarihi(d).HasValue && !d.PurchaseDate.HasValue;

	/// <summary>
	/// One row of the custom query builder; a new row defaults to AND logic with a contains
	/// operator.
	/// </summary>
	sealed class QueryCondition
	{
		public string Logic { get; set; } = "AND";
		public string Field { get; set; } = "";
		public string Operator { get; set; } = "contains";
		public string Value { get; set; } = "";
	}

	record struct QueryField(string Key, string Label);

	// Ortak oturum report state
	void OnSearchInput(string val) => _search = val;
	void OnElleBaslangic(DateTime? val) => _elleBaslangic = val;
	void OnElleBitis(DateTime? val) => _elleBitis = val;
	void OnElleUrun(string val) => _elleUrun = val;
	void OnElleKaynak(string val) => _elleKaynak = val;

	void SetGuvAvUrun(string v) => _guvAvUrun = v;
	void SetGuvAvDurum(string v) => _guvAvDurum = v;
	void OnGuvSearch(string v) => _guvSearch = v;
	void SetTpmAll() => _tpmFilter = "all";
	void SetTpmPresent() => _tpmFilter = "present";
	void SetTpmAbsent() => _tpmFilter = "absent";

	void ShowKunyeTable() => _showKunyePopup = false;

	// CSV sanitizer: nulls become empty; semicolons turn into commas so the
	// CSV column count never drifts; newlines are flattened to a space so a
	// single logical row never spans multiple physical lines.
	internal static string CsvSafe(string? s) =>
		(s ?? "").Replace(';', ',').Replace("\r", " ").Replace("\n", " ");

	/// <summary>
	/// Applies the same replacements as CsvSafe.
	/// </summary>
	internal static string CsvEscape(string? s) =>
		(s ?? "").Replace(';', ',').Replace("\r", " ").Replace("\n", " ");

	sealed class SessionLogDto
	{
		public int Id { get; set; }
		public string AgentId { get; set; } = "";
		public string MachineName { get; set; } = "";
		public string AdminUser { get; set; } = "";
		public string SessionType { get; set; } = "";
		public DateTimeOffset StartedAt { get; set; }
		/// <summary>
		/// EndedAt is null for sessions without a recorded end.
		/// </summary>
		public DateTimeOffset? EndedAt { get; set; }
		public int DurationSeconds { get; set; }
	}
}
