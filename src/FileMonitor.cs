/*
 * Watches the Downloads folder under the user profile, subfolders included. For each created or
 * renamed entry it waits two seconds, hashes the file and posts a file event; failures are logged,
 * not thrown.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;

/// <summary>
/// Reports each file new or renamed in the user's Downloads with its SHA-256.
/// </summary>
public static class FileMonitor
{
    /// <summary>
    /// Kept in a static field so the watcher stays referenced after Start returns.
    /// </summary>
    private static FileSystemWatcher _watcher;

    public static void Start()
    {
        var downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        Directory.CreateDirectory(downloads);
        _watcher = new FileSystemWatcher(downloads) { IncludeSubdirectories = true, EnableRaisingEvents = true };
        _watcher.Created += (sender, e) => Report(e.FullPath);
        _watcher.Renamed += (sender, e) => Report(e.FullPath);
    }

    /// <summary>
    /// This is async void, so the catch is what stops an exception from escaping. A new folder also
    /// raises Created and then fails here when it is opened as a file.
    /// </summary>
    private static async void Report(string path)
    {
        try
        {
            await Task.Delay(2000); // Created fires as a download begins: let its content land first.
            var guid = MachineIdHelper.GetMachineGuid();
            await CheckinClient.Post("api/file-events",
                new FileEvent { machine_guid = guid, file_path = path, sha256 = Sha256(path), timestamp = DateTime.UtcNow.ToString("o") });
        }
        catch (Exception ex)
        {
            Console.WriteLine($"File event for {path} failed: {ex.Message}");
        }
    }

    public static string Sha256(string path)
    {
        using var stream = File.OpenRead(path);
        using var sha = SHA256.Create();
        // BitConverter gives dash-separated byte pairs; removing the dashes and lowering the case
        // yields 64 lowercase hex characters.
        return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
    }
}
