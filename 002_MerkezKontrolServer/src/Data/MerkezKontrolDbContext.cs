/*
 * Defines the Entity Framework Core model for the server: one set per stored entity type, plus the
 * column, index, key and table settings applied when the model is built. A shared value converter
 * passes selected credential and secret columns through SecretProtector.Current, so entities hold
 * readable values in memory while the database gets whatever Protect returns. The converter checks
 * SecretProtector.Current each time a value is written or read, not once at model build. If
 * Current is null at that moment, values go through unchanged in both directions. The remaining
 * configuration adds lookup indexes, unique constraints that reject duplicate rows on SaveChanges,
 * explicit table names for the user and role tables, and the foreign keys between users, roles,
 * permissions, groups and credentials.
 */
using Microsoft.EntityFrameworkCore;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Server.Services;

namespace MerkezKontrol.Server.Data;

/// <summary>
/// Sealed context with no state of its own: every table is reached through the sets below, and all
/// mapping rules come from OnModelCreating.
/// </summary>
public sealed class MerkezKontrolDbContext : DbContext
{
    /// <summary>
    /// Takes its provider, connection and other settings entirely from the injected options and
    /// forwards them to the base class unchanged.
    /// </summary>
    public MerkezKontrolDbContext(DbContextOptions<MerkezKontrolDbContext> options)
        : base(options) { }

