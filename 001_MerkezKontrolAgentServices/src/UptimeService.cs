/*
 * Builds a power history for the last given number of days from the Windows System event log.
 * GetPowerEvents walks every entry and keeps those newer than the cutoff. It maps known source and
 * event-id pairs to boot, shutdown, crash, sleep or wake, then sorts by time and drops
 * near-duplicates. For unexpected-shutdown entries, ParseCrashTime tries to recover the crash
 * moment from the entry's insertion strings or message text, and the log time is used when that
 * fails. CleanInvisibleChars strips invisible direction marks before any parsing.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;

namespace MerkezKontrol.Agent.Services;

/// <summary>
/// Windows olay günlüğünü (System log) okuyarak cihazın açılış/kapanış/uyku/uyanış/çökme
/// geçmişini zamana göre sıralı bir liste olarak verir.
/// </summary>
public static class UptimeService
{
    public sealed class PowerEvent
    {
        public DateTimeOffset Timestamp { get; set; }
        public string Type { get; set; } = ""; // boot, shutdown, sleep, wake, crash
    }

    public static List<PowerEvent> GetPowerEvents(int days)
    {
        var events = new List<PowerEvent>();
        // The cutoff is computed in UTC and then compared in local time, because TimeGenerated is
        // a local time. For example, days = 7 keeps entries from the last 168 hours.
        var cutoff = DateTime.UtcNow.AddDays(-days);

        try
        {
            using var log = new EventLog("System");
            foreach (EventLogEntry entry in log.Entries)
            {
                if (entry.TimeGenerated < cutoff.ToLocalTime()) continue;

                // The offset is looked up for the entry's own time, so entries on either side of a
                // daylight-saving change each get their correct offset.
                DateTimeOffset ts = new DateTimeOffset(entry.TimeGenerated, TimeZoneInfo.Local.GetUtcOffset(entry.TimeGenerated));
                // Masking keeps only the low 16 bits, so an InstanceId of 0x80001775 compares as
                // 6005.
                int id = (int)(entry.InstanceId & 0xFFFF);

                // 1. Açılış (Uptime başlangıcı)
                if (entry.Source == "EventLog" && id == 6005)
                {
                    events.Add(new PowerEvent { Timestamp = ts, Type = "boot" });
                }
                // 2. Temiz Kapanış / Yeniden Başlatma
                else if (entry.Source == "EventLog" && id == 6006)
                {
                    events.Add(new PowerEvent { Timestamp = ts, Type = "shutdown" });
                }
                // 3. Çökme veya Plansız Kapanış
                else if (entry.Source == "EventLog" && id == 6008)
                {
                    // This entry is logged after the restart, so its own time marks the next boot.
                    // The crash time read from its data is preferred whenever it can be parsed.
                    var actualTs = ParseCrashTime(entry) ?? ts;
                    events.Add(new PowerEvent { Timestamp = actualTs, Type = "crash" });
                }
                // 4. Uyku Moduna Giriş
                else if ((entry.Source == "Kernel-Power" || entry.Source == "Microsoft-Windows-Kernel-Power") && id == 42)
                {
                    events.Add(new PowerEvent { Timestamp = ts, Type = "sleep" });
                }
                else if ((entry.Source == "Kernel-Power" || entry.Source == "Microsoft-Windows-Kernel-Power") && id == 506)
                {
                    // Event 506 from the same sources is also mapped to sleep.
                    events.Add(new PowerEvent { Timestamp = ts, Type = "sleep" });
                }
                // 5. Uyanış
                else if ((entry.Source == "Power-Troubleshooter" || entry.Source == "Microsoft-Windows-Power-Troubleshooter") && id == 1)
                {
                    events.Add(new PowerEvent { Timestamp = ts, Type = "wake" });
                }
                else if ((entry.Source == "Kernel-General" || entry.Source == "Microsoft-Windows-Kernel-General") && id == 1)
                {
                    // Only messages that mention sleep or hibernation, in English or Turkish,
                    // count. Reading Message can throw, and in that case only this entry is
                    // skipped.
                    try
                    {
                        var msg = entry.Message?.ToLowerInvariant() ?? "";
                        if (msg.Contains("sleep") || msg.Contains("uyku") || msg.Contains("hazırda bekletme") || msg.Contains("hibernate"))
                        {
                            events.Add(new PowerEvent { Timestamp = ts, Type = "sleep" });
                        }
                    }
                    catch { }
                }
            }
        }
        catch
        {
            // Günlük okunamazsa o ana kadar toplananlarla devam edilir.
        }

        // Zamana göre sırala ve yakın zamanlı benzer kayıtları (çift yazmaları) temizle
        events.Sort((a, b) => a.Timestamp.CompareTo(b.Timestamp));
        // Deduplication relies on the sort. An event is dropped when the last kept event has the
        // same type and lies less than 2 seconds away, so two boot entries 1.2 s apart keep only
        // the first. Events of different types are always kept.
        var deduped = new List<PowerEvent>();
        foreach (var e in events)
        {
            if (deduped.LastOrDefault() is { } last && last.Type == e.Type)
            {
                if (Math.Abs((e.Timestamp - last.Timestamp).TotalSeconds) < 2d) continue;
            }
            deduped.Add(e);
        }

        return deduped;
    }

    /// <summary>
    /// Returns null when neither source yields a date, and the caller then uses the log time.
    /// </summary>
    private static DateTimeOffset? ParseCrashTime(EventLogEntry entry)
    {
        try
        {
            // 1. Yol: EventData Replacement Strings üzerinden (InsertionStrings[0] ve [1])
            if (entry.ReplacementStrings != null && entry.ReplacementStrings.Length >= 2)
            {
                string raw1 = CleanInvisibleChars(entry.ReplacementStrings[0]);
                string raw2 = CleanInvisibleChars(entry.ReplacementStrings[1]);

                // The first string holds the time and the second the date, so they are joined as
                // date then time to match the date-first formats below.
                string combined = raw2 + " " + raw1;

                // Exact formats are tried first: dotted day-first, slashed month-first with a 24-
                // or 12-hour clock, and ISO order. A Turkish-culture parse and then an invariant
                // parse catch other spellings.
                string[] formats = {
                    "dd.MM.yyyy HH:mm:ss", "d.MM.yyyy HH:mm:ss", "dd.M.yyyy HH:mm:ss", "d.M.yyyy HH:mm:ss",
                    "M/d/yyyy h:mm:ss tt", "M/d/yyyy HH:mm:ss", "MM/dd/yyyy HH:mm:ss", "MM/dd/yyyy h:mm:ss tt",
                    "yyyy-MM-dd HH:mm:ss"
                };

                if (DateTime.TryParseExact(combined, formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime exactParsed))
                {
                    // Parsed values are treated as local time and given the local offset for that
                    // moment.
                    return new DateTimeOffset(exactParsed, TimeZoneInfo.Local.GetUtcOffset(exactParsed));
                }

                if (DateTime.TryParse(combined, CultureInfo.GetCultureInfo("tr-TR"), DateTimeStyles.None, out DateTime trParsed))
                {
                    return new DateTimeOffset(trParsed, TimeZoneInfo.Local.GetUtcOffset(trParsed));
                }

                if (DateTime.TryParse(combined, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime invParsed))
                {
                    return new DateTimeOffset(invParsed, TimeZoneInfo.Local.GetUtcOffset(invParsed));
                }
            }
        }
        catch { }

        // 2. Yol: Mesaj metni üzerinden regex arama (fallback)
        try
        {
            string msg = CleanInvisibleChars(entry.Message);
            // Looks anywhere in the message for a time followed by a date. The time may use '.' or
            // ':', the date may use '.' or '/', and an optional comma may sit between them.
            var match = Regex.Match(msg, @"(\d{1,2}[.:]\d{2}[.:]\d{2})\s*,?\s*(\d{1,2}[./]\d{1,2}[./]\d{4})");
            if (match.Success)
            {
                // Dots in the time become colons so that the tr-TR parse reads it as a time of
                // day.
                string timePart = match.Groups[1].Value.Replace('.', ':');
                string datePart = match.Groups[2].Value;
                if (DateTime.TryParse(datePart + " " + timePart, CultureInfo.GetCultureInfo("tr-TR"), DateTimeStyles.None, out DateTime fallbackParsed))
                {
                    return new DateTimeOffset(fallbackParsed, TimeZoneInfo.Local.GetUtcOffset(fallbackParsed));
                }
            }
        }
        catch { }

        return null;
    }

    /// <summary>
    /// Also removes the embedding and isolate controls U+202A–U+202E and U+2066–U+2069, which would
    /// make exact parsing fail. A null input throws, and the callers' catch blocks absorb it.
    /// </summary>
    private static string CleanInvisibleChars(string s)
    {
        // Görünmez (\u200E LTR, \u200F RTL, \u200B Zero Width) Unicode yön işaretçilerini tamamen temizle
        return Regex.Replace(s, @"[\u200E\u200F\u200B\u202A-\u202E\u2066-\u2069]", "").Trim();
    }
}
