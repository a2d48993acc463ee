namespace MerkezKontrol.Server.Services;

/// <summary>
/// Bilinen WebDAV akis hatalari.
/// </summary>
public sealed class WebDavHatasi : Exception
{
    /// <summary>
    /// The message passes to Exception unchanged, so it surfaces as Message.
    /// </summary>
    public WebDavHatasi(string mesaj) : base(mesaj) { }
}
