namespace MerkezKontrol.Server.Services;

// Yonetici toplu mesajlarinin NE ZAMAN gidecegini hesaplayan SAF yardimci
// (I/O yok => birim-test edilebilir). Alanlar YERELSAAT tabanli; DaysOfWeek
// degerleri dogrudan C# DayOfWeek'e (0..6) donusturulur.
public static class MessageScheduleCalculator
{
    // Ilk calisma zamani (endAt asilirsa null).
    public static DateTime? GetFirstRun(Data.Entities.AdminMessageScheduleEntity s, DateTime now)
    {
        DateTime? t = s.ScheduleType switch
        {
            // Gecmisteki 'once' => hemen.
            "once" => s.StartAt > now ? s.StartAt : now,
            "interval" => AdjustToAllowed(s, s.StartAt > now ? s.StartAt : now),
            "daily" or "weekly" => NextDailyAt(s, (s.StartAt > now ? s.StartAt : now).AddSeconds(-1)),
            _ => null
        };
        return ApplyEnd(s, t);
    }

    // Yineleyen satirda bir SONRAKI calisma (lastScheduled = bir onceki NOMINAL
    // zamanlanmis an). Interval'de kacirilan calismalar atlanir, ama adimlar
    // lastScheduled izgarasinda kalir (drift yok).
    public static DateTime? GetNextRun(Data.Entities.AdminMessageScheduleEntity s, DateTime lastScheduled, DateTime now)
    {
        DateTime? t;
        switch (s.ScheduleType)
        {
            case "interval":
                if (s.IntervalMinutes <= 0) return null;
                var step = TimeSpan.FromMinutes(s.IntervalMinutes);
                var next = lastScheduled + step;
                if (next <= now)
                {
                    // Ceiling counts the grid steps needed to pass now, and Max(…,1) covers next
                    // == now, where missed is 0. Example: last 10:00, step 15 min, now 10:40 gives
                    // next 10:15, missed = ceil(25/15) = 2, so next is 10:45.
                    var missed = (long)Math.Ceiling((double)(now - next).Ticks / step.Ticks);
                    next = next.AddTicks(step.Ticks * Math.Max(missed, 1L));
                }
                t = AdjustToAllowed(s, next);
                break;
            case "daily":
            case "weekly":
                // Searching from the later of lastScheduled and now skips missed daily runs
                // instead of replaying them.
                t = NextDailyAt(s, lastScheduled > now ? lastScheduled : now);
                break;
            default:
                t = null;
                break;
        }
        return ApplyEnd(s, t);
    }

    /// <summary>
    /// EndAt is inclusive; a run exactly at EndAt is kept.
    /// </summary>
    private static DateTime? ApplyEnd(Data.Entities.AdminMessageScheduleEntity s, DateTime? next)
        => next == null || s.EndAt is { } e && next > e ? null : next;

    private static DateTime? NextDailyAt(Data.Entities.AdminMessageScheduleEntity s, DateTime after)
    {
        // When TimeOfDay is missing or unparsable, runs default to 09:00.
        var tod = ParseTime(s.TimeOfDay) ?? new TimeSpan(9, 0, 0);
        var days = ParseDays(s.DaysOfWeek);
        for (var i = 0; i <= 8; i++)  // 0..8 GUN: gunluk icin 1-2 yeterli, 'weekly'
        {                            // tek gunluk secimi bir haftadan fazla aramali
            var cand = after.Date.AddDays(i) + tod;
            if (cand <= after) continue;
            if (days.Count == 0 || days.Contains(cand.DayOfWeek)) return cand;
        }
        return null;
    }

    // Verilen ani izinli gunlere ve (varsa) zaman penceresine oturt.
    private static DateTime? AdjustToAllowed(Data.Entities.AdminMessageScheduleEntity s, DateTime t)
    {
        var days = ParseDays(s.DaysOfWeek);
        var ws = ParseTime(s.WindowStart); var we = ParseTime(s.WindowEnd);
        // A window counts only when its end is after its start, so a window that crosses midnight
        // is ignored.
        bool win = ws != null && we != null && we > ws;
        for (var i = 0; i <= 8; i++)
        {
            if (days.Count == 0 || days.Contains(t.DayOfWeek))
            {
                if (!win) return t;
                var d0 = t.Date + ws!.Value; var d1 = t.Date + we!.Value;
                if (t < d0) return d0;                 // gunu pencere oncesi => ayni gun hizala
                if (t <= d1) return t;
            }
            // Moving to the next day restarts at the window start, or at midnight when there is no
            // window.
            t = t.Date.AddDays(1) + (win ? ws!.Value : TimeSpan.Zero);
        }
        // Null means no allowed day was found in nine tries.
        return null;
    }

    /// <summary>
    /// Only an exact hh:mm value is accepted, and it must be under 24 hours.
    /// </summary>
    public static TimeSpan? ParseTime(string? value)
        => TimeSpan.TryParseExact(value?.Trim(), @"hh\:mm", null, out var ts)
           && ts < TimeSpan.FromDays(1) ? ts : null;

    // DaysOfWeek 'gun listesi' (CSV) => bos = tum gunler; gecersiz ogeler atlanir.
    public static HashSet<DayOfWeek> ParseDays(string? csv)
        => (csv ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(d => int.TryParse(d, out var n) && n is >= 0 and <= 6 ? (DayOfWeek?)n : null)
            .Where(d => d != null).Select(d => d!.Value).ToHashSet();
}
