/*
 * Builds the check-in payload on a thread-pool thread. It holds host, user and time, OS and
 * hardware facts, the first adapter with an IPv4 address, a full process snapshot and the
 * installed-application list.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.VisualBasic.Devices;

/// <summary>
/// Gathers the check-in payload.
/// </summary>
public static class SystemCollector
{
    public static Task<SystemPayload> Collect() => Task.Run(() =>
    {
        var guid = MachineIdHelper.GetMachineGuid();
        var memory = new ComputerInfo();
        var adapter = SecurityCollector.GetNetworkAdapters().FirstOrDefault(a => a.ip_address != "");
        // The nested initializers without new fill objects the payload already holds instead of
        // replacing them. Memory is divided by 2^30, so 17179869184 bytes gives 16; a missing CPU
        // name or adapter leaves empty strings.
        return new SystemPayload
        {
            hostname = Environment.MachineName,
            machine_guid = guid,
            user = Environment.UserName,
            timestamp = DateTime.UtcNow.ToString("o"),
            inventory =
            {
                os = { os_version = Environment.OSVersion.VersionString, architecture = Environment.Is64BitOperatingSystem ? "x64" : "x86" },
                hardware =
                {
                    cpu_model = SecurityCollector.ReadValue(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString")?.ToString() ?? "",
                    cpu_cores = Environment.ProcessorCount,
                    ram_gb = Math.Round(memory.TotalPhysicalMemory / 1073741824.0, 2),
                    free_ram_gb = Math.Round(memory.AvailablePhysicalMemory / 1073741824.0, 2)
                },
                network = { ip_address = adapter?.ip_address ?? "", mac_address = adapter?.mac_address ?? "" }
            },
            processes = ProcessMonitor.GetProcesses(guid),
            applications = ApplicationMonitor.GetInstalledApplications().Cast<object>().ToList()
        };
    });
}
