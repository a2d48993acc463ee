namespace MerkezKontrol.Server.Services;

/// <summary>
/// Ajan komut kuyruğu için hub'a verilen servis. Komutlar bugün doğrudan hub üzerinden
/// (RemoteCommand + MeshBridgeHub.CommandCallbacks) gidiyor; burada tutulan bir durum yok.
/// </summary>
public sealed class AjanKomutServisi
{
}
