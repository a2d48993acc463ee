/*
 * Writes URL block and allow lists and DNS-over-HTTPS settings for Chrome, Edge and Firefox under
 * the 64-bit HKLM policy keys, and keeps a JSON state file recording which list entries it
 * appended and what each overwritten single value held before. Apply runs SyncList over six list
 * keys and then SyncValue over four DoH values. Both read and update the shared _state and persist
 * it through SaveState. Entries appended on an earlier call are removed only if they still sit,
 * unchanged and in order, at the end of the list, so entries from anyone else survive. Overwritten
 * values are put back once DoH disabling is no longer requested.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using System.Text.Json;

namespace MerkezKontrol.Agent.Services.WebFilter;

/// <summary>
/// Tarayıcı URL engel/izin listelerini ve DoH ayarlarını resmi politika konumuna
/// (HKLM\Software\Policies) yazar. Kendi yazdığı liste girdileri ile değiştirdiği
/// değerlerin önceki hâli bir durum dosyasında tutulur; böylece yöneticiye ait
/// girdilere dokunulmaz ve eski değerler geri yazılabilir.
/// </summary>
public sealed class BrowserPolicyWriter
{
    /// <summary>
    /// Each list key holds its entries as values named "1", "2", … which ReadList reads in numeric
    /// order.
    /// </summary>
    private const string ChromeBlock = @"SOFTWARE\Policies\Google\Chrome\URLBlocklist";
    private const string ChromeAllow = @"SOFTWARE\Policies\Google\Chrome\URLAllowlist";
    private const string EdgeBlock = @"SOFTWARE\Policies\Microsoft\Edge\URLBlocklist";
    private const string EdgeAllow = @"SOFTWARE\Policies\Microsoft\Edge\URLAllowlist";
    private const string FirefoxBlock = @"SOFTWARE\Policies\Mozilla\Firefox\WebsiteFilter\Block";
    private const string FirefoxAllow = @"SOFTWARE\Policies\Mozilla\Firefox\WebsiteFilter\Exceptions";
    private readonly ILogger _logger;
    private readonly string _statePath;
    /// <summary>
    /// Loaded once in the constructor. Lists is keyed by registry path and Values by
    /// "path|valueName".
    /// </summary>
    private State _state;
    /// <summary>
    /// Lets SaveState skip the disk write when the serialized state has not changed. It is reset
    /// when the file is deleted.
    /// </summary>
    private string? _lastSavedJson;

    public BrowserPolicyWriter(ILogger logger, string statePath)
    {
        _logger = logger;
        _statePath = statePath;
        _state = LoadState();
    }

    /// <summary>
    /// Tarayıcı engel/izin listelerini yazar ve istenirse DoH'u kapatır. Döner değer: bir şey
    /// yazıldı/silindi mi?
    /// </summary>
    public bool Apply(List<string> chromiumBlock, List<string> chromiumAllow,
                      List<string> firefoxBlock, List<string> firefoxAllow,
                      bool disableDoh)
    {
        using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        var changed = false;
        changed |= SyncList(hklm, ChromeBlock, chromiumBlock);
        // An allow list is only written while the matching block list is non-empty. Otherwise an
        // empty list is passed, which removes previously appended allow entries: an empty
        // chromiumBlock with chromiumAllow ["a.com"] leaves nothing of ours in the key.
        changed |= SyncList(hklm, ChromeAllow, chromiumBlock.Count > 0 ? chromiumAllow : []);
        changed |= SyncList(hklm, EdgeBlock, chromiumBlock);
        changed |= SyncList(hklm, EdgeAllow, chromiumBlock.Count > 0 ? chromiumAllow : []);
        changed |= SyncList(hklm, FirefoxBlock, firefoxBlock);
        changed |= SyncList(hklm, FirefoxAllow, firefoxBlock.Count > 0 ? firefoxAllow : []);

        // DoH ayrı önlem: kapatma istendiğinde yazılır, yoksa eski değerler geri alınır.
        changed |= SyncValue(hklm, @"SOFTWARE\Policies\Google\Chrome", "DnsOverHttpsMode",
            disableDoh ? "off" : null, RegistryValueKind.String);
        changed |= SyncValue(hklm, @"SOFTWARE\Policies\Microsoft\Edge", "DnsOverHttpsMode",
            disableDoh ? "off" : null, RegistryValueKind.String);
        changed |= SyncValue(hklm, @"SOFTWARE\Policies\Mozilla\Firefox\DNSOverHTTPS", "Enabled",
            disableDoh ? 0 : null, RegistryValueKind.DWord);
        changed |= SyncValue(hklm, @"SOFTWARE\Policies\Mozilla\Firefox\DNSOverHTTPS", "Locked",
            disableDoh ? 1 : null, RegistryValueKind.DWord);
        SaveState();

        if (changed)
        {
            // The logged count is the Chromium block list size only.
            _logger.LogInformation("[WEBFILTER-BROWSER] Tarayıcı politikaları güncellendi ({Count} engelleme girişi, DoH kapalı={Doh})",
                chromiumBlock.Count, disableDoh);
        }
        return changed;
    }

    /// <summary>
    /// Bize ait girdileri bir politika listesine senkronize eder. Önceki yazımımızdan
    /// kalan girdiler listenin sonundan çıkarılır, yöneticiye ait diğer girdilere dokunulmaz.
    /// </summary>
    private bool SyncList(RegistryKey hklm, string keyPath, List<string> ours)
    {
        // The entries this writer appended on its previous call to this key.
        _state.Lists.TryGetValue(keyPath, out var prevOurs);
        prevOurs ??= [];

        using var gpo = hklm.OpenSubKey(keyPath);
        var gpoCurrent = ReadList(gpo);

        var others = new List<string>(gpoCurrent);
        var tail = prevOurs.Count;
        // Example: current ["admin.com","x.com","y.com"] with previous ["x.com","y.com"] gives
        // others ["admin.com"]. If the tail was edited or reordered, nothing is removed and those
        // entries are treated as someone else's.
        if (tail > 0 && gpoCurrent.Count >= tail &&
            gpoCurrent.Skip(gpoCurrent.Count - tail).SequenceEqual(prevOurs, StringComparer.OrdinalIgnoreCase))
        {
            others.RemoveRange(gpoCurrent.Count - tail, tail);
        }

        // Entries already present among others (case-insensitive) are not appended or recorded as
        // ours, so a later sync never deletes them.
        var ourNew = ours.Where(o => !others.Contains(o, StringComparer.OrdinalIgnoreCase)).ToList();
        var merged = others.Concat(ourNew).ToList();

        if (ourNew.Count == 0)
        {
            _state.Lists.Remove(keyPath);
        }
        else
        {
            _state.Lists[keyPath] = ourNew;
        }
        SaveState();

        // This comparison is ordinal and case-sensitive. An identical list means no registry
        // write.
        if (merged.SequenceEqual(gpoCurrent))
        {
            return false;
        }

        using var writeKey = hklm.CreateSubKey(keyPath, true)!;
        // Every numeric-named value is deleted before renumbering from 1, so gaps and leftover
        // higher indexes disappear. Non-numeric values are kept.
        foreach (var name in writeKey.GetValueNames().Where(n => int.TryParse(n, out _)))
        {
            writeKey.DeleteValue(name, false);
        }
        for (var i = 0; i < merged.Count; i++)
        {
            writeKey.SetValue((i + 1).ToString(), merged[i], RegistryValueKind.String);
        }
        return true;
    }

    private static List<string> ReadList(RegistryKey? key)
    {
        // A missing key reads as empty. Non-numeric names and empty strings are skipped, so the
        // result is compacted.
        if (key is null) return [];
        return key.GetValueNames()
            .Select(n => new { isNumber = int.TryParse(n, out var i), Index = i, Name = n })
            .Where(x => x.isNumber)
            .OrderBy(x => x.Index)
            .Select(x => key.GetValue(x.Name)?.ToString() ?? "")
            .Where(v => v.Length > 0)
            .ToList();
    }

    /// <summary>Tek değer politikaları. <paramref name="desired"/> yoksa önceki değer geri yazılır.</summary>
    private bool SyncValue(RegistryKey hklm, string keyPath, string valueName, object? desired, RegistryValueKind kind)
    {
        var stateKey = keyPath + "|" + valueName;
        using var key = hklm.OpenSubKey(keyPath);
        var cur = key?.GetValue(valueName);
        if (desired is not null)
        {
            // The original is captured only on the first override, so repeated applies never save
            // "off" or 0 as the value to restore.
            if (!_state.Values.ContainsKey(stateKey))
            {
                _state.Values[stateKey] = new SavedValue
                {
                    Existed = cur is not null,
                    Value = cur?.ToString(),
                };
                SaveState();
            }
            // Compared through ToString: a stored DWord 0 and desired 0 both give "0", so nothing
            // is written.
            if (cur is not null && cur.ToString() == desired.ToString())
            {
                return false;
            }
            using var w = hklm.CreateSubKey(keyPath, true)!;
            w.SetValue(valueName, desired, kind);
            return true;
        }

        // Nothing saved means this writer never overrode the value, so it is left alone.
        if (!_state.Values.TryGetValue(stateKey, out var saved))
        {
            return false;
        }
        using (var wk = hklm.CreateSubKey(keyPath, true)!)
        {
            if (!saved.Existed)
            {
                wk.DeleteValue(valueName, false);
            }
            else if (saved.Value is not null)
            {
                // A saved "1" for a DWord is parsed back to int 1. Other kinds are written back as
                // the saved string.
                wk.SetValue(valueName, kind == RegistryValueKind.DWord && int.TryParse(saved.Value, out var n) ? n : saved.Value, kind);
            }
        }
        // Once restored, the entry is dropped, so the next override captures the value afresh.
        _state.Values.Remove(stateKey);
        SaveState();
        return true;
    }

    private State LoadState()
    {
        try
        {
            if (File.Exists(_statePath))
            {
                // A null result or a read/parse error yields an empty state, and any earlier
                // record of ownership is lost.
                return JsonSerializer.Deserialize<State>(File.ReadAllText(_statePath)) ?? new State();
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[WEBFILTER-BROWSER] Durum dosyası okunamadı");
        }
        return new State();
    }

    private void SaveState()
    {
        try
        {
            // With nothing tracked, the state file is removed rather than written empty.
            if (_state.Lists.Count == 0 && _state.Values.Count == 0)
            {
                if (File.Exists(_statePath)) File.Delete(_statePath);
                _lastSavedJson = null;
                return;
            }
            var json = JsonSerializer.Serialize(_state, new JsonSerializerOptions { WriteIndented = true });
            if (json == _lastSavedJson) return;
            // Writes to a temporary file and then moves it over the target with overwrite,
            // replacing the state file in one step.
            var tmp = _statePath + ".tmp";
            File.WriteAllText(tmp, json);
            File.Move(tmp, _statePath, true);
            _lastSavedJson = json;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[WEBFILTER-BROWSER] Durum dosyası yazılamadı");
        }
    }

    /// <summary>
    /// The serialized shape of the state file.
    /// </summary>
    public sealed class State
    {
        public Dictionary<string, List<string>> Lists { get; set; } = [];
        public Dictionary<string, SavedValue> Values { get; set; } = [];
    }

    public sealed class SavedValue
    {
        /// <summary>
        /// Existed is false when the value was absent before the override, in which case restoring
        /// deletes it.
        /// </summary>
        public bool Existed { get; set; }
        public string? Value { get; set; }
    }
}
