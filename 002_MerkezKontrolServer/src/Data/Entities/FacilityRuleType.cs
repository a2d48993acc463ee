/*
 * Four facility rule kinds, each pinned to an explicit numeric value.
 */
namespace MerkezKontrol.Server.Data.Entities;

public enum FacilityRuleType { IpRange = 0, MachineName = 1, AdPath = 2, Domain = 3 }
