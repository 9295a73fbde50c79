/*
 * Every 30 seconds runs netstat -ano and keeps the established TCP rows. It posts only connections
 * whose process, remote address and port have not been posted before, each tagged with its process
 * name where that can be read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

/// <summary>
/// Reports each new established TCP connection, read from netstat.
/// </summary>
public static class NetworkMonitor
{
    public static Task Monitor()
    {
        // Lives in the closure for the whole loop and never shrinks, so a connection with the same
        // key is posted once even if it closes and reopens.
        var reported = new HashSet<string>();
        return CheckinClient.Every(TimeSpan.FromSeconds(30), "Network monitor", async () =>
        {
            // ReadConnections cuts the remote column at its last colon, so "[::1]:389" gives
            // remote_ip "::1" and port 389 with the IPv6 colons kept; rows with another column
            // count, protocol or state are skipped.
            var events = ReadConnections(RunProgram("netstat", "-ano"), MachineIdHelper.GetMachineGuid())
                .Where(e => !reported.Contains(Key(e))).ToList();
            events.ForEach(e => e.process_name = ProcessMonitor.OrNull(() => Process.GetProcessById(e.pid).ProcessName));
            if (events.Count > 0)
                await CheckinClient.Post("api/network-events", events);
            // Keys are added only after the post succeeds; if Post throws, these events are tried
            // again next cycle.
            reported.UnionWith(events.Select(Key));
        });
    }

    private static string Key(NetworkEvent e) => $"{e.pid} {e.remote_ip} {e.remote_port}";

    // Rows of netstat -ano: TCP local remote STATE PID, IPv6 addresses in brackets.
    private static List<NetworkEvent> ReadConnections(string netstat, string machine_guid) => netstat.Split('\n')
        .Select(line => line.Split(new[] { ' ', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries))
        .Where(columns => columns.Length == 5 && columns[0] == "TCP" && columns[3] == "ESTABLISHED")
        .Select(columns => new NetworkEvent
        {
            machine_guid = machine_guid, pid = int.Parse(columns[4]), protocol = "TCP", timestamp = DateTime.UtcNow.ToString("o"),
            remote_ip = columns[2].Remove(columns[2].LastIndexOf(':')).Trim('[', ']'),
            remote_port = int.Parse(columns[2].Split(':').Last())
        })
        .ToList();

    public static string RunProgram(string fileName, string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(fileName, arguments) { RedirectStandardOutput = true, UseShellExecute = false });
        return process.StandardOutput.ReadToEnd();
    }
}
