using System;
using Microsoft.Win32;

namespace DraveRio.Services;

/// <summary>The app's place in Windows, in the current user's registry only: the draverio: link and launch at sign-in.</summary>
internal static class SystemIntegration
{
    private const string ProtocolKey = @"Software\Classes\draverio";
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValue = "AI Grammatic";

    /// <summary>The draverio: protocol opens this exe with the link as its argument.</summary>
    public static void RegisterProtocol()
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(ProtocolKey);
            key.SetValue("", "URL:AI Grammatic");
            key.SetValue("URL Protocol", "");
            using var command = key.CreateSubKey(@"shell\open\command");
            command.SetValue("", $"\"{Environment.ProcessPath}\" \"%1\"");
        }
        catch (Exception e)
        {
            Log.Error("register draverio: links", e);
        }
    }

    /// <summary>The Run entry that starts the exe with --autostart when the user signs in.</summary>
    public static bool LaunchAtLogin
    {
        get
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(RunKey);
                return key?.GetValue(RunValue) is not null;
            }
            catch (Exception e)
            {
                Log.Error("read launch at login", e);
                return false;
            }
        }
        set
        {
            try
            {
                using var key = Registry.CurrentUser.CreateSubKey(RunKey);
                if (value) key.SetValue(RunValue, $"\"{Environment.ProcessPath}\" --autostart");
                else key.DeleteValue(RunValue, throwOnMissingValue: false);
            }
            catch (Exception e)
            {
                Log.Error("set launch at login", e);
            }
        }
    }

    /// <summary>At every start: the entry matches the setting, with the current exe path (it moves on updates).</summary>
    public static void RefreshLaunchAtLogin() => LaunchAtLogin = AppServices.Current.Settings.LaunchAtLogin;

    /// <summary>From the uninstaller: removes the protocol and the Run entry.</summary>
    public static void RemoveAll()
    {
        try
        {
            Registry.CurrentUser.DeleteSubKeyTree(ProtocolKey, throwOnMissingSubKey: false);
        }
        catch (Exception e)
        {
            Log.Error("remove draverio: links", e);
        }

        LaunchAtLogin = false;
    }
}
