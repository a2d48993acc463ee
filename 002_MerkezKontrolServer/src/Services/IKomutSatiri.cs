namespace MerkezKontrol.Server.Services;

/// <summary>
/// Komut satırına yazma ve okuma servisi.
/// </summary>
public interface IKomutSatiri
{
    void Yaz(string metin);
    /// <summary>
    /// Oku is declared as a non-nullable string, unlike the string? results elsewhere.
    /// </summary>
    string Oku();
}
