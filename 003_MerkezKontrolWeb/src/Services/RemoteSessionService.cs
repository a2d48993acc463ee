using System;

namespace MerkezKontrol.Web.Services;

/// <summary>
/// Tur is an open string; only "uzak", "dosya" and "detay" are recognised by the helpers below.
/// </summary>
public sealed class RemoteSessionInfo
{
    public string AgentId { get; set; } = "";
    public string DisplayName { get; set; } = "";
    /// <summary>"uzak" (tam uzak erişim) veya "dosya" (dosya gezgini oturumu).</summary>
    public string Tur { get; set; } = "uzak";
    public bool FileOnly => Tur == "dosya";
    /// <summary>"detay" — Bilgi sekmesinden açılan, canlı agent detayı olan oturum.</summary>
    public bool DetayMi => Tur == "detay";
    /// <summary>
    /// The session key pairs agent and type, so one agent may have a remote, a file and a detail
    /// tab at once, but only one of each.
    /// </summary>
    public string SessionKey => $"{AgentId}:{Tur}";
    public bool IsConnected { get; set; } = false;

    // Uzak izleme kipi: oturum açılırken uzak sekmesindeki kutucuktan
    // gelir. Sayaç, her yeni kipli istekte artar (F5 dahil); böylece aynı
    // oturuma gelen yeni istek fark edilebilir.
    public bool? IzlemeIleBasla { get; set; }
    /// <summary>
    /// Consumers compare this counter to notice a fresh mode request on an already open session.
    /// </summary>
    public int KipIstegi { get; set; }
}

public sealed class RemoteSessionService
{
    private readonly List<RemoteSessionInfo> _sessions = new();
    private string? _activeSessionAgentId;

    public IReadOnlyList<RemoteSessionInfo> Sessions => _sessions;

    public string? ActiveSessionAgentId
    {
        get => _activeSessionAgentId;
        // Unlike the methods, this setter leaves ShowPage unchanged.
        set { _activeSessionAgentId = value; OnChanged?.Invoke(); }
    }

    public bool ShowPage { get; set; } = true;

    public event Action? OnChanged;

    public RemoteSessionInfo AddSession(string agentId, string displayName, bool fileOnly = false,
        bool? izle = null)
        => Ac(agentId, displayName, fileOnly ? "dosya" : "uzak", izle);

    public RemoteSessionInfo Ac(string agentId, string displayName, string tur, bool? izle = null)
    {
        // Reopening an existing agent and type pair brings it to the front instead of adding a
        // duplicate tab.
        var existing = _sessions.FirstOrDefault(s => s.AgentId == agentId && s.Tur == tur);
        if (existing is not null)
        {
            // A blank name never overwrites the current tab title.
            if (!string.IsNullOrWhiteSpace(displayName))
                existing.DisplayName = displayName;
            // Uzak sekmesinden (F5 dahil) yeni kipli istek gelince kip ve
            // sayaç güncellenir. Kip vermeyen istekler açık oturumun
            // kipini değiştirmez.
            if (izle.HasValue && tur == "uzak")
            {
                existing.IzlemeIleBasla = izle;
                existing.KipIstegi++;
            }
            _activeSessionAgentId = existing.SessionKey;
            ShowPage = false;
            OnChanged?.Invoke();
            return existing;
        }

        var info = new RemoteSessionInfo
        {
            AgentId = agentId,
            DisplayName = string.IsNullOrWhiteSpace(displayName) ? agentId : displayName,
            Tur = tur,
            IzlemeIleBasla = tur == "uzak" ? izle : null,
        };
        _sessions.Add(info);
        _activeSessionAgentId = info.SessionKey;
        ShowPage = false;
        OnChanged?.Invoke();
        return info;
    }

    /// <summary>Bilgi sekmesinden: aynı ajan için tek "detay" oturumu (yeniden tıklayınca öne gelir).</summary>
    public RemoteSessionInfo DetayAc(string agentId, string displayName)
        => Ac(agentId, displayName, "detay");

    /// <summary>
    /// Oturum sekmesinin adını günceller; boş ad ya da değişmeyen ad yok sayılır.
    /// </summary>
    public void AdiGuncelle(string agentId, string tur, string displayName)
    {
        if (string.IsNullOrWhiteSpace(displayName)) return;
        var s = _sessions.FirstOrDefault(x => x.AgentId == agentId && x.Tur == tur);
        if (s is null || s.DisplayName == displayName) return;
        s.DisplayName = displayName;
        OnChanged?.Invoke();
    }

    public RemoteSessionInfo? DetaySekmesi(string agentId)
        => _sessions.FirstOrDefault(s => s.AgentId == agentId && s.Tur == "detay");

    public void RemoveSession(string sessionKey)
    {
        _sessions.RemoveAll(s => s.SessionKey == sessionKey);
        if (_activeSessionAgentId == sessionKey)
        {
            // When the active tab closes, the last remaining tab becomes active; with none left,
            // the page view returns.
            _activeSessionAgentId = _sessions.LastOrDefault()?.SessionKey;
            if (_activeSessionAgentId is null)
                ShowPage = true;
        }
        OnChanged?.Invoke();
    }

    public void ActivatePage()
    {
        _activeSessionAgentId = null;
        ShowPage = true;
        OnChanged?.Invoke();
    }

    public void ActivateSession(string sessionKey)
    {
        // The key is not checked against the list, so an unknown key makes no tab active while the
        // page stays hidden.
        _activeSessionAgentId = sessionKey;
        ShowPage = false;
        OnChanged?.Invoke();
    }

    public RemoteSessionInfo? Bul(string sessionKey)
        => _sessions.FirstOrDefault(s => s.SessionKey == sessionKey);

    public bool HasSessions => _sessions.Count > 0;
}
