/// <summary>
/// CPU model, core count, and total and free memory in gigabytes.
/// </summary>
public class Hardware
{
    public string cpu_model { get; set; } = "";
    public int cpu_cores { get; set; }
    public double ram_gb { get; set; }
    public double free_ram_gb { get; set; }
}
