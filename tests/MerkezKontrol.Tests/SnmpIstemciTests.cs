using System.Net;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using Xunit;

namespace MerkezKontrol.Tests;

/// <summary>
/// stubs/SharpSnmpLib SNMPv2c istemcisi, 127.0.0.1:161'deki gerçek snmpd'ye karşı (Debian varsayılanı:
/// "public" ile system ağacı okunabilir). .ci/run snmpd'yi başlatır.
/// </summary>
public class SnmpIstemciTests
{
    private static readonly IPEndPoint Ajan = new(IPAddress.Loopback, 161);

    [Fact]
    public void Get_SysNameMakineAdidir()
    {
        var sonuc = Messenger.Get(VersionCode.V2, Ajan, new OctetString("public"),
            new List<Variable> { new(new ObjectIdentifier("1.3.6.1.2.1.1.5.0")), new(new ObjectIdentifier("1.3.6.1.2.1.1.3.0")) }, 3000);
        Assert.Equal(2, sonuc.Count);
        Assert.Equal("1.3.6.1.2.1.1.5.0", sonuc[0].Id.ToString());
        Assert.Equal(Dns.GetHostName(), Assert.IsType<OctetString>(sonuc[0].Data).ToString());
        Assert.True(long.Parse(sonuc[1].Data.ToString()!) > 0);
    }

    [Fact]
    public void Walk_AltAgactaSiraliKalir()
    {
        var liste = new List<Variable>();
        var adet = Messenger.Walk(VersionCode.V2, Ajan, new OctetString("public"), new ObjectIdentifier("1.3.6.1.2.1.1"), liste, 3000, WalkMode.WithinSubtree);
        Assert.Equal(liste.Count, adet);
        Assert.True(adet >= 5);
        Assert.All(liste, v => Assert.StartsWith("1.3.6.1.2.1.1.", v.Id.ToString()));
        Assert.Contains(liste, v => v.Id.ToString() == "1.3.6.1.2.1.1.2.0" && v.Data is ObjectIdentifier);
    }

    [Fact]
    public void YanlisCommunity_ZamanAsimi()
        => Assert.Throws<TimeoutException>(() => Messenger.Get(VersionCode.V2, Ajan, new OctetString("yanlis-topluluk"),
            new List<Variable> { new(new ObjectIdentifier("1.3.6.1.2.1.1.5.0")) }, 500));
}
