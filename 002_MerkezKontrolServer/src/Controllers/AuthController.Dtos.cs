/*
 * Plain mutable data shapes that model binding fills from request bodies or that get serialized
 * into responses; they hold no logic. Strings default to empty and lists to new empty lists, so an
 * omitted field reads as empty rather than null, except for the members declared nullable.
 */
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Server.Services;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Security.Cryptography;
using System.Security.Claims;

namespace MerkezKontrol.Server.Controllers;

public sealed class LoginRequest
{
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public bool BeniHatirla { get; set; } = false;
}

public sealed class LoginResponse
{
    public string Username { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Email { get; set; } = "";
    public List<string> Roles { get; set; } = new();
    public List<string> Permissions { get; set; } = new();
    public bool TwoFactorRequired { get; set; } = false;
    public bool TwoFactorSetupRequired { get; set; } = false;
    /// <summary>
    /// Stays null unless a caller assigns it; it is the only nullable member of the response.
    /// </summary>
    public string? TwoFactorTicket { get; set; } = null;
    public bool ParolaDegistirmeli { get; set; } = false;
}

public sealed class IkiAdimliIstek
{
    public string Ticket { get; set; } = "";
    public string Code { get; set; } = "";
}

public sealed class IkiAdimliKurulumIstek
{
    /// <summary>
    /// Unlike the other request types, Ticket and Password have no default, so either is null when
    /// absent from the body and must be checked before use.
    /// </summary>
    public string? Ticket { get; set; }
    public string? Password { get; set; }
    public string Secret { get; set; } = "";
    public string Code { get; set; } = "";
}

public sealed class ChangePasswordRequest
{
    public string CurrentPassword { get; set; } = "";
    public string NewPassword { get; set; } = "";
}
