using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Server.Services;
using MerkezKontrol.Shared;
using MerkezKontrol.Shared.Models;
using Microsoft.AspNetCore.Mvc;

namespace MerkezKontrol.Server.Controllers;

public sealed partial class MisafirController : ControllerBase
{
    /// <summary>Misafir bağlantısının panele dönen görünümü.</summary>
    private static MisafirBaglanti Cevir(MisafirBaglantiEntity m)
    {
        var harcanmis = MisafirServisi.HarcanmisMi(m);
        return new MisafirBaglanti
        {
            Id = m.Id, Token = m.Token, MisafirAdi = m.MisafirAdi, Izinler = m.Izinler, Bitis = m.Bitis,
            TekKullanim = m.TekKullanim, Iptal = m.Iptal, KullanimSayisi = m.KullanimSayisi, Kapanma = m.Kapanma,
            Harcanmis = harcanmis,
            Aktif = !m.Iptal && !harcanmis && m.Bitis > Saat.Simdi,
        };
    }
}
