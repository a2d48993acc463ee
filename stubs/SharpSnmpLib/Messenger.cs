// Stand-in for the Lextm.SharpSnmpLib package (not served here): SNMPv2c GetRequest/GetNextRequest
// over UDP, and Walk as repeated GetNext within the subtree.
using System.Net;
using System.Net.Sockets;

namespace Lextm.SharpSnmpLib.Messaging;

public enum WalkMode { Default, WithinSubtree }

public static class Messenger
{
    private static int _istekNo = Environment.TickCount & 0x3FFFFFFF;

    public static IList<Variable> Get(VersionCode version, IPEndPoint endpoint, OctetString community, IList<Variable> variables, int timeout)
        => Gonder(version, endpoint, community, 0xA0, variables, timeout).Degiskenler;

    public static int Walk(VersionCode version, IPEndPoint endpoint, OctetString community, ObjectIdentifier table, IList<Variable> list, int timeout, WalkMode mode)
    {
        int sayi = 0;
        var altAgac = table + ".";
        var sira = new Variable(table);
        while (true)
        {
            var (hata, degiskenler) = Gonder(version, endpoint, community, 0xA1, new[] { sira }, timeout, walk: true);
            // noSuchName (v1) tablo sonu demektir.
            if (hata == 2 || degiskenler.Count == 0) break;
            var sonraki = degiskenler[0];
            if (sonraki.Data is SnmpDegeri { Tag: 0x82 }) break;
            var id = sonraki.Id.ToString();
            if (mode == WalkMode.WithinSubtree && !id.StartsWith(altAgac, StringComparison.Ordinal)) break;
            // Sıra ilerlemiyorsa (bozuk ajan) döngüye girme.
            if (id == sira.Id.ToString()) break;
            list.Add(sonraki);
            sayi++;
            sira = sonraki;
        }
        return sayi;
    }

    private static (int Hata, IList<Variable> Degiskenler) Gonder(VersionCode version, IPEndPoint endpoint, OctetString community,
        byte pduTuru, IList<Variable> variables, int timeout, bool walk = false)
    {
        int no = Interlocked.Increment(ref _istekNo) & 0x7FFFFFFF;
        var baglar = variables.Select(v => Ber.Tlv(0x30, v.Id.ToBytes(), Ber.Tlv(0x05, Array.Empty<byte>()))).ToArray();
        var paket = Ber.Tlv(0x30,
            Ber.Tamsayi((int)version),
            community.ToBytes(),
            Ber.Tlv(pduTuru, Ber.Tamsayi(no), Ber.Tamsayi(0), Ber.Tamsayi(0), Ber.Tlv(0x30, baglar.SelectMany(b => b).ToArray())));

        using var udp = new UdpClient(endpoint.AddressFamily);
        udp.Client.ReceiveTimeout = Math.Max(1, timeout);
        udp.Send(paket, paket.Length, endpoint);
        var bitis = DateTime.UtcNow.AddMilliseconds(Math.Max(1, timeout));
        while (true)
        {
            byte[] yanit;
            try
            {
                var uzak = new IPEndPoint(IPAddress.Any, 0);
                yanit = udp.Receive(ref uzak);
            }
            catch (SocketException ex) when (ex.SocketErrorCode is SocketError.TimedOut or SocketError.ConnectionReset)
            {
                throw new TimeoutException($"SNMP yanıtı gelmedi: {endpoint} ({timeout} ms)");
            }
            var sonuc = Coz(yanit, no);
            if (sonuc is { } s)
            {
                if (s.Hata != 0 && !(walk && s.Hata == 2))
                    throw new InvalidOperationException($"SNMP hata durumu {s.Hata} (indeks {s.HataIndeks}): {endpoint}");
                return (s.Hata, s.Degiskenler);
            }
            // Başka isteğe ait ya da bozuk paket: süre dolana kadar beklemeye devam.
            var kalan = (int)(bitis - DateTime.UtcNow).TotalMilliseconds;
            if (kalan <= 0) throw new TimeoutException($"SNMP yanıtı gelmedi: {endpoint} ({timeout} ms)");
            udp.Client.ReceiveTimeout = kalan;
        }
    }

    private static (int Hata, int HataIndeks, List<Variable> Degiskenler)? Coz(byte[] veri, int beklenenNo)
    {
        try
        {
            int i = 0;
            var (t, mesaj) = Ber.Oku(veri, ref i);
            if (t != 0x30) return null;
            i = 0;
            Ber.Oku(mesaj, ref i);                 // version
            Ber.Oku(mesaj, ref i);                 // community
            var (pduTuru, pdu) = Ber.Oku(mesaj, ref i);
            if (pduTuru != 0xA2) return null;
            i = 0;
            var no = Ber.Isaretli(Ber.Oku(pdu, ref i).Icerik);
            if (no != beklenenNo) return null;
            var hata = (int)Ber.Isaretli(Ber.Oku(pdu, ref i).Icerik);
            var indeks = (int)Ber.Isaretli(Ber.Oku(pdu, ref i).Icerik);
            var (_, liste) = Ber.Oku(pdu, ref i);
            var sonuc = new List<Variable>();
            for (int j = 0; j < liste.Length;)
            {
                var (_, bag) = Ber.Oku(liste, ref j);
                int k = 0;
                var (_, oid) = Ber.Oku(bag, ref k);
                var (tag, icerik) = Ber.Oku(bag, ref k);
                sonuc.Add(new Variable(ObjectIdentifier.Coz(oid), Ber.Deger(tag, icerik)));
            }
            return (hata, indeks, sonuc);
        }
        catch (FormatException) { return null; }
    }
}
