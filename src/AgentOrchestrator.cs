/*
 * Repeatedly fetches an AD configuration for one machine identifier, runs the AD health check with
 * it and posts the result, waiting 30 seconds between cycles. The three collaborators are created
 * once in the constructor, and every cycle of Run reuses them.
 */
using System;
using System.Threading.Tasks;

public class AgentOrchestrator
{
    private readonly ConfigService _configService;
    private readonly ApiClient _apiClient;
    private readonly ADHealthChecker _collector;
    public AgentOrchestrator()
    {
        _configService = new ConfigService();
        _apiClient = new ApiClient();
        _collector = new ADHealthChecker();
    }

    public async Task Run(string machine_guid)
    {
        // Runs until the process ends; a failed cycle is logged, then the delay.
        while (true)
        {
            try
            {
                var config = await _configService.GetADConfigAsync(machine_guid);

                // A null configuration skips both the check and the upload for this cycle, but the
                // loop still waits and then polls again.
                if (config != null)
                {
                    // 🔥 Collect AD health
                    var adResult = await _collector.RunAsync(config);

                    // 🔥 Send to backend
                    await _apiClient.SendADResultAsync(machine_guid, adResult);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("AD orchestrator error: " + ex.Message);
            }

            // ⏱ Polling interval
            await Task.Delay(30000);
        }
    }
}