    /// <summary>
    /// Each set is an expression-bodied property over Set&lt;T&gt;(), so every access returns the
    /// context's own tracked set rather than a stored field. Listing a type here adds it to the
    /// model. Unless ToTable overrides it, as for the app user and role tables, the relational
    /// table name comes from the property name.
    /// </summary>
    public DbSet<AgentEntity> Agents => Set<AgentEntity>();
    public DbSet<DeploymentLogEntity> DeploymentLogs => Set<DeploymentLogEntity>();
    public DbSet<RemoteSessionEntity> RemoteSessions => Set<RemoteSessionEntity>();
    public DbSet<FileTransferLogEntity> FileTransferLogs => Set<FileTransferLogEntity>();
    public DbSet<AppSettingEntity> AppSettings => Set<AppSettingEntity>();
    public DbSet<DiscoveredComputerEntity> DiscoveredComputers => Set<DiscoveredComputerEntity>();
    public DbSet<HardwareInventoryEntity> HardwareInventories => Set<HardwareInventoryEntity>();
    public DbSet<NetworkDeviceEntity> NetworkDevices => Set<NetworkDeviceEntity>();
    public DbSet<SwitchPortMappingEntity> SwitchPortMappings => Set<SwitchPortMappingEntity>();
    public DbSet<PrinterEntity> Printers => Set<PrinterEntity>();
    public DbSet<DeviceGroupEntity> DeviceGroups => Set<DeviceGroupEntity>();
    public DbSet<DeviceGroupMemberEntity> DeviceGroupMembers => Set<DeviceGroupMemberEntity>();
    public DbSet<UserDeviceGroupEntity> UserDeviceGroups => Set<UserDeviceGroupEntity>();
    public DbSet<SoftwarePackageEntity> SoftwarePackages => Set<SoftwarePackageEntity>();
    public DbSet<SoftwarePackageFileEntity> SoftwarePackageFiles => Set<SoftwarePackageFileEntity>();
    public DbSet<SoftwareDeploymentEntity> SoftwareDeployments => Set<SoftwareDeploymentEntity>();
    public DbSet<PendingAgentUpdateEntity> PendingAgentUpdates => Set<PendingAgentUpdateEntity>();
    public DbSet<DeploymentTaskEntity> DeploymentTasks => Set<DeploymentTaskEntity>();
    public DbSet<IpGroupEntity> IpGroups => Set<IpGroupEntity>();
    public DbSet<ScanCredentialEntity> ScanCredentials => Set<ScanCredentialEntity>();
    public DbSet<GroupCredentialEntity> GroupCredentials => Set<GroupCredentialEntity>();
    public DbSet<ScanLogEntity> ScanLogs => Set<ScanLogEntity>();
    public DbSet<AdminMessageEntity> AdminMessages => Set<AdminMessageEntity>();
    public DbSet<AdminMessageRecipientEntity> AdminMessageRecipients => Set<AdminMessageRecipientEntity>();
    public DbSet<AdminMessageScheduleEntity> AdminMessageSchedules => Set<AdminMessageScheduleEntity>();
    public DbSet<WebFilterRuleEntity> WebFilterRules => Set<WebFilterRuleEntity>();
    public DbSet<WebFilterGroupEntity> WebFilterGroups => Set<WebFilterGroupEntity>();
    public DbSet<WebFilterGroupMemberEntity> WebFilterGroupMembers => Set<WebFilterGroupMemberEntity>();
    public DbSet<ComponentKunyeEntity> ComponentKunyes => Set<ComponentKunyeEntity>();
    public DbSet<AgentStatusLogEntity> AgentStatusLogs => Set<AgentStatusLogEntity>();
    public DbSet<AgentUpdateLogEntity> AgentUpdateLogs => Set<AgentUpdateLogEntity>();
    public DbSet<AppUserEntity> AppUsers => Set<AppUserEntity>();
    public DbSet<AppRoleEntity> AppRoles => Set<AppRoleEntity>();
    public DbSet<AppUserRoleEntity> AppUserRoles => Set<AppUserRoleEntity>();
    public DbSet<AppRolePermissionEntity> AppRolePermissions => Set<AppRolePermissionEntity>();
    public DbSet<AdUserCacheEntity> AdUserCache => Set<AdUserCacheEntity>();
    public DbSet<MakineNotuEntity> MakineNotlari => Set<MakineNotuEntity>();
    public DbSet<EmailLogEntity> EmailLogs => Set<EmailLogEntity>();
    public DbSet<AgentTagEntity> AgentTags => Set<AgentTagEntity>();
    public DbSet<AgentTagAssignmentEntity> AgentTagAssignments => Set<AgentTagAssignmentEntity>();
    public DbSet<AlertRuleEntity> AlertRules => Set<AlertRuleEntity>();
    public DbSet<AlertLogEntity> AlertLogs => Set<AlertLogEntity>();
    public DbSet<UsbDeviceLogEntity> UsbDeviceLogs => Set<UsbDeviceLogEntity>();
    public DbSet<UsbPolitikaEntity> UsbPolitikalari => Set<UsbPolitikaEntity>();
    public DbSet<MasaustuSablonEntity> MasaustuSablonlari => Set<MasaustuSablonEntity>();
    public DbSet<MasaustuDurumEntity> MasaustuDurumlari => Set<MasaustuDurumEntity>();
    public DbSet<YaziciProfilEntity> YaziciProfilleri => Set<YaziciProfilEntity>();
    public DbSet<YaziciSayacEntity> YaziciSayaclari => Set<YaziciSayacEntity>();
    public DbSet<YazilimDegisiklikEntity> YazilimDegisiklikleri => Set<YazilimDegisiklikEntity>();
    public DbSet<MailKuyrukEntity> MailKuyrugu => Set<MailKuyrukEntity>();
    public DbSet<YazilimKaldirmaGoreviEntity> YazilimKaldirmaGorevleri => Set<YazilimKaldirmaGoreviEntity>();
    public DbSet<YazilimKaldirmaHedefiEntity> YazilimKaldirmaHedefleri => Set<YazilimKaldirmaHedefiEntity>();
    public DbSet<UsbGeciciIzinEntity> UsbGeciciIzinler => Set<UsbGeciciIzinEntity>();
    public DbSet<UygulamaEngelKuralEntity> UygulamaEngelKurallari => Set<UygulamaEngelKuralEntity>();
    public DbSet<UygulamaEngelOlayEntity> UygulamaEngelOlaylari => Set<UygulamaEngelOlayEntity>();
    public DbSet<UygulamaEngelGrupEntity> UygulamaEngelGruplari => Set<UygulamaEngelGrupEntity>();
    public DbSet<UygulamaEngelGrupUyeEntity> UygulamaEngelGrupUyeleri => Set<UygulamaEngelGrupUyeEntity>();
    public DbSet<YamaKatalogEntity> YamaKatalogu => Set<YamaKatalogEntity>();
    public DbSet<AgBaglantisiEntity> AgBaglantilari => Set<AgBaglantisiEntity>();
    public DbSet<BetikEntity> Betikler => Set<BetikEntity>();
    public DbSet<ZimmetEntity> Zimmetler => Set<ZimmetEntity>();
    public DbSet<IzlemeKuraliEntity> IzlemeKurallari => Set<IzlemeKuraliEntity>();
    public DbSet<IzlemeOlayiEntity> IzlemeOlaylari => Set<IzlemeOlayiEntity>();
    public DbSet<AgYedekAyariEntity> AgYedekAyarlari => Set<AgYedekAyariEntity>();
    public DbSet<AgYapilandirmaYedegiEntity> AgYapilandirmaYedekleri => Set<AgYapilandirmaYedegiEntity>();
    public DbSet<AgSwitchKimligiEntity> AgSwitchKimlikleri => Set<AgSwitchKimligiEntity>();
    public DbSet<AgElleBaglantiEntity> AgElleBaglantilari => Set<AgElleBaglantiEntity>();
    public DbSet<AgHaritaKonumuEntity> AgHaritaKonumlari => Set<AgHaritaKonumuEntity>();
    public DbSet<SessionLogEntity> SessionLogs => Set<SessionLogEntity>();
    public DbSet<ScheduledTaskEntity> ScheduledTasks => Set<ScheduledTaskEntity>();
    public DbSet<ScheduledTaskLogEntity> ScheduledTaskLogs => Set<ScheduledTaskLogEntity>();
    public DbSet<DhcpAlertEntity> DhcpAlerts => Set<DhcpAlertEntity>();
    public DbSet<SessionRuleEntity> SessionRules => Set<SessionRuleEntity>();
    public DbSet<AutoShutdownLogEntity> AutoShutdownLogs => Set<AutoShutdownLogEntity>();
    public DbSet<AutoShutdownExclusionEntity> AutoShutdownExclusions => Set<AutoShutdownExclusionEntity>();
    public DbSet<VmwareVmEntity> VmwareVms => Set<VmwareVmEntity>();
    public DbSet<VmwareHostEntity> VmwareHosts => Set<VmwareHostEntity>();
    public DbSet<VmwareTargetEntity> VmwareTargets => Set<VmwareTargetEntity>();
    public DbSet<FacilityEntity> Facilities => Set<FacilityEntity>();
    public DbSet<FacilityRuleEntity> FacilityRules => Set<FacilityRuleEntity>();
    public DbSet<UserFacilityEntity> UserFacilities => Set<UserFacilityEntity>();
    public DbSet<IslemLogEntity> IslemLoglari => Set<IslemLogEntity>();
    public DbSet<TalepEntity> Talepler => Set<TalepEntity>();
    public DbSet<TalepNotEntity> TalepNotlari => Set<TalepNotEntity>();
    public DbSet<YazilimLisansEntity> YazilimLisanslari => Set<YazilimLisansEntity>();
    public DbSet<DosyaDagitimEntity> DosyaDagitimlari => Set<DosyaDagitimEntity>();
    public DbSet<DosyaDagitimHedefEntity> DosyaDagitimHedefleri => Set<DosyaDagitimHedefEntity>();
    public DbSet<GuncellemeDurumEntity> GuncellemeDurumlari => Set<GuncellemeDurumEntity>();
    public DbSet<BitLockerAnahtarEntity> BitLockerAnahtarlari => Set<BitLockerAnahtarEntity>();
    public DbSet<NobetEntity> NobetKayitlari => Set<NobetEntity>();
    public DbSet<AdGrupRolEntity> AdGrupRolleri => Set<AdGrupRolEntity>();
    public DbSet<OturumKaydiEntity> OturumKayitlari => Set<OturumKaydiEntity>();
    public DbSet<GarantiKaydiEntity> GarantiKayitlari => Set<GarantiKaydiEntity>();
    public DbSet<MisafirBaglantiEntity> MisafirBaglantilari => Set<MisafirBaglantiEntity>();

