/*
 * Entry point of the agent. It obtains the persistent machine identifier and starts the background
 * monitors and the AD orchestrator without awaiting them. It then loops forever, collecting a
 * system payload every three minutes and sending it as a check-in. Each cycle also fetches the AD
 * configuration and, when one is returned, attaches a fresh AD health result to the payload before
 * sending. The AD step has its own try/catch, so a failed AD check is only logged and the check-in
 * still goes out.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;


class Program
{
    static async Task Main(string[] args)
    {
        Console.WriteLine("Agent started.");

        var guid = MachineIdHelper.GetMachineGuid();
        Console.WriteLine($"GUID: {guid}");


        FileMonitor.Start();
        // The returned tasks are discarded, so any exception that escapes these monitors is never
        // observed here.
        _ = Task.Run(NetworkMonitor.Monitor);
        _ = Task.Run(ApplicationMonitor.Monitor);
        _ = Task.Run(SecurityMonitor.Monitor);

        var orchestrator = new AgentOrchestrator();

        // The orchestrator runs its own 30-second AD cycle, independent of the AD check this loop
        // performs every three minutes.
        _ = Task.Run(() => orchestrator.Run(guid));

        ProcessMonitor.StartMonitoring();

        while (true)
        {
            try
            {
                Console.WriteLine($"[{DateTime.Now}] Collecting system data...");

                var payload = await SystemCollector.Collect();
                try
                {
                    var configService = new ConfigService();
                    var config = await configService.GetADConfigAsync(guid);

                    if (config != null)
                    {
                        Console.WriteLine("Running AD health check...");

                        var checker = new ADHealthChecker();
                        var adResult = await checker.RunAsync(config);

                        // ADStatus stays null when no config arrives or the check throws, and the
                        // payload is then sent without it.
                        payload.ADStatus = adResult;
                    }
                    else
                    {
                        Console.WriteLine("No AD config received.");
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("AD check failed: " + ex.Message);
                }
                

                Console.WriteLine("Sending payload to server...");
                await CheckinClient.SendCheckin(payload);

                Console.WriteLine($"[{DateTime.Now}] Check-in successful.");
            }
            catch (HttpRequestException ex)
            {
                // Only errors from collection or sending reach these handlers, because AD errors
                // are already caught above.
                Console.WriteLine($"[{DateTime.Now}] Server unreachable: {ex.Message}");
            }
            catch (TaskCanceledException)
            {
                // This handler is placed before the general Exception handler so a cancelled
                // request gets its own timeout message.
                Console.WriteLine($"[{DateTime.Now}] Request timed out.");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[{DateTime.Now}] Unexpected error: {ex.Message}");
            }

            Console.WriteLine("Waiting 3 minutes before next attempt...\n");

            await Task.Delay(TimeSpan.FromMinutes(3));
        }
    }
}
