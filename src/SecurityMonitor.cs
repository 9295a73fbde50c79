/*
 * Background loop that collects the machine's security posture every 12 hours and uploads it. It
 * then uploads several slices of the same snapshot separately: Office macro maturity, local
 * administrators, backups, MFA status and application hardening. Each upload has its own
 * try/catch, so a failed send is logged and the remaining sends still run. An exception outside
 * those blocks, such as one from collection, skips every send for that cycle.
 */
using System;
using System.Threading.Tasks;

public class SecurityMonitor
{
    public static async Task Monitor()
    {
        Console.WriteLine("Security posture monitor started.");

        while (true)
        {
            try
            {
                Console.WriteLine("Collecting security posture...");

                // Called synchronously; all six sends below reuse this one snapshot.
                var data = SecurityCollector.Collect();

                Console.WriteLine("Security posture collected.");

                try
                {
                    await CheckinClient.SendSecurityPosture(data);
                    Console.WriteLine("Security posture sent successfully.");
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Security posture send failed: " + ex.Message);
                }

                try
                {
                    // The essential_eight dereference happens inside the try. If essential_eight
                    // were null, the resulting exception would be logged here as a macro send
                    // failure.
                    await CheckinClient.SendOfficeMacros(data.essential_eight.office_macros);
                    Console.WriteLine("Office macros sent successfully.");
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Office macros send failed: " + ex.Message);
                }

                try
                {
                    // Sends only the administrator list, although the full posture sent above
                    // already includes it.
                    await CheckinClient.SendAdminPrivileges(data.local_admins);
                    Console.WriteLine("Admin privileges sent successfully.");
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Admin privileges send failed: " + ex.Message);
                }

                try
                {
                    await CheckinClient.SendBackups(data.backups);
                    Console.WriteLine("Backups sent successfully.");
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Backups send failed: " + ex.Message);
                }

                try
                {
                    await CheckinClient.SendMfaStatus(data.essential_eight.mfa);
                    Console.WriteLine("MFA status sent successfully.");
                }
                catch (Exception ex)
                {
                    Console.WriteLine("MFA status send failed: " + ex.Message);
                }

                try
                {
                    await CheckinClient.SendApplicationHardeningPosture(data.essential_eight.hardening);
                    Console.WriteLine("Application hardening posture sent successfully.");
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Application hardening posture send failed: " + ex.Message);
                }
               
            }
            catch (Exception ex)
            {
                Console.WriteLine("Security monitor error: " + ex.Message);
            }

            // The delay sits outside the try, so a failed cycle still waits the full 12 hours; the
            // loop never exits.
            await Task.Delay(TimeSpan.FromHours(12));
        }
    }
}