    /// <summary>
    /// EF Core runs this while building the model, which it normally caches per context type, so
    /// the converters and indexes below are fixed for the life of the process. Each entity type can
    /// be configured in more than one Entity&lt;T&gt; block, and EF merges them.
    /// ScanCredentialEntity, IpGroupEntity and AppUserEntity each appear twice.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Hassas alanları at-rest şifrele (EF value converter)
        var sirDonusturucu = new Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<string, string>(
            deger => SecretProtector.Current == null ? deger : SecretProtector.Current!.Protect(deger),
            deger => SecretProtector.Current == null ? deger : SecretProtector.Current!.Unprotect(deger));

        // Both credential columns are stored through the shared converter. With a protector
        // present, saving a community string of "public" writes Protect("public") to the column,
        // and loading calls Unprotect to return "public" to the entity. With no protector,
        // "public" is stored and read back as is.
        modelBuilder.Entity<ScanCredentialEntity>(e =>
        {
            e.Property(x => x.PasswordEncrypted).HasConversion(sirDonusturucu);
            e.Property(x => x.SnmpCommunity).HasConversion(sirDonusturucu);
        });
        // SNMP community strings for IP groups use the same protection as the scan credentials;
        // this type's indexes are configured in a separate block further down.
        modelBuilder.Entity<IpGroupEntity>(e =>
        {
            e.Property(x => x.SnmpCommunity).HasConversion(sirDonusturucu);
        });
        // The key column is converted the same way. The unique index allows only one stored row
        // per agent, drive and key identifier, so saving a second identical combination fails at
        // SaveChanges instead of adding a duplicate.
        modelBuilder.Entity<BitLockerAnahtarEntity>(e =>
        {
            e.Property(x => x.AnahtarSifreli).HasConversion(sirDonusturucu);
            e.HasIndex(x => new { x.AgentId, x.Surucu, x.AnahtarId }).IsUnique();
        });
        modelBuilder.Entity<AppUserEntity>(e =>
        {
            // The TOTP secret gets its own converter with an explicit null check, so a user
            // without a secret keeps a null column. Any non-null value follows the same
            // protect-on-write and unprotect-on-read rule as the shared converter.
            e.Property(x => x.TotpSecret).HasConversion(
                deger => deger == null || SecretProtector.Current == null ? deger : SecretProtector.Current!.Protect(deger),
                deger => deger == null || SecretProtector.Current == null ? deger : SecretProtector.Current!.Unprotect(deger));
        });
        // VMware target passwords and SNMP communities are protected at the database boundary like
        // the other credentials.
        modelBuilder.Entity<VmwareTargetEntity>(e =>
        {
            e.Property(x => x.Password).HasConversion(sirDonusturucu);
            e.Property(x => x.SnmpCommunity).HasConversion(sirDonusturucu);
        });

