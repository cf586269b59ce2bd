/*
 * Entry point that runs Velopack's install and update hooks first, then starts the WPF app only in
 * the first process; a later launch forwards its first draverio: link, or "show", and exits.
 */
namespace DraveRio;

using DraveRio.Services;
using Velopack;

public static class Program
{
    internal static string? UpdatedTo { get; private set; }

    [STAThread]
    public static void Main(string[] args)
    {
        VelopackApp.Build()
            .OnBeforeUninstallFastCallback((_) => SystemIntegration.RemoveAll())
            .OnRestarted((version) => UpdatedTo = version.ToString())
            .Run();
        using var single = new SingleInstance();
        if (!single.IsFirst)
        {
            SingleInstance.SendToFirst(args.FirstOrDefault((a) => a.StartsWith("draverio:", StringComparison.OrdinalIgnoreCase)) ?? "show");
            return;
        }
        var app = new App { Instance = single, Args = args };
        app.InitializeComponent();
        app.Run();
    }
}
