/*
 * Builds the installed-application list from the uninstall entries in three registry places, then
 * posts it at once and every hour after through the shared monitor loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Win32;

/// <summary>
/// Lists installed applications from the registry and posts them hourly.
/// </summary>
public static class ApplicationMonitor
{
    private const string Uninstall = @"Microsoft\Windows\CurrentVersion\Uninstall";

    public static Task Monitor() => CheckinClient.Every(TimeSpan.FromHours(1), "Application monitor",
        () => CheckinClient.Post("api/applications", GetInstalledApplications()));

    /// <summary>
    /// Joins machine-wide 64-bit entries, 32-bit entries under WOW6432Node and the current user's
    /// entries without removing duplicates, and drops any entry with no DisplayName. Values are
    /// read inside Select while SubKeys still holds that key open, so no RegistryKey is kept past
    /// the pipeline.
    /// </summary>
    public static List<ApplicationInfo> GetInstalledApplications() =>
        SecurityCollector.SubKeys(@"SOFTWARE\" + Uninstall)
            .Concat(SecurityCollector.SubKeys(@"SOFTWARE\WOW6432Node\" + Uninstall))
            .Concat(SecurityCollector.SubKeys(@"SOFTWARE\" + Uninstall, Registry.CurrentUser))
            .Where(sub => sub.key.GetValue("DisplayName") != null)
            .Select(sub => new ApplicationInfo
            {
                name = sub.key.GetValue("DisplayName").ToString(), version = sub.key.GetValue("DisplayVersion")?.ToString(),
                publisher = sub.key.GetValue("Publisher")?.ToString(), install_location = sub.key.GetValue("InstallLocation")?.ToString(),
                install_date = sub.key.GetValue("InstallDate")?.ToString()
            })
            .ToList();
}