        // Non-unique indexes serve lookups and filters by machine name, address, last-seen time
        // and active flag; they do not restrict duplicates.
        modelBuilder.Entity<AgentEntity>(entity =>
        {
            entity.HasIndex(e => e.MachineName);
            entity.HasIndex(e => e.IpAddress);
            entity.HasIndex(e => e.LastSeen);
            entity.HasIndex(e => e.IsActive);
        });

        modelBuilder.Entity<DeploymentLogEntity>(entity =>
        {
            entity.HasIndex(e => e.TargetHost);
            entity.HasIndex(e => e.DeployedAt);
        });

        modelBuilder.Entity<RemoteSessionEntity>(entity =>
        {
            entity.HasIndex(e => e.AgentId);
            entity.HasIndex(e => e.StartedAt);
        });

        modelBuilder.Entity<FileTransferLogEntity>(entity =>
        {
            entity.HasIndex(e => e.AgentId);
            entity.HasIndex(e => e.TransferredAt);
        });

        // Only the combination of name and domain is unique, so the same computer name may appear
        // once in each domain. The single-column indexes serve searches by each field alone.
        modelBuilder.Entity<DiscoveredComputerEntity>(entity =>
        {
            entity.HasIndex(e => e.Name);
            entity.HasIndex(e => e.Domain);
            entity.HasIndex(e => e.IpAddress);
            entity.HasIndex(e => new { e.Name, e.Domain }).IsUnique();
        });

