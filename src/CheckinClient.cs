/*
 * Holds the one HttpClient the agent shares and sends any object as a JSON POST to a path relative
 * to the server address. It also runs each monitor's repeating cycle. A failed post throws, and
 * Every turns that throw into a logged line so the loop keeps going.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

/// <summary>
/// Posts what the agent reports as JSON to the server at AGENT_SERVER_URL.
/// </summary>
public static class CheckinClient
{
    /// <summary>
    /// Built once, when the class is first used, so AGENT_SERVER_URL must be set before then.
    /// Relative paths join the base as expected only when it ends with a slash, and every request
    /// carries the machine GUID header.
    /// </summary>
    public static readonly HttpClient Client = new HttpClient
    {
        BaseAddress = new Uri(Environment.GetEnvironmentVariable("AGENT_SERVER_URL") ?? "http://localhost:5000/"),
        DefaultRequestHeaders = { { "X-Machine-Guid", MachineIdHelper.GetMachineGuid() } }
    };

    public static async Task Post(string path, object body)
    {
        var content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
        using var response = await Client.PostAsync(path, content);
        response.EnsureSuccessStatusCode();
    }

    // A monitor's cycle, forever: a failure is logged, then the delay.
    public static async Task Every(TimeSpan interval, string monitor, Func<Task> cycle)
    {
        while (true)
        {
            try
            {
                await cycle();
            }
            catch (Exception ex)
            {
                Console.WriteLine(monitor + " error: " + ex.Message);
            }
            // The wait starts after the cycle ends, so the real period is the cycle's own time
            // plus the interval.
            await Task.Delay(interval);
        }
    }

    public static Task SendCheckin(SystemPayload payload) => Post("api/checkin", payload);
    public static Task SendSecurityPosture(SecurityPosture posture) => Post("api/security-posture", posture);
    public static Task SendOfficeMacros(OfficeMacroMaturity macros) => Post("api/office-macros", macros);
    public static Task SendAdminPrivileges(List<AdminAccountInfo> admins) => Post("api/admin-privileges", admins);
    public static Task SendBackups(List<BackupInfo> backups) => Post("api/backups", backups);
    public static Task SendMfaStatus(MFAPosture mfa) => Post("api/mfa-status", mfa);
    public static Task SendApplicationHardeningPosture(ApplicationHardeningPosture hardening) =>
        Post("api/application-hardening", hardening);
}
