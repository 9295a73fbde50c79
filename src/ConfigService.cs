using System.Net;
using System.Threading.Tasks;
using Newtonsoft.Json;

/// <summary>
/// Asks the server which directory this machine should check, if any.
/// </summary>
public class ConfigService
{
    public async Task<ADConfig?> GetADConfigAsync(string machine_guid)
    {
        using var response = await CheckinClient.Client.GetAsync($"api/ad-config/{machine_guid}");
        if (response.StatusCode == HttpStatusCode.NotFound)
            return null;
        response.EnsureSuccessStatusCode();
        return JsonConvert.DeserializeObject<ADConfig>(await response.Content.ReadAsStringAsync());
    }
}