        modelBuilder.Entity<HardwareInventoryEntity>(entity =>
        {
            // Unique agent id means an agent has at most one hardware inventory row, so refreshing
            // inventory has to update that row rather than insert another.
            entity.HasIndex(e => e.AgentId).IsUnique();
        });

        // An IP address can belong to only one network device row. The device type index serves
        // filtering by type.
        modelBuilder.Entity<NetworkDeviceEntity>(entity =>
        {
            entity.HasIndex(e => e.IpAddress).IsUnique();
            entity.HasIndex(e => e.DeviceType);
        });

        // One mapping row per switch, port and MAC triple, so the same MAC can be recorded on
        // several ports or switches but not twice on one port.
        modelBuilder.Entity<SwitchPortMappingEntity>(entity =>
        {
            entity.HasIndex(e => e.SwitchIp);
            entity.HasIndex(e => e.MacAddress);
            entity.HasIndex(e => new { e.SwitchIp, e.PortIndex, e.MacAddress }).IsUnique();
        });

        // Printers are kept unique by IP address, so a second printer row with an already stored
        // address is rejected.
        modelBuilder.Entity<PrinterEntity>(entity =>
        {
            entity.HasIndex(e => e.IpAddress).IsUnique();
        });

        modelBuilder.Entity<SoftwarePackageEntity>(entity =>
        {
            entity.HasIndex(e => e.Category);
            entity.HasIndex(e => e.IsActive);
            entity.HasIndex(e => e.IsSelfService);
        });

        modelBuilder.Entity<SoftwareDeploymentEntity>(entity =>
        {
            entity.HasIndex(e => e.PackageId);
            entity.HasIndex(e => e.AgentId);
            entity.HasIndex(e => e.Status);
        });

        // Composite index led by agent id, which suits fetching an agent's updates filtered by
        // delivery state and also queries on agent id alone.
        modelBuilder.Entity<PendingAgentUpdateEntity>(entity =>
        {
            entity.HasIndex(e => new { e.AgentId, e.IsDelivered });
        });

        modelBuilder.Entity<DeploymentTaskEntity>(entity =>
        {
            entity.HasIndex(e => e.PackageId);
            entity.HasIndex(e => e.Status);
        });

        modelBuilder.Entity<IpGroupEntity>(entity =>
        {
            entity.HasIndex(e => e.Name).IsUnique();
            entity.HasIndex(e => e.IsActive);
        });

        modelBuilder.Entity<ScanCredentialEntity>(entity =>
        {
            entity.HasIndex(e => e.IsActive);
        });

        // Join between IP groups and scan credentials. The unique pair prevents linking the same
        // credential to a group twice. Both relationships use WithMany() with no collection on the
        // other side, so they are reachable only from this entity.
        modelBuilder.Entity<GroupCredentialEntity>(entity =>
        {
            entity.HasIndex(e => new { e.GroupId, e.CredentialId }).IsUnique();
            entity.HasOne(e => e.Group)
                .WithMany()
                .HasForeignKey(e => e.GroupId);
            entity.HasOne(e => e.Credential)
                .WithMany()
                .HasForeignKey(e => e.CredentialId);
        });

        modelBuilder.Entity<ScanLogEntity>(entity =>
        {
            entity.HasIndex(e => e.StartedAt);
            entity.HasIndex(e => e.ScanType);
        });

        modelBuilder.Entity<AdminMessageEntity>(entity =>
        {
            entity.HasIndex(e => e.SentAt);
            entity.HasIndex(e => e.ScheduleId);
        });

