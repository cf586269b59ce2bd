/*
 * Builds the locations of the settings and license files under the user's application data folder,
 * and reads the Windows machine identifier from the 64-bit registry view, giving it back as an
 * uppercase GUID string or null.
 */
using System;
using System.IO;

namespace DraveRio.Services;

internal static class AppPaths
{
    /// <summary>Local data folder, one per Windows user account.</summary>
    public static readonly string Data = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AI Grammatic");

    public static readonly string Settings = Path.Combine(Data, "settings.json");
    public static readonly string License = Path.Combine(Data, "license.json");

    public static string? MachineGuid()
    {
        try
        {
            // SOFTWARE\Microsoft\Cryptography\MachineGuid: the Windows installation's serial
            using var key = Microsoft.Win32.RegistryKey.OpenBaseKey(
                Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            // The value is parsed and then reformatted, so braces or mixed case in the registry
            // still give one uppercase hyphenated form. A missing key, a missing value or a
            // non-string value gives null.
            return key?.GetValue("MachineGuid") is string raw && Guid.TryParse(raw, out var guid)
                ? guid.ToString().ToUpperInvariant()
                : null;
        }
        catch (Exception e)
        {
            // A registry failure, such as denied access, is logged and then reported as null like
            // a missing value.
            Log.Error("MachineGuid not readable", e);
            return null;
        }
    }
}
