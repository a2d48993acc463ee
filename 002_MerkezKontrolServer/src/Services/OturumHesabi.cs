/*
 * Splits a session account of the form DOMAIN\name and builds a lowercase identity from it,
 * treating a missing domain or the machine name as local.
 */
using System;
using System.Linq;

namespace MerkezKontrol.Server.Services;

/// <summary>
/// Oturum hesabini (ALAN\ad bicimi) cozer; yerel hesapta alan makine adidir.
/// </summary>
public static class OturumHesabi
{
    public static string Ad(string kullanici)
    {
        // kullanici must not be null, because Contains would throw.
        if (!kullanici.Contains('\\')) return kullanici.Trim();
        // With several backslashes only the last segment is taken: "A\B\c" gives "c", while Alan
        // gives "A".
        return kullanici.Split('\\').Last().Trim();
    }

    public static string Alan(string kullanici)
    {
        if (!kullanici.Contains('\\')) return "";
        return kullanici.Split('\\').First().Trim();
    }

    public static bool YerelMi(string kullanici, string makineAdi)
    {
        var alan = Alan(kullanici);
        return alan.Length == 0 || alan.Equals(makineAdi, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// On machine "pc1", both "PC1\Ali" and "Ali" give "pc1\ali", and "CORP\Ali" gives "corp\ali".
    /// </summary>
    public static string Kimlik(string kullanici, string makineAdi) =>
        YerelMi(kullanici, makineAdi)
            ? $"{makineAdi}\\{Ad(kullanici)}".ToLowerInvariant()
            : $"{Alan(kullanici)}\\{Ad(kullanici)}".ToLowerInvariant();
}