        // Enabled flag first, then next run time, matching a search for enabled schedules whose
        // next run has arrived.
        modelBuilder.Entity<AdminMessageScheduleEntity>(entity =>
        {
            entity.HasIndex(e => new { e.IsEnabled, e.NextRunAt });
        });

        // A given agent can join a given filter group only once. The separate agent id index
        // exists because the composite index leads with the group id and cannot serve lookups by
        // agent alone.
        modelBuilder.Entity<WebFilterGroupMemberEntity>(entity =>
        {
            entity.HasIndex(e => new { e.GroupId, e.AgentId }).IsUnique();
            entity.HasIndex(e => e.AgentId);
        });

        modelBuilder.Entity<AdminMessageRecipientEntity>(entity =>
        {
            entity.HasIndex(e => e.MessageId);
            entity.HasIndex(e => e.AgentId);
            entity.HasIndex(e => e.ReadAt);
        });

        // Agent id followed by timestamp serves one agent's status history in time order or within
        // a time range.
        modelBuilder.Entity<AgentStatusLogEntity>(entity =>
        {
            entity.HasIndex(e => new { e.AgentId, e.Timestamp });
        });

        modelBuilder.Entity<AgentUpdateLogEntity>(entity =>
        {
            entity.HasIndex(e => e.AgentId);
            entity.HasIndex(e => e.CreatedAt);
            entity.HasIndex(e => e.Status);
        });

        modelBuilder.Entity<EmailLogEntity>(entity =>
        {
            entity.HasIndex(e => e.SentAt);
            entity.HasIndex(e => e.Recipient);
            entity.HasIndex(e => e.MailType);
            entity.HasIndex(e => e.IsSuccess);
        });

        // The user, role, user-role and role-permission types map to fixed table names instead of
        // names taken from their set properties. Usernames must be unique.
        modelBuilder.Entity<AppUserEntity>(entity =>
        {
            entity.ToTable("app_users");
            entity.HasIndex(e => e.Username).IsUnique();
            entity.HasIndex(e => e.IsActive);
        });

        // Role names are unique, so creating a role under an existing name fails on save.
        modelBuilder.Entity<AppRoleEntity>(entity =>
        {
            entity.ToTable("app_roles");
            entity.HasIndex(e => e.Name).IsUnique();
        });

        // Many-to-many join between users and roles, with navigation collections on both ends. The
        // unique pair stops the same role being assigned to one user twice.
        modelBuilder.Entity<AppUserRoleEntity>(entity =>
        {
            entity.ToTable("app_user_roles");
            entity.HasIndex(e => new { e.UserId, e.RoleId }).IsUnique();
            entity.HasOne(e => e.User).WithMany(u => u.UserRoles).HasForeignKey(e => e.UserId);
            entity.HasOne(e => e.Role).WithMany(r => r.UserRoles).HasForeignKey(e => e.RoleId);
        });

        // Each permission appears at most once per role, and the role's RolePermissions collection
        // is populated through RoleId.
        modelBuilder.Entity<AppRolePermissionEntity>(entity =>
        {
            entity.ToTable("app_role_permissions");
            entity.HasIndex(e => new { e.RoleId, e.Permission }).IsUnique();
            entity.HasOne(e => e.Role).WithMany(r => r.RolePermissions).HasForeignKey(e => e.RoleId);
        });

        // Status followed by next attempt time, matching a queue scan for messages in a given
        // state that are due for another try.
        modelBuilder.Entity<MailKuyrukEntity>(entity =>
        {
            entity.HasIndex(e => new { e.Durum, e.SonrakiDeneme });
        });

        modelBuilder.Entity<YazilimDegisiklikEntity>(entity =>
        {
            entity.HasIndex(e => e.CreatedAt);
            entity.HasIndex(e => e.AgentId);
        });

        // Only one counter row is allowed per printer and Gun value. The separate Gun index serves
        // queries across all printers for the same Gun.
        modelBuilder.Entity<YaziciSayacEntity>(entity =>
        {
            entity.HasIndex(e => new { e.PrinterId, e.Gun }).IsUnique();
            entity.HasIndex(e => e.Gun);
        });

