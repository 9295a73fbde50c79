/// <summary>
/// Data records for security posture reporting: patches, antivirus state, services, scheduled
/// tasks, PowerShell logging flags, USB devices, network adapters, administrator accounts, backup
/// jobs and an application hardening score. Most fields are plain strings, including dates such as
/// installed_on and last_run, so no date format is enforced here.
/// </summary>
public class PatchInfo
{
    public string kb { get; set; }
    public string installed_on { get; set; }
}

public class AVInfo
{
    public string name { get; set; }
    public bool enabled { get; set; }
}


public class ServiceInfo
{
    public string name { get; set; }
    public string path { get; set; }
    public string startup { get; set; }
    public string status { get; set; }
}

public class ScheduledTaskInfo
{
    public string name { get; set; }
    public string command { get; set; }
    public string run_user { get; set; }
    public string trigger { get; set; }
}

public class PowerShellLoggingInfo
{
    public bool script_block_logging { get; set; }
    public bool module_logging { get; set; }
}

public class USBDeviceInfo
{
    public string name { get; set; }
    public string vendor { get; set; }
    public string device_id { get; set; }
}

public class NetworkAdapterInfo
{
    public string name { get; set; }
    public string ip_address { get; set; }
    public string mac_address { get; set; }
}

public class AdminAccountInfo
{
    public string account_name { get; set; }
    public string account_type { get; set; }
}

public class BackupInfo
{
    public string job { get; set; }
    public string status { get; set; }
    public string last_run { get; set; }
    public string next_run { get; set; }
    public string scope { get; set; }
}

public class ApplicationHardeningPosture
{
    /// <summary>
    /// Fixed default identifier and name, following the same pattern as the other Essential Eight
    /// records.
    /// </summary>
    public string control_id { get; set; } = "E8-AH-01";
    public string control_name { get; set; } = "Harden user applications";

    // booleans for popular exploit-enabling features
    public bool java_blocked { get; set; }
    public bool ads_blocked { get; set; }
    public bool pdf_hardened { get; set; }
    public bool ie11_disabled { get; set; }
    public bool wsh_disabled { get; set; }
    public bool ps_restricted { get; set; }

    /// <summary>
    /// Nothing in this class computes this count from the six boolean flags above; whatever sets
    /// the flags must also set this count.
    /// </summary>
    public int controls_passing { get; set; }
    /// <summary>
    /// Defaults to 6, equal to the number of boolean controls above, so adding or removing a flag
    /// means changing this default too.
    /// </summary>
    public int total_controls { get; set; } = 6;
    public int maturity_level { get; set; }
    public string evidence { get; set; } = "";
}
