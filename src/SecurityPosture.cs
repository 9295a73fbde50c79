/*
 * Top-level security posture snapshot: RDP state, patches, antivirus, administrators, backups,
 * services, scheduled tasks, PowerShell logging, USB devices and network adapters. It also holds a
 * nested Essential Eight group of macro, MFA and hardening results.
 */
using System.Collections.Generic;

public class SecurityPosture
{
    public bool rdp_enabled { get; set; }
    /// <summary>
    /// Every list and nested record in this class is created at construction, so a fresh instance
    /// has empty lists and default records rather than nulls.
    /// </summary>
    public List<PatchInfo> os_patches { get; set; } = new List<PatchInfo>();
    public AVInfo av_status { get; set; } = new AVInfo();
    public List<AdminAccountInfo> local_admins { get; set; } = new List<AdminAccountInfo>();
    public List<BackupInfo> backups { get; set; } = new List<BackupInfo>();
    public List<ServiceInfo> services { get; set; } = new List<ServiceInfo>();
    public List<ScheduledTaskInfo> scheduled_tasks { get; set; } = new List<ScheduledTaskInfo>();
    public PowerShellLoggingInfo powershell_logging { get; set; } = new PowerShellLoggingInfo();
    public List<USBDeviceInfo> usb_devices { get; set; } = new List<USBDeviceInfo>();
    public List<NetworkAdapterInfo> network_adapters { get; set; } = new List<NetworkAdapterInfo>();
    public EssentialEightSecurityPosture essential_eight { get; set; } = new EssentialEightSecurityPosture();
}

/// <summary>
/// Groups the three Essential Eight results so each one can be sent separately or as part of the
/// full posture.
/// </summary>
public class EssentialEightSecurityPosture
{
    public OfficeMacroMaturity office_macros { get; set; } = new OfficeMacroMaturity();
    public MFAPosture mfa { get; set; } = new MFAPosture();
    public ApplicationHardeningPosture hardening { get; set; } = new ApplicationHardeningPosture();
}
