/*
 * Runs the built agent under mono against a stub server and checks what it posts. A shared fixture
 * writes registry input, starts a sleeping process from a temporary folder and holds an IPv6
 * connection to a local listener on port 389. It then starts the stub server on a free port and
 * launches the agent with the stub commands first on PATH. Each test polls received.jsonl in the
 * fixture folder until a post on the expected path contains the expected JSON fragment.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

/// <summary>
/// Each job through the agent itself, started as the README says.
/// </summary>
public class AgentTests : IClassFixture<AgentTests.RunningAgent>
{
    const string Package = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\Packages\Package_for_KB5005565~31bf";
    static readonly string Guid = MachineIdHelper.GetMachineGuid();
    /// <summary>
    /// Written before the agent starts and deleted afterwards: a named and a nameless uninstall
    /// entry, RDP allowed, one KB package with an install time, and a Word policy blocking internet
    /// macros.
    /// </summary>
    static readonly (RegistryKey hive, string key, string name, object value)[] Input =
    {
        (Registry.CurrentUser, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\AgentNamedTest", "DisplayName", "Agent Named Test"),
        (Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\AgentNamelessTest", "DisplayVersion", "nameless"),
        (Registry.LocalMachine, @"SYSTEM\CurrentControlSet\Control\Terminal Server", "fDenyTSConnections", 0),
        (Registry.LocalMachine, Package, "InstallTimeHigh", 31094379), // 2024-03-15 as a FILETIME
        (Registry.LocalMachine, Package, "InstallTimeLow", -1189396480),
        (Registry.LocalMachine, @"SOFTWARE\Policies\Microsoft\Office\16.0\Word\Security", "blockcontentexecutionfrominternet", 1)
    };
    readonly RunningAgent agent;

    public AgentTests(RunningAgent agent) => this.agent = agent;

    // With a process under /tmp and an IPv6 connection to port 389 open.
    public class RunningAgent : IDisposable
    {
        /// <summary>
        /// A fresh folder under /tmp, so anything run from it has a "tmp" folder in its path.
        /// </summary>
        public readonly string Folder = Directory.CreateDirectory("/tmp/" + System.Guid.NewGuid()).FullName;
        public readonly Process Sleeper;
        readonly TcpListener ldap = new TcpListener(IPAddress.IPv6Any, 389) { Server = { DualMode = true } };
        readonly Process server, process;

        public RunningAgent()
        {
            foreach (var (hive, key, name, value) in Input)
                using (var k = hive.CreateSubKey(key)) k.SetValue(name, value);
            File.WriteAllText(Folder + "/received.jsonl", "");
            File.WriteAllText(Folder + "/ad-config.json", $"{{\"{Guid}\": {{\"domain_controller\": \"127.0.0.1\"}}}}");
            // The copy of sleep keeps the original's hash but runs from the temporary folder, long
            // enough to fall in the first process cycle.
            File.Copy("/bin/sleep", Folder + "/sleep");
            Sleeper = Process.Start(Folder + "/sleep", "60");
            ldap.Start();
            // Gives netstat an established IPv6 row owned by the test host's own process.
            new TcpClient(AddressFamily.InterNetworkV6).Connect(IPAddress.IPv6Loopback, 389);

            // Binding port 0 lets the system pick a free port, and stopping the listener frees it
            // for the stub server.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var stubs = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs");
            server = Start("python3", $"{stubs}/server.py {port}");
            // PATH and the server URL are set before the agent starts, so it inherits both and
            // runs the stub commands.
            Environment.SetEnvironmentVariable("PATH", stubs + "/bin:" + Environment.GetEnvironmentVariable("PATH"));
            Environment.SetEnvironmentVariable("AGENT_SERVER_URL", $"http://localhost:{port}/");
            // Gives the stub server a moment to listen; waiting for the first applications post
            // then shows the agent is running.
            Thread.Sleep(1000);
            process = Start("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Agent.exe"));
            WaitFor("api/applications");
        }

        // Output redirected: no child may hold the test host's own.
        Process Start(string program, string arguments) => Process.Start(new ProcessStartInfo(program, arguments)
            { WorkingDirectory = Folder, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });

        // The body of the first post to path that holds the JSON fragment.
        public JToken WaitFor(string path, string fragment = "")
        {
            // Polls up to 150 times, 200 ms apart, for about 30 seconds, rereading the whole file
            // each time. The quote after the path makes the path match exact, while the fragment
            // is a plain substring and must match the serialized key order and spacing.
            for (var i = 0; i < 150; i++, Thread.Sleep(200))
                foreach (var line in File.ReadAllLines(Folder + "/received.jsonl"))
                    if (line.StartsWith($"{{\"path\":\"/{path}\"") && line.Contains(fragment))
                        return JObject.Parse(line)["body"];
            throw new TimeoutException(path + " " + fragment);
        }

        public void Dispose()
        {
            process.Kill();
            server.Kill();
            Sleeper.Kill();
            ldap.Stop();
            Directory.Delete(Folder, true);
            foreach (var (hive, key, _, _) in Input)
                hive.DeleteSubKeyTree(key, false);
        }
    }

    [Fact]
    public void CheckinCarriesThisMachineItsApplicationsProcessesAndDirectoryStatus()
    {
        var body = agent.WaitFor("api/checkin", $"\"hostname\":\"{Environment.MachineName}\",\"machine_guid\":\"{Guid}\"");
        Assert.Contains(body["applications"], a => (string)a["name"] == "Agent Named Test");
        Assert.Contains(body["processes"], p => (int)p["pid"] == Process.GetCurrentProcess().Id);
        Assert.Equal("Unhealthy", (string)body["ADStatus"]["status"]);
    }

    [Fact]
    public async Task DirectoryLoopReportsLdapUpKerberosDownAsUnhealthy()
    {
        agent.WaitFor("api/ad-result/" + Guid, "\"dns_resolved\":true,\"ldap_reachable\":true,\"kerberos_reachable\":false,\"status\":\"Unhealthy\"");
        Assert.Null(await new ConfigService().GetADConfigAsync("unassigned"));
    }

    [Fact]
    public void NewAndRenamedDownloadsArePostedWithTheirHash()
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", Guid + ".txt");
        File.WriteAllText(path, "abc");
        // The new file is posted from its Created event with the expected digest, and the rename
        // from its Renamed event under the new name.
        agent.WaitFor("api/file-events", $"\"file_path\":\"{path}\",\"sha256\":\"ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad\"");
        File.Move(path, path + "~");
        agent.WaitFor("api/file-events", $"\"file_path\":\"{path}~\"");
        File.Delete(path + "~");
    }

    [Fact]
    public void NetworkMonitorPostsAnOpenConnectionOnceWithItsProcess()
    {
        var connection = $"\"pid\":{Process.GetCurrentProcess().Id},\"process_name\":\"mono-sgen\",\"remote_ip\":\"::1\"";
        agent.WaitFor("api/network-events", connection);
        // Checks that repeated netstat cycles did not post the same connection twice.
        Assert.Single(File.ReadAllLines(agent.Folder + "/received.jsonl"), line => line.Contains(connection));
    }

    /// <summary>
    /// The uninstall entry with only a DisplayVersion must not appear.
    /// </summary>
    [Fact]
    public void ApplicationMonitorPostsNamedApplicationsOnly() =>
        Assert.DoesNotContain("nameless", agent.WaitFor("api/applications", "\"name\":\"Agent Named Test\"").ToString());

    [Fact]
    public void ProcessMonitorPostsAProcessUnderTmpAsSuspicious()
    {
        var posted = agent.WaitFor("api/processes", $"\"pid\":{agent.Sleeper.Id},").First(p => (int)p["pid"] == agent.Sleeper.Id);
        // The copy runs from the temporary folder, which flags suspicious_path, and has no
        // signature, which flags unsigned; its hash equals that of the file it was copied from.
        Assert.Equal($"{agent.Folder}/sleep {FileMonitor.Sha256("/bin/sleep")} suspicious_path,unsigned", $"{posted["path"]} {posted["sha256"]} {posted["risk_flags"]}");
    }

    [Fact]
    public void SecurityMonitorPostsSixSectionsFromRegistryInput()
    {
        // fDenyTSConnections of 0 gives rdp_enabled true, and the patch array must hold exactly
        // the one test KB. Word alone blocking internet macros rates Level One, and the other four
        // posts only need to arrive.
        agent.WaitFor("api/security-posture", "\"rdp_enabled\":true,\"os_patches\":[{\"kb\":\"KB5005565\",\"installed_on\":\"2024-03-15\"}]");
        agent.WaitFor("api/office-macros", "\"maturity_label\":\"Maturity Level One\"");
        foreach (var path in new[] { "admin-privileges", "backups", "mfa-status", "application-hardening" })
            agent.WaitFor("api/" + path);
    }
}
