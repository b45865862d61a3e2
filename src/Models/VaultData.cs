/*
 * Root object saved for a vault: settings plus group, one-time-password and password lists,
 * defaulting to empty for a new vault.
 */
using System.Collections.Generic;

namespace AuthCodeDesk.Models;

public sealed class VaultData
{
    public int Version { get; set; } = 4;
    public string LastArea { get; set; } = "Authcodes";
    public bool MinimizeToTray { get; set; }
    public List<CustomerGroup> Groups { get; set; } = [];
    public List<OtpEntry> Entries { get; set; } = [];
    public List<PasswordEntry> Passwords { get; set; } = [];
}
