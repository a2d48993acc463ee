using MerkezKontrol.Server.Data.Entities;

namespace MerkezKontrol.Server.Services;

public sealed partial class MisafirServisi
{
    /// <summary>Tek kullanımlık bağlantının oturumu açılıp kapandıysa bağlantı harcanmıştır.</summary>
    public static bool HarcanmisMi(MisafirBaglantiEntity kayit) => kayit.TekKullanim && kayit.Kapanma != null;
}
