/*
 * Snapshots every running process with its path, start time, file hash, signer and risk flags.
 * Every minute it posts the processes whose IDs were absent from the previous snapshot. Values
 * that cannot be read become null through OrNull, and hashes are cached per path across snapshots.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

/// <summary>
/// Describes running processes and posts newly started ones every minute.
/// </summary>
public static class ProcessMonitor
{
    private static readonly string[] SuspiciousFolders = { "temp", "tmp", "appdata", "downloads", "public" };
    private static readonly ConcurrentDictionary<string, string?> HashesByPath = new();

    public static void StartMonitoring()
    {
        // Empty at first, so the first cycle posts every running process; each cycle then replaces
        // it with the current IDs.
        var previous = new HashSet<int>();
        Task.Run(() => CheckinClient.Every(TimeSpan.FromMinutes(1), "Process monitor", async () =>
        {
            var processes = GetProcesses(MachineIdHelper.GetMachineGuid());
            var started = processes.Where(p => !previous.Contains(p.pid)).ToList();
            previous = new HashSet<int>(processes.Select(p => p.pid));
            if (started.Count > 0)
                await CheckinClient.Post("api/processes", started);
        }));
    }

    public static List<ProcessInfo> GetProcesses(string machine_guid)
    {
        var processes = new List<ProcessInfo>();
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                var info = new ProcessInfo { machine_guid = machine_guid, pid = process.Id, name = OrNull(() => process.ProcessName) };
                if (info.name == null)
                    continue; // exited while it was read
                info.normalized_name = info.name.ToLowerInvariant();
                info.path = OrNull(() => process.MainModule.FileName);
                info.start_time = OrNull(() => process.StartTime.ToUniversalTime().ToString("o"));
                // A process whose main module path cannot be read is typed "system" and gets no
                // hash, signer or flags.
                info.process_type = info.path == null ? "system" : "user";
                if (info.path != null)
                {
                    // The first result for a path, null included, is kept for the life of the
                    // agent, so each executable is hashed once.
                    info.sha256 = HashesByPath.GetOrAdd(info.path, path => OrNull(() => FileMonitor.Sha256(path)));
                    info.signer = OrNull(() => X509Certificate.CreateFromSignedFile(info.path).Subject);
                    info.is_signed = info.signer != null;
                    // Skip(1) drops the file name so only folder names count, each matched whole
                    // and ignoring case: "/tmp/x/sleep" matches on "tmp", while a folder named
                    // "temp2" would not.
                    info.suspicious_path = info.path.Split('\\', '/').Reverse().Skip(1).Any(f => SuspiciousFolders.Contains(f.ToLowerInvariant()));
                    var flags = new[] { info.suspicious_path ? "suspicious_path" : null, info.is_signed ? null : "unsigned" };
                    // Gives "suspicious_path,unsigned", either flag alone, or an empty string.
                    info.risk_flags = string.Join(",", flags.Where(flag => flag != null));
                }
                processes.Add(info);
            }
        }
        return processes;
    }

    // Access denied, an exited process or an unsigned file gives null.
    public static string? OrNull(Func<string> read)
    {
        try
        {
            return read();
        }
        catch (Exception)
        {
            return null;
        }
    }
}
