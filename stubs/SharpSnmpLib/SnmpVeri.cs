// Stand-in for the Lextm.SharpSnmpLib package (not served here): SNMP data types and their BER
// encoding, limited to the members MerkezKontrol's server calls.
using System.Globalization;
using System.Text;

namespace Lextm.SharpSnmpLib;

public enum VersionCode { V1 = 0, V2 = 1 }

/// <summary>A value carried in a variable binding.</summary>
public interface ISnmpData
{
    /// <summary>Whole BER encoding (tag, length, content).</summary>
    byte[] ToBytes();
}

public sealed class OctetString : ISnmpData
{
    private readonly byte[] _raw;
    public OctetString(string text) => _raw = Encoding.UTF8.GetBytes(text ?? "");
    internal OctetString(byte[] raw) => _raw = raw;
    public byte[] GetRaw() => _raw;
    public byte[] ToBytes() => Ber.Tlv(0x04, _raw);
    public override string ToString() => Encoding.UTF8.GetString(_raw);
}

public sealed class ObjectIdentifier : ISnmpData
{
    private readonly uint[] _arcs;
    public ObjectIdentifier(string text)
    {
        _arcs = text.Trim().TrimStart('.').Split('.').Select(p => uint.Parse(p, CultureInfo.InvariantCulture)).ToArray();
        if (_arcs.Length < 2) throw new ArgumentException("OID en az iki bileşenli olmalı: " + text);
    }
    internal ObjectIdentifier(uint[] arcs) => _arcs = arcs;

    public byte[] ToBytes()
    {
        var ms = new List<byte>();
        Ber.Taban128(ms, _arcs[0] * 40 + _arcs[1]);
        for (int i = 2; i < _arcs.Length; i++) Ber.Taban128(ms, _arcs[i]);
        return Ber.Tlv(0x06, ms.ToArray());
    }

    internal static ObjectIdentifier Coz(byte[] c)
    {
        var arcs = new List<uint>();
        ulong v = 0;
        foreach (var b in c)
        {
            v = (v << 7) | (uint)(b & 0x7F);
            if ((b & 0x80) != 0) continue;
            if (arcs.Count == 0)
            {
                uint ilk = v < 40 ? 0u : v < 80 ? 1u : 2u;
                arcs.Add(ilk); arcs.Add((uint)(v - ilk * 40));
            }
            else arcs.Add((uint)v);
            v = 0;
        }
        return new ObjectIdentifier(arcs.ToArray());
    }

    public override string ToString() => string.Join(".", _arcs);
}

public sealed class Variable
{
    public Variable(ObjectIdentifier id) : this(id, new SnmpDegeri(0x05, Array.Empty<byte>())) { }
    internal Variable(ObjectIdentifier id, ISnmpData data) { Id = id; Data = data; }
    public ObjectIdentifier Id { get; }
    public ISnmpData Data { get; }
}

/// <summary>Every other SNMP type (INTEGER, counters, IpAddress, TimeTicks, NULL, exceptions).</summary>
internal sealed class SnmpDegeri : ISnmpData
{
    internal readonly byte Tag;
    private readonly byte[] _icerik;
    internal SnmpDegeri(byte tag, byte[] icerik) { Tag = tag; _icerik = icerik; }
    public byte[] ToBytes() => Ber.Tlv(Tag, _icerik);

    public override string ToString() => Tag switch
    {
        0x02 => Ber.Isaretli(_icerik).ToString(CultureInfo.InvariantCulture),
        0x41 or 0x42 or 0x43 or 0x46 => Ber.Isaretsiz(_icerik).ToString(CultureInfo.InvariantCulture),
        0x40 => string.Join(".", _icerik),
        0x05 => "Null",
        0x80 => "NoSuchObject",
        0x81 => "NoSuchInstance",
        0x82 => "EndOfMibView",
        _ => BitConverter.ToString(_icerik).Replace('-', ' '),
    };
}

internal static class Ber
{
    internal static byte[] Tlv(byte tag, byte[] icerik)
    {
        var r = new List<byte>(icerik.Length + 6) { tag };
        if (icerik.Length < 0x80) r.Add((byte)icerik.Length);
        else
        {
            var u = BitConverter.GetBytes(icerik.Length).Reverse().SkipWhile(b => b == 0).ToArray();
            r.Add((byte)(0x80 | u.Length));
            r.AddRange(u);
        }
        r.AddRange(icerik);
        return r.ToArray();
    }

    internal static byte[] Tlv(byte tag, params byte[][] parcalar) => Tlv(tag, parcalar.SelectMany(p => p).ToArray());

    internal static byte[] Tamsayi(long v)
    {
        var b = BitConverter.GetBytes(v).Reverse().ToList();
        // En kısa ikiye tümleyen gösterim: baştaki gereksiz 0x00/0xFF baytları at.
        while (b.Count > 1 && ((b[0] == 0 && b[1] < 0x80) || (b[0] == 0xFF && b[1] >= 0x80))) b.RemoveAt(0);
        return Tlv(0x02, b.ToArray());
    }

    internal static long Isaretli(byte[] c)
    {
        long v = c.Length > 0 && c[0] >= 0x80 ? -1 : 0;
        foreach (var b in c) v = (v << 8) | b;
        return v;
    }

    internal static ulong Isaretsiz(byte[] c)
    {
        ulong v = 0;
        foreach (var b in c) v = (v << 8) | b;
        return v;
    }

    internal static void Taban128(List<byte> hedef, uint v)
    {
        var t = new Stack<byte>();
        t.Push((byte)(v & 0x7F));
        while ((v >>= 7) > 0) t.Push((byte)(0x80 | (v & 0x7F)));
        hedef.AddRange(t);
    }

    /// <summary>Reads one TLV at <paramref name="i"/> and moves past it.</summary>
    internal static (byte Tag, byte[] Icerik) Oku(byte[] veri, ref int i)
    {
        if (i + 2 > veri.Length) throw new FormatException("SNMP paketi kısa.");
        byte tag = veri[i++];
        int uzunluk = veri[i++];
        if ((uzunluk & 0x80) != 0)
        {
            int n = uzunluk & 0x7F;
            if (n is 0 or > 4 || i + n > veri.Length) throw new FormatException("SNMP uzunluk alanı bozuk.");
            uzunluk = 0;
            for (int k = 0; k < n; k++) uzunluk = (uzunluk << 8) | veri[i++];
        }
        if (uzunluk < 0 || i + uzunluk > veri.Length) throw new FormatException("SNMP paketi kısa.");
        var icerik = veri.AsSpan(i, uzunluk).ToArray();
        i += uzunluk;
        return (tag, icerik);
    }

    internal static ISnmpData Deger(byte tag, byte[] icerik) => tag switch
    {
        0x04 => new OctetString(icerik),
        0x06 => ObjectIdentifier.Coz(icerik),
        _ => new SnmpDegeri(tag, icerik),
    };
}
