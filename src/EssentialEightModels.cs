/*
 * Result records for two Essential Eight checks, MFA and Office macro settings. Each record starts
 * with its control identifier and with a level-zero label, evidence and recommendation, and these
 * defaults remain until a collector overwrites them. The macro record also carries a list of
 * per-application policy entries.
 */
using System.Collections.Generic;

public class MFAPosture
{
    public string control_id { get; set; } = "E8-MFA-01";
    public string control_name { get; set; } = "Use multi-factor authentication";

    public bool mfa_enforced { get; set; }
    public bool windows_hello_enabled { get; set; }
    public bool smartcard_required { get; set; }
    public string method { get; set; } = "Unknown";

    /// <summary>
    /// Defaults to 0, which matches the default label "Maturity Level Zero", so set both together
    /// to keep them consistent.
    /// </summary>
    public int maturity_level { get; set; }
    public string maturity_label { get; set; } = "Maturity Level Zero";
    public string evidence { get; set; } = "No MFA-related policy detected.";
    public string recommendation { get; set; } = "Enable MFA for privileged and remote access accounts.";
}

public class OfficeMacroMaturity
{
    public string control_id { get; set; } = "E8-AM-01";
    public string control_name { get; set; } = "Configure Microsoft Office macro settings";

    public int maturity_level { get; set; }
    public string maturity_label { get; set; } = "Maturity Level Zero";
    public string office_version { get; set; } = "Unknown";

    public bool policy_configured { get; set; }
    public bool internet_macros_blocked { get; set; }
    public bool all_apps_covered { get; set; }

    public string evidence { get; set; } = "No Office macro policy was discovered.";
    public string recommendation { get; set; } = "Configure and enforce Office macro policies via Group Policy.";

    /// <summary>
    /// Starts as an empty list, so a record with no per-application entries still has a non-null
    /// list.
    /// </summary>
    public List<OfficeMacroPolicyPerApp> app_policies { get; set; } = new List<OfficeMacroPolicyPerApp>();
}

public class OfficeMacroPolicyPerApp
{
    public string app { get; set; } = "";
    /// <summary>
    /// Nullable, so an unset value can be told apart from an explicit 0, and likewise for the
    /// nullable flag below.
    /// </summary>
    public int? vba_warnings { get; set; }
    public bool? block_content_execution_from_internet { get; set; }
    public string source_hive { get; set; } = "";
}
