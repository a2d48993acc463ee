/*
 * Request records nested in the controller: an update request made deconstructable into its eleven
 * optional fields, a request carrying one note string, and a request with six required strings
 * plus an optional email.
 */
using Microsoft.AspNetCore.Mvc;

namespace MerkezKontrol.Server.Controllers;

public sealed partial class TalepController : ControllerBase
{
    public partial record GuncelleIstek
    {
        /// <summary>
        /// Callers deconstructing by position depend on this parameter order; since ten outputs are
        /// string?, swapping two compiles silently but mixes fields.
        /// </summary>
        public void Deconstruct(out string? Title, out string? Description, out string? Category,
            out string? Priority, out string? Status, out string? AssignedTo,
            out string? Resolution, out int? FacilityId, out string? Requester,
            out string? RequesterPhone, out string? RequesterEmail)
        {
            // All eleven properties are declared in another part of this partial record.
            Title = this.Title;
            Description = this.Description;
            Category = this.Category;
            Priority = this.Priority;
            Status = this.Status;
            AssignedTo = this.AssignedTo;
            Resolution = this.Resolution;
            FacilityId = this.FacilityId;
            Requester = this.Requester;
            RequesterPhone = this.RequesterPhone;
            RequesterEmail = this.RequesterEmail;
        }
    }

    public record NotIstek(string Note);

    /// <summary>
    /// RequesterEmail defaults to null, so constructor callers may omit it; all other parameters
    /// are required.
    /// </summary>
    public record AjanTalepIstek(
        string AgentId, string Title, string Description, string Category,
        string Requester, string RequesterPhone, string? RequesterEmail = null);
}
