namespace MerkezKontrol.Server.Controllers;

/// <summary>Test e-postası adres gönderimi.</summary>
public sealed class TestEmailRequest
{
    /// <summary>
    /// Defaults to empty, so a request without an address binds to "" rather than null.
    /// </summary>
    public string To { get; set; } = "";
}
