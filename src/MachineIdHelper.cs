/*
 * Returns a persistent machine identifier stored under a current-user registry key. On the first
 * call it generates a new GUID and saves it, so later runs get the same value.
 */
using System;
using Microsoft.Win32;

public static class MachineIdHelper
{
    public static string GetMachineGuid()
    {
        using var key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\JalrinorAgent");

        var existing = key.GetValue("MachineGuid");

        if (existing != null)
            return existing.ToString()!;

        var guid = Guid.NewGuid().ToString();

        key.SetValue("MachineGuid", guid);

        return guid;
    }
}