        // A removal task can target a given agent only once, and the Durum index serves filtering
        // targets by state.
        modelBuilder.Entity<YazilimKaldirmaHedefiEntity>(entity =>
        {
            entity.HasIndex(e => new { e.GorevId, e.AgentId }).IsUnique();
            entity.HasIndex(e => e.Durum);
        });

        // Only one USB policy row is allowed per facility and agent pair.
        modelBuilder.Entity<UsbPolitikaEntity>(entity =>
        {
            entity.HasIndex(e => new { e.FacilityId, e.AgentId }).IsUnique();
        });

        // Same pattern as the web filter members: the pair is unique, and an extra agent id index
        // serves lookups by agent alone.
        modelBuilder.Entity<UygulamaEngelGrupUyeEntity>(entity =>
        {
            entity.HasIndex(e => new { e.GrupId, e.AgentId }).IsUnique();
            entity.HasIndex(e => e.AgentId);
        });

        // The catalog holds at most one entry per WingetId.
        modelBuilder.Entity<YamaKatalogEntity>(entity =>
        {
            entity.HasIndex(e => e.WingetId).IsUnique();
        });

        modelBuilder.Entity<AgBaglantisiEntity>(entity =>
        {
            entity.HasIndex(e => e.SwitchIp);
        });

        // Script names must be unique across all rows.
        modelBuilder.Entity<BetikEntity>(entity =>
        {
            entity.HasIndex(e => e.Ad).IsUnique();
        });

        modelBuilder.Entity<IzlemeOlayiEntity>(entity =>
        {
            entity.HasIndex(e => e.Zaman);
            entity.HasIndex(e => e.AgentId);
            entity.HasIndex(e => e.KuralId);
        });

        // The OnayBelirteci index lets a record be found directly by that value. It is not unique,
        // so more than one row may share a value.
        modelBuilder.Entity<ZimmetEntity>(entity =>
        {
            entity.HasIndex(e => e.AgentId);
            entity.HasIndex(e => e.OnayBelirteci);
            entity.HasIndex(e => e.FacilityId);
        });

        // Only one identity row is stored per switch IP.
        modelBuilder.Entity<AgSwitchKimligiEntity>(entity =>
        {
            entity.HasIndex(e => e.SwitchIp).IsUnique();
        });

        modelBuilder.Entity<UygulamaEngelOlayEntity>(entity =>
        {
            entity.HasIndex(e => e.CreatedAt);
            entity.HasIndex(e => e.AgentId);
            entity.HasIndex(e => e.FacilityId);
        });

        // The ExpiresAt index serves finding temporary permissions by expiry time, and the AgentId
        // index serves finding them per agent.
        modelBuilder.Entity<UsbGeciciIzinEntity>(entity =>
        {
            entity.HasIndex(e => e.AgentId);
            entity.HasIndex(e => e.ExpiresAt);
        });

        modelBuilder.Entity<UsbDeviceLogEntity>(entity =>
        {
            entity.HasIndex(e => e.AgentId);
            entity.HasIndex(e => e.CreatedAt);
            entity.HasIndex(e => e.DeviceId);
        });

        modelBuilder.Entity<SessionLogEntity>(entity =>
        {
            entity.HasIndex(e => e.AgentId);
            entity.HasIndex(e => e.CreatedAt);
            entity.HasIndex(e => e.Username);
        });

        modelBuilder.Entity<ScheduledTaskEntity>(entity =>
        {
            entity.HasIndex(e => e.IsEnabled);
            entity.HasIndex(e => e.NextRunAt);
        });

        modelBuilder.Entity<ScheduledTaskLogEntity>(entity =>
        {
            entity.HasIndex(e => e.TaskId);
            entity.HasIndex(e => e.CreatedAt);
        });

        // Only one session rule may exist per rule type and target name. The active flag index
        // serves loading only active rules.
        modelBuilder.Entity<SessionRuleEntity>(entity =>
        {
            entity.HasIndex(e => new { e.RuleType, e.TargetName }).IsUnique();
            entity.HasIndex(e => e.IsActive);
        });
    }
}
