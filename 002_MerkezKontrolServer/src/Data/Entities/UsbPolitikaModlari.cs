/*
 * Defines the three lowercase mode strings stored in UsbPolitikaEntity.Mod, a check that a string
 * is one of them, and a display label for each.
 */
namespace MerkezKontrol.Server.Data.Entities;

/// <summary>
/// USB politika modları.
/// </summary>
public static class UsbPolitikaModlari
{
    public const string Serbest = "serbest";
    public const string SaltOkunur = "saltokunur";
    public const string Engelli = "engelli";

    /// <summary>
    /// The comparison is exact and case-sensitive, so "Engelli" with a capital letter returns
    /// false, and so does null.
    /// </summary>
    public static bool Gecerli(string mod) =>
        mod == Serbest || mod == SaltOkunur || mod == Engelli;

    /// <summary>
    /// Any value other than the two named modes gets the label "Serbest". This includes an invalid
    /// value, a differently cased value and null.
    /// </summary>
    public static string Etiket(string mod) => mod switch
    {
        SaltOkunur => "Salt okunur",
        Engelli => "Engelli",
        _ => "Serbest",
    };
}
