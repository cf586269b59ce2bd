/*
 * Runs the setup guide as one shared window held in a static field: Present creates it or restores
 * the existing one and then shows the requested page. There are two pages, the licence page and
 * the usage page, and the page number is always clamped to that range. While the window is open,
 * it listens for licence and settings changes and redraws the affected page on the UI thread.
 * Closing the window by any route removes those handlers, clears the shared reference and saves
 * OnboardingDone.
 */
using System.Windows;
using System.Windows.Input;
using DraveRio.Core;
using DraveRio.Services;

namespace DraveRio.UI;

/// <summary>The setup guide: the license first, then how to use the shortcuts.</summary>
public partial class OnboardingWindow : Window
{
    private const int LastPage = 1;

    private static OnboardingWindow? open;

    private readonly AppServices app = AppServices.Current;
    private int page;
    /// <summary>
    /// Set while LoadHowTo fills the checkbox, so LaunchAtLogin_Changed ignores that change and
    /// does not write the registry.
    /// </summary>
    private bool loading;

    private OnboardingWindow()
    {
        InitializeComponent();
        app.License.Changed += OnLicenseChanged;
        app.SettingsChanged += OnSettingsChanged;
        // This also runs when the title bar closes the window, not only Done, so dismissing the
        // guide early still counts as finished.
        Closed += (_, _) =>
        {
            app.License.Changed -= OnLicenseChanged;
            app.SettingsChanged -= OnSettingsChanged;
            open = null;
            // Later starts open Settings instead.
            app.Settings.OnboardingDone = true;
            app.SaveSettings();
        };
    }

    public static bool IsOpen => open is not null;

    // Shows the guide at that page, or brings the one already open to the front.
    public static void Present(int page)
    {
        if (open is null)
        {
            open = new OnboardingWindow();
            open.Show();
        }

        if (open.WindowState == WindowState.Minimized)
        {
            open.WindowState = WindowState.Normal;
        }

        open.ShowPage(page);
        open.Activate();
    }

    // An activation link that arrived while the guide is open.
    public static void ActivateFromLink(string key)
    {
        Present(0);
        // Present(0) has just assigned open if it was null, so the reference is set here.
        open!.KeyInput.Text = key;
        open.ActivateKey(key);
    }

    private void ShowPage(int number)
    {
        // Clamping keeps out-of-range requests safe: asking for page 5 shows page 1, and asking
        // for -1 shows page 0.
        page = Math.Clamp(number, 0, LastPage);
        LicensePage.Visibility = page == 0 ? Visibility.Visible : Visibility.Collapsed;
        UsePage.Visibility = page == 1 ? Visibility.Visible : Visibility.Collapsed;
        // Hidden keeps the button's layout space on page 0, so the other controls do not shift
        // between pages.
        BackButton.Visibility = page == 0 ? Visibility.Hidden : Visibility.Visible;
        NextButton.Content = page == LastPage ? "Done" : "Next";
        LoadLicense();
        LoadHowTo();
    }

    private void LoadLicense()
    {
        var state = app.License.State;
        LicenseStatus.Text = state.StatusText;
        NoLicensePanel.Visibility = state.CanRewrite ? Visibility.Collapsed : Visibility.Visible;
    }

    private void LoadHowTo()
    {
        HowTo.Text = $"Select text in any app and press {app.MainShortcut}. AI Grammatic rewrites it in place.\n\nFor a formal tone, press {app.Settings.Main.Formal.Display}.";
        loading = true;
        LaunchAtLogin.IsChecked = SystemIntegration.LaunchAtLogin;
        loading = false;
    }

    /// <summary>
    /// The event can be raised off the UI thread, so the refresh is posted to the Dispatcher.
    /// </summary>
    private void OnLicenseChanged() => Dispatcher.BeginInvoke(LoadLicense);

    // Shortcuts or launch at login changed elsewhere (Settings): page 1 shows the new ones.
    private void OnSettingsChanged() => Dispatcher.BeginInvoke(LoadHowTo);

    private void Trial_Click(object sender, RoutedEventArgs e) => PlanWindow.OpenUrl(Links.Pricing);

    private void Activate_Click(object sender, RoutedEventArgs e) => ActivateKey(KeyInput.Text);

    private void KeyInput_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            ActivateKey(KeyInput.Text);
        }
    }

    private async void ActivateKey(string key)
    {
        // The disabled button doubles as a busy flag, so pressing Enter while a check is pending
        // starts no second activation.
        if (!ActivateButton.IsEnabled)
        {
            return;
        }

        ActivateButton.IsEnabled = false;
        ActivateButton.Content = "Checking…";
        var result = await app.License.ActivateAsync(key);
        ActivateButton.IsEnabled = true;
        ActivateButton.Content = "Activate";

        LicenseMessage.Text = result.Ok ? "Activated. AI Grammatic is ready." : result.Message;
        LicenseMessage.Foreground = result.Ok ? Foreground : (System.Windows.Media.Brush)FindResource("ErrorBrush");
        LicenseMessage.Visibility = Visibility.Visible;
    }

    private void LaunchAtLogin_Changed(object sender, RoutedEventArgs e)
    {
        if (loading)
        {
            return;
        }

        // Both the registry Run entry and the saved setting are updated, so they stay in
        // agreement.
        SystemIntegration.LaunchAtLogin = LaunchAtLogin.IsChecked == true;
        app.Settings.LaunchAtLogin = LaunchAtLogin.IsChecked == true;
        app.Settings.LaunchAtLoginOffered = true; // a choice counts as having been asked
        app.SaveSettings();
    }

    private void Back_Click(object sender, RoutedEventArgs e) => ShowPage(page - 1);

    private void Next_Click(object sender, RoutedEventArgs e)
    {
        // On the last page, the button reads Done and closes the window; this triggers the Closed
        // handler above.
        if (page == LastPage)
        {
            Close();
        }
        else
        {
            ShowPage(page + 1);
        }
    }
}
