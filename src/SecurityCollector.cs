/*
 * Reads the machine's security settings, mostly from HKLM registry values, plus the output of
 * schtasks and net localgroup and the network adapter list, and packs them into one
 * SecurityPosture. It then rates Office macros, MFA and application hardening from policy values.
 * Each rating goes into the posture's essential_eight section as a level from 0 to 3 with a label
 * and evidence text. Registry reads go through ReadValue, Dword and SubKeys, which give null or
 * nothing for a missing key or value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using Microsoft.VisualBasic.FileIO;
using Microsoft.Win32;

/// <summary>
/// Reads the security posture; a missing key or value means not configured.
/// </summary>
public static class SecurityCollector
{
    private const string PowerShell = @"SOFTWARE\Policies\Microsoft\Windows\PowerShell";
    /// <summary>
    /// all_apps_covered compares the number of apps that have a policy with these five names.
    /// </summary>
    private static readonly string[] OfficeApps = { "Word", "Excel", "PowerPoint", "Access", "Visio" };
    /// <summary>
    /// Indexed by a service's registry Start value, so 2 gives "Automatic"; values outside 0 to 4
    /// give null.
    /// </summary>
    private static readonly string[] StartupTypes = { "Boot", "System", "Automatic", "Manual", "Disabled" };
    /// <summary>
    /// Indexed by a maturity level to build labels, so level 2 reads "Maturity Level Two".
    /// </summary>
    private static readonly string[] Levels = { "Zero", "One", "Two", "Three" };

    public static SecurityPosture Collect()
    {
        // One schtasks run feeds both the task list and the backups picked from it. The Defender
        // key is only tested for presence.
        var (tasks, backups) = ReadScheduledTasks(NetworkMonitor.RunProgram("schtasks", "/query /fo CSV /v"));
        using var defender = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows Defender");
        // fDenyTSConnections of 0 means connections are allowed; a missing value gives null, which
        // is not 0, so rdp_enabled is false. Defender counts as enabled when its key exists and
        // DisableRealtimeMonitoring is anything but 1, a missing value included.
        var posture = new SecurityPosture
        {
            rdp_enabled = Dword(@"SYSTEM\CurrentControlSet\Control\Terminal Server", "fDenyTSConnections") == 0,
            os_patches = GetPatches(),
            av_status = new AVInfo { name = "Microsoft Defender Antivirus", enabled = defender != null
                && Dword(@"SOFTWARE\Microsoft\Windows Defender\Real-Time Protection", "DisableRealtimeMonitoring") != 1 },
            local_admins = ReadLocalAdmins(NetworkMonitor.RunProgram("net", "localgroup administrators")),
            backups = backups,
            services = GetServices(),
            scheduled_tasks = tasks,
            powershell_logging = new PowerShellLoggingInfo
            {
                script_block_logging = Dword(PowerShell + @"\ScriptBlockLogging", "EnableScriptBlockLogging") == 1,
                module_logging = Dword(PowerShell + @"\ModuleLogging", "EnableModuleLogging") == 1
            },
            usb_devices = GetUsbDevices(),
            network_adapters = GetNetworkAdapters()
        };
        var controls = posture.essential_eight;
        controls.office_macros = RateOfficeMacros(GetOfficeMacroPolicies());
        controls.office_macros.office_version = ReadValue(@"SOFTWARE\Microsoft\Office\ClickToRun\Configuration",
            "VersionToReport")?.ToString() ?? controls.office_macros.office_version;
        controls.mfa = RateMfa(Dword(@"SOFTWARE\Policies\Microsoft\PassportForWork", "Enabled") == 1,
            Dword(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", "scforceoption") == 1);
        // A missing value makes each control false. The exceptions are ie11_disabled, which holds
        // for any value present, and ps_restricted, which needs exactly the string Restricted or
        // AllSigned.
        controls.hardening = RateHardening(new ApplicationHardeningPosture
        {
            java_blocked = Dword(@"SOFTWARE\Policies\Microsoft\Windows\CurrentVersion\Internet Settings\Zones\3", "1C00") == 0,
            ads_blocked = Dword(@"SOFTWARE\Policies\Microsoft\Edge", "AdsSettingForIntrusiveAdsSites") == 2,
            pdf_hardened = Dword(@"SOFTWARE\Policies\Adobe\Acrobat Reader\DC\FeatureLockDown", "bProtectedMode") == 1,
            ie11_disabled = ReadValue(@"SOFTWARE\Policies\Microsoft\Internet Explorer\Main", "NotifyDisableIEOptions") != null,
            wsh_disabled = Dword(@"SOFTWARE\Microsoft\Windows Script Host\Settings", "Enabled") == 0,
            ps_restricted = ReadValue(PowerShell, "ExecutionPolicy")?.ToString() is "Restricted" or "AllSigned"
        });
        return posture;
    }

    /// <summary>
    /// Reads from HKLM only and gives null when the key or the value is missing.
    /// </summary>
    public static object? ReadValue(string key, string name)
    {
        using var subKey = Registry.LocalMachine.OpenSubKey(key);
        return subKey?.GetValue(name);
    }

    /// <summary>
    /// A REG_DWORD reads back as int; a string or QWORD value is not an int, so it counts as
    /// missing.
    /// </summary>
    private static int? Dword(string key, string name) => ReadValue(key, name) as int?;

    // Each subkey, open while the caller is on it.
    public static IEnumerable<(string name, RegistryKey key)> SubKeys(string path, RegistryKey? hive = null)
    {
        // Being an iterator, it opens nothing until enumeration starts. The parent stays open
        // until enumeration ends or is disposed, and a missing parent yields nothing.
        using var parent = (hive ?? Registry.LocalMachine).OpenSubKey(path);
        foreach (var name in parent?.GetSubKeyNames() ?? new string[0])
        {
            using var key = parent.OpenSubKey(name);
            yield return (name, key);
        }
    }

    /// <summary>
    /// A name such as "Package_for_KB5005565~31bf" gives KB5005565, and a KB spread over several
    /// packages is kept once, from its first package. The (uint) cast keeps a negative low half
    /// from filling the high 32 bits with ones when both halves join into a UTC FILETIME. If either
    /// half is missing, installed_on is null.
    /// </summary>
    private static List<PatchInfo> GetPatches() =>
        SubKeys(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\Packages")
            .Select(sub => (sub.key, match: Regex.Match(sub.name, @"^Package_for_(KB\d+)", RegexOptions.IgnoreCase)))
            .Where(sub => sub.match.Success)
            .Select(sub => new PatchInfo
            {
                kb = sub.match.Groups[1].Value.ToUpperInvariant(),
                installed_on = sub.key.GetValue("InstallTimeHigh") is int high && sub.key.GetValue("InstallTimeLow") is int low
                    ? DateTime.FromFileTimeUtc(((long)high << 32) | (uint)low).ToString("yyyy-MM-dd") : null
            })
            .GroupBy(patch => patch.kb, (kb, patches) => patches.First())
            .ToList();

    /// <summary>
    /// Account names are the lines between the dashed separator and the completion message, with
    /// blanks dropped; a name with a backslash, like DOMAIN\name, is typed Domain. With no dashed
    /// line the list is empty; with no completion line every later line is taken.
    /// </summary>
    private static List<AdminAccountInfo> ReadLocalAdmins(string output) => output.Split('\n')
        .Select(line => line.Trim())
        .SkipWhile(line => !line.StartsWith("---")).Skip(1)
        .TakeWhile(line => !line.StartsWith("The command completed successfully"))
        .Where(line => line != "")
        .Select(line => new AdminAccountInfo { account_name = line, account_type = line.Contains("\\") ? "Domain" : "Local" })
        .ToList();

    /// <summary>
    /// Any row holding a TaskName field becomes the header for the rows after it, so repeated
    /// header rows are skipped and rows before the first header are ignored.
    /// </summary>
    private static (List<ScheduledTaskInfo>, List<BackupInfo>) ReadScheduledTasks(string csv)
    {
        var tasks = new List<ScheduledTaskInfo>();
        var backups = new List<BackupInfo>();
        string[]? header = null;
        using var parser = new TextFieldParser(new StringReader(csv)) { Delimiters = new[] { "," } };
        while (!parser.EndOfData)
        {
            var row = parser.ReadFields();
            if (row.Contains("TaskName"))
                header = row;
            if (header == null || header == row)
                continue;

            // A column missing from the header gives index -1, which ElementAtOrDefault turns into
            // null.
            string Field(string column) => row.ElementAtOrDefault(Array.IndexOf(header, column));
            var task = new ScheduledTaskInfo
            {
                name = Field("TaskName"), command = Field("Task To Run"), run_user = Field("Run As User"), trigger = Field("Schedule Type")
            };
            tasks.Add(task);
            // A task whose name or command contains "backup", in any case, also becomes a backup
            // entry with its command as the scope.
            if ((task.name + task.command).IndexOf("backup", StringComparison.OrdinalIgnoreCase) >= 0)
                backups.Add(new BackupInfo
                {
                    job = task.name, status = Field("Status"), last_run = Field("Last Run Time"), next_run = Field("Next Run Time"), scope = task.command
                });
        }
        return (tasks, backups);
    }

    private static List<ServiceInfo> GetServices()
    {
        // Stays empty when listing services throws NotImplementedException, and then every status
        // is null; otherwise statuses are matched to registry names ignoring case.
        var controllers = new ServiceController[0];
        try
        {
            controllers = ServiceController.GetServices();
        }
        catch (NotImplementedException)
        {
            // Mono has no service manager.
        }
        // Types 0x10 and 0x20 are services; drivers are left out.
        return SubKeys(@"SYSTEM\CurrentControlSet\Services")
            .Where(sub => sub.key.GetValue("Type") is int type && (type & 0x30) != 0)
            .Select(sub => new ServiceInfo
            {
                name = sub.name, path = sub.key.GetValue("ImagePath")?.ToString(),
                startup = StartupTypes.ElementAtOrDefault(sub.key.GetValue("Start") as int? ?? -1),
                status = controllers.FirstOrDefault(c => c.ServiceName.Equals(sub.name, StringComparison.OrdinalIgnoreCase))?.Status.ToString()
            })
            .ToList();
    }

    // DeviceDesc and Mfg hold "@usb.inf,%...%;Name".
    private static List<USBDeviceInfo> GetUsbDevices() => SubKeys(@"SYSTEM\CurrentControlSet\Enum\USB")
        .SelectMany(device => SubKeys(@"SYSTEM\CurrentControlSet\Enum\USB\" + device.name).Select(instance => new USBDeviceInfo
        {
            name = instance.key.GetValue("DeviceDesc")?.ToString().Split(';').Last(), device_id = $@"USB\{device.name}\{instance.name}",
            vendor = instance.key.GetValue("Mfg")?.ToString().Split(';').Last()
        }))
        .ToList();

    /// <summary>
    /// Loopback adapters are skipped. ip_address is the first IPv4 unicast address or an empty
    /// string, which SystemCollector relies on to find a usable adapter.
    /// </summary>
    public static List<NetworkAdapterInfo> GetNetworkAdapters() => NetworkInterface.GetAllNetworkInterfaces()
        .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
        .Select(n => new NetworkAdapterInfo
        {
            name = n.Name, mac_address = n.GetPhysicalAddress().ToString(),
            ip_address = n.GetIPProperties().UnicastAddresses.FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork)?.Address.ToString() ?? ""
        })
        .ToList();

    /// <summary>
    /// For each app the user hive is tried before the machine hive, and only the first key found is
    /// read; an app with neither is left out. block_content_execution_from_internet is null when
    /// unset and true only for 1.
    /// </summary>
    private static List<OfficeMacroPolicyPerApp> GetOfficeMacroPolicies()
    {
        var policies = new List<OfficeMacroPolicyPerApp>();
        foreach (var app in OfficeApps)
        {
            var path = $@"SOFTWARE\Policies\Microsoft\Office\16.0\{app}\Security";
            using var key = Registry.CurrentUser.OpenSubKey(path) ?? Registry.LocalMachine.OpenSubKey(path);
            if (key == null)
                continue;
            var block = key.GetValue("blockcontentexecutionfrominternet") as int?;
            policies.Add(new OfficeMacroPolicyPerApp
            {
                app = app, vba_warnings = key.GetValue("VBAWarnings") as int?, block_content_execution_from_internet = block == null ? null : block == 1,
                source_hive = key.Name.StartsWith("HKEY_CURRENT_USER") ? "HKCU" : "HKLM"
            });
        }
        return policies;
    }

    /// <summary>
    /// With only Word configured and blocking internet macros there is one policy, all blocked, but
    /// not all five covered, so the result is level 1, "Maturity Level One". All five blocked with
    /// every VBAWarnings at 3 or more gives 3, while an unset VBAWarnings compares false and gives
    /// 2. If any configured app does not block internet macros, the level stays as the object
    /// starts.
    /// </summary>
    private static OfficeMacroMaturity RateOfficeMacros(List<OfficeMacroPolicyPerApp> policies)
    {
        var macros = new OfficeMacroMaturity { app_policies = policies, policy_configured = policies.Count > 0 };
        macros.internet_macros_blocked = macros.policy_configured && policies.All(p => p.block_content_execution_from_internet == true);
        macros.all_apps_covered = policies.Count == OfficeApps.Length;
        if (macros.internet_macros_blocked)
            macros.maturity_level = !macros.all_apps_covered ? 1 : policies.All(p => p.vba_warnings >= 3) ? 3 : 2;
        macros.maturity_label = "Maturity Level " + Levels[macros.maturity_level];
        if (macros.policy_configured)
            macros.evidence = $"Policy for {string.Join(", ", policies.Select(p => p.app))}; internet macros blocked: {macros.internet_macros_blocked}.";
        return macros;
    }

    private static MFAPosture RateMfa(bool windowsHello, bool smartcard)
    {
        // A smart card policy wins when both are set, giving level 3, and Windows Hello alone
        // gives 2. With neither, the method, level, label and evidence keep their initial values.
        var mfa = new MFAPosture { windows_hello_enabled = windowsHello, smartcard_required = smartcard, mfa_enforced = windowsHello || smartcard };
        if (mfa.mfa_enforced)
        {
            mfa.method = smartcard ? "Smart card" : "Windows Hello for Business";
            mfa.maturity_level = smartcard ? 3 : 2;
            mfa.maturity_label = "Maturity Level " + Levels[mfa.maturity_level];
            mfa.evidence = smartcard ? "Policy scforceoption requires smart cards." : "Policy PassportForWork enables Hello.";
        }
        return mfa;
    }

    private static ApplicationHardeningPosture RateHardening(ApplicationHardeningPosture h)
    {
        // controls_passing counts all six flags, but the levels build on each other: java, ads and
        // IE11 give 1, adding PDF and PowerShell gives 2, and adding the script host gives 3. So a
        // machine passing only wsh_disabled scores 1 control yet stays at level 0.
        h.controls_passing = new[] { h.java_blocked, h.ads_blocked, h.pdf_hardened, h.ie11_disabled, h.wsh_disabled, h.ps_restricted }.Count(c => c);
        var levelOne = h.java_blocked && h.ads_blocked && h.ie11_disabled;
        var levelTwo = levelOne && h.pdf_hardened && h.ps_restricted;
        h.maturity_level = levelTwo && h.wsh_disabled ? 3 : levelTwo ? 2 : levelOne ? 1 : 0;
        h.evidence = $"{h.controls_passing} of {h.total_controls} hardening controls hold.";
        return h;
    }
}
