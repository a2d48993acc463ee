/*
 * Declares an internal sealed holder with a single settable InstalledSoftwareInfo list and no
 * behaviour of its own.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Hubs;
using MerkezKontrol.Shared.Models;
using Microsoft.EntityFrameworkCore;

namespace MerkezKontrol.Server.Controllers
{
    // Yazılım Envanteri - Gelen yazılım envanter verisini taşır
    internal sealed class YazilimEnvanteri
    {
        /// <summary>
        /// No initializer sets this, so it stays null until assigned; check for null before
        /// enumerating.
        /// </summary>
        public List<InstalledSoftwareInfo> InstalledSoftware { get; set; }
    }
}
