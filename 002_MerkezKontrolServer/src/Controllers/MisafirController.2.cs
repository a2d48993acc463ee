using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Server.Services;
using MerkezKontrol.Shared;
using Microsoft.AspNetCore.Mvc;

namespace MerkezKontrol.Server.Controllers;

public sealed partial class MisafirController : ControllerBase
{
    /// <summary>Misafir bağlantısının panele dönen görünümü.</summary>
    private static object Cevir(MisafirBaglantiEntity m)
    {
        var harcanmis = MisafirServisi.HarcanmisMi(m);
        return new
        {
            m.Id, m.Token, m.AgentId, m.MakineAdi, m.MisafirAdi, m.Izinler, m.Olusturma, m.Olusturan, m.Bitis,
            m.Iptal, m.TekKullanim, m.KullanimSayisi, m.IlkKullanim, m.SonKullanim, m.Kapanma, m.KapanmaSebebi,
            Harcanmis = harcanmis,
            Aktif = !m.Iptal && !harcanmis && m.Bitis > Saat.Simdi,
        };
    }
}
