/*
 * Persisted application state: managed accounts and shares, UI settings and a pending
 * exit-recovery task, all mapped with data contracts. After loading, Normalize must be called
 * because DataContractSerializer does not run constructors, so lists and nested objects missing
 * from stored data arrive as null. Normalize also migrates old schemas and resets settings to the
 * values the code accepts, then stamps the current schema version.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace LanShareAssistant.Domain
{
    [DataContractAttribute]
    public sealed class AppState
    {
        /// <summary>
        /// New state starts at schema 3 with empty lists, so Normalize leaves it unchanged.
        /// </summary>
        public AppState()
        {
            SchemaVersion = 3;
            Accounts = new List<ManagedAccount>();
            Shares = new List<ManagedShare>();
            Settings = new AppSettings();
            ExitRecovery = new ExitRecoveryState();
        }
        [DataMemberAttribute(Order = 1)] public int SchemaVersion { get; set; }
        [DataMemberAttribute(Order = 2)] public List<ManagedAccount> Accounts { get; set; }
        [DataMemberAttribute(Order = 3)] public List<ManagedShare> Shares { get; set; }
        [DataMemberAttribute(Order = 4)] public AppSettings Settings { get; set; }
        [DataMemberAttribute(Order = 5)] public ExitRecoveryState ExitRecovery { get; set; }
        public void Normalize()
        {
            if (Accounts == null) Accounts = new List<ManagedAccount>();
            if (Shares == null) Shares = new List<ManagedShare>();
            if (Settings == null) Settings = new AppSettings();
            if (ExitRecovery == null) ExitRecovery = new ExitRecoveryState();
            // Stores from before schema 2 get their settings replaced with the defaults, whatever
            // they held.
            if (SchemaVersion < 2)
            {
                Settings.RefreshIntervalSeconds = 2;
                Settings.DashboardMode = "Operations";
                Settings.CloseToTray = true;
            }
            // Only 2, 5 and 10 seconds are accepted; a stored 3 becomes 2.
            if (Settings.RefreshIntervalSeconds != 2 && Settings.RefreshIntervalSeconds != 5 && Settings.RefreshIntervalSeconds != 10)
                Settings.RefreshIntervalSeconds = 2;
            // The match is case-sensitive, so "cards" or a null mode falls back to Operations.
            if (!string.Equals(Settings.DashboardMode, "Operations", StringComparison.Ordinal) &&
                !string.Equals(Settings.DashboardMode, "Cards", StringComparison.Ordinal))
                Settings.DashboardMode = "Operations";
            ExitRecovery.Normalize();
            SchemaVersion = 3;
        }
    }

    [DataContractAttribute]
    public sealed class ExitRecoveryState
    {
        public ExitRecoveryState()
        {
            ShareIds = new List<Guid>();
            AccountSids = new List<string>();
        }
        // Deliberately nullable and emitted only for real tasks.
        [DataMemberAttribute(Order = 1, EmitDefaultValue = false)] public DateTime? CreatedAtUtc { get; set; }
        [DataMemberAttribute(Order = 2)] public List<Guid> ShareIds { get; set; }
        [DataMemberAttribute(Order = 3)] public List<string> AccountSids { get; set; }
        /// <summary>
        /// True when any share or account is listed; CreatedAtUtc plays no part.
        /// </summary>
        public bool Pending { get { return ShareIds.Count != 0 || AccountSids.Count != 0; } }
        public void Normalize()
        {
            if (ShareIds == null) ShareIds = new List<Guid>();
            if (AccountSids == null) AccountSids = new List<string>();
        }
    }

    [DataContractAttribute]
    public sealed class AppSettings
    {
        /// <summary>
        /// Same defaults that Normalize restores for out-of-range values.
        /// </summary>
        public AppSettings() { RefreshIntervalSeconds = 2; DashboardMode = "Operations"; CloseToTray = true; }
        [DataMemberAttribute(Order = 1)] public int RefreshIntervalSeconds { get; set; }
        [DataMemberAttribute(Order = 2)] public string DashboardMode { get; set; }
        [DataMemberAttribute(Order = 3)] public bool CloseToTray { get; set; }
    }
}
