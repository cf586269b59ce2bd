/*
 * Hosts the app's single settings window. A side list picks one of five pages, and each edit is
 * written straight into the shared settings through app.SaveSettings. Present creates the window
 * on first use and reuses the static instance after that. The constructor builds the navigation
 * list, fills every page, and subscribes to license and update change events, which it removes
 * when the window closes. A shared loading flag is raised while pages are filled from settings, so
 * the change handlers that fire ignore those programmatic updates instead of saving them back.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DraveRio.Core;
using DraveRio.Services;

namespace DraveRio.UI;

/// <summary>
/// Each value tags one navigation item, and Nav_SelectionChanged uses it to show the matching page
/// panel.
/// </summary>
public enum SettingsPage { Languages, Writing, Model, General, License }

public partial class SettingsWindow : Window
{
    /// <summary>
    /// The one open instance. Present sets it and the Closed handler clears it, so the next Present
    /// builds a fresh window.
    /// </summary>
    private static SettingsWindow? open;

    /// <summary>
    /// Shared services captured when the window is built; settings, license, usage, updates and
    /// hotkeys are all reached through it.
    /// </summary>
    private readonly AppServices app = AppServices.Current;
    /// <summary>
    /// Debounces saving of the custom instructions: each keystroke restarts it, and it ticks once
    /// typing has paused for 700 ms.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer instructionsSave = new()
    {
        Interval = TimeSpan.FromMilliseconds(700)
    };
    /// <summary>
    /// True while a Load method writes settings into controls, so the change handlers those writes
    /// trigger return without saving.
    /// </summary>
    private bool loading;
    /// <summary>
    /// Invite data from the last LoadInvite, kept so CopyInvite_Click can copy its link.
    /// </summary>
    private InviteInfo? invite;

    // Keys for the Win and Alt combination given to an added language.
    private static readonly uint[] ExtraKeys =
    [
        74, // J
        78, // N
        79, // O
        85, // U
        89, // Y
        80, // P
        73  // I
    ];

    /// <summary>
    /// Private so that windows are only made through Present, which keeps at most one open.
    /// </summary>
    private SettingsWindow()
    {
        InitializeComponent();

        // The order here is the order of the side list. Select finds items by tag, so every enum
        // value needs an entry here.
        var pages = new (SettingsPage Page, string Glyph, string Title)[]
        {
            (SettingsPage.Languages, "\uE774", "Languages"),
            (SettingsPage.Writing, "\uE70F", "Instructions"),
            (SettingsPage.Model, "\uE950", "AI model"),
            (SettingsPage.General, "\uE713", "General"),
            (SettingsPage.License, "\uE8D7", "License")
        };
        // Each item shows a glyph from the IconFont resource beside the title and carries its page
        // in Tag.
        foreach (var (page, glyph, title) in pages)
        {
            var item = new ListBoxItem { Tag = page, Padding = new Thickness(10, 9, 10, 9) };
            var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            row.Children.Add(new TextBlock
            {
                Text = glyph,
                FontFamily = (System.Windows.Media.FontFamily)FindResource("IconFont"),
                FontSize = 15,
                Width = 28,
                VerticalAlignment = VerticalAlignment.Center
            });
            row.Children.Add(new TextBlock { Text = title, FontSize = 14, VerticalAlignment = VerticalAlignment.Center });
            item.Content = row;
            Nav.Items.Add(item);
        }

        instructionsSave.Tick += (_, _) => SaveInstructions();
        // Every page is filled once up front; the Model and License pages are filled again each
        // time they are shown.
        LoadLanguages();
        LoadWriting();
        LoadModel();
        LoadGeneral();
        LoadLicense();
        // Handlers for these events push their work onto the window's dispatcher. They are removed
        // on close so a closed window stops reloading.
        app.License.Changed += OnLicenseChanged;
        app.Updates.Changed += OnUpdatesChanged;
        Closed += (_, _) =>
        {
            // Flushes any instructions still waiting on the debounce timer before the window goes
            // away.
            SaveInstructions();
            app.License.Changed -= OnLicenseChanged;
            app.Updates.Changed -= OnUpdatesChanged;
            open = null;
        };
    }

    // Opens the settings window, or brings the one already open to the front.
    public static void Present(SettingsPage page = SettingsPage.Languages, string? activationKey = null)
    {
        // The first call creates and shows the window; later calls reuse the same one.
        if (open is null)
        {
            open = new SettingsWindow();
            open.Show();
        }

        // A minimized window is restored first so Activate brings it into view.
        if (open.WindowState == WindowState.Minimized)
        {
            open.WindowState = WindowState.Normal;
        }

        open.Select(page);
        open.Activate();
        // A key passed in is placed in the key box and activated at once, the same path as typing
        // it and pressing Activate.
        if (activationKey is not null)
        {
            open.KeyInput.Text = activationKey;
            open.ActivateKey(activationKey);
        }
    }

    private void Select(SettingsPage page)
    {
        // First throws if no item carries the page; the constructor's table gives every enum value
        // one item.
        Nav.SelectedItem = Nav.Items.Cast<ListBoxItem>().First(i => (SettingsPage)i.Tag == page);
    }

    private void Nav_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A cleared selection leaves the current page showing.
        if (Nav.SelectedItem is not ListBoxItem { Tag: SettingsPage page })
        {
            return;
        }

        LanguagesPage.Visibility = page == SettingsPage.Languages ? Visibility.Visible : Visibility.Collapsed;
        WritingPage.Visibility = page == SettingsPage.Writing ? Visibility.Visible : Visibility.Collapsed;
        ModelPage.Visibility = page == SettingsPage.Model ? Visibility.Visible : Visibility.Collapsed;
        GeneralPage.Visibility = page == SettingsPage.General ? Visibility.Visible : Visibility.Collapsed;
        LicensePage.Visibility = page == SettingsPage.License ? Visibility.Visible : Visibility.Collapsed;
        // The model and license pages are reloaded on each visit because the plan state they show
        // can change while the window is open.
        if (page == SettingsPage.Model)
        {
            LoadModel();
        }

        if (page == SettingsPage.License)
        {
            LoadLicense();
        }
    }

    // --- Languages ---

    private void LoadLanguages()
    {
        // The whole editor list is rebuilt from settings, so after an add or remove each editor's
        // index matches the list again.
        MainLanguageRow.Children.Clear();
        MainLanguageRow.Children.Add(LanguageEditor(index: 0));

        ExtraLanguages.Children.Clear();
        // Entry 0 is the main language and gets no remove button; entries from 1 onward each get
        // their own card.
        for (var i = 1; i < app.Settings.Languages.Count; i++)
        {
            ExtraLanguages.Children.Add(new Border
            {
                Style = (Style)FindResource("Card"),
                Margin = new Thickness(0, 0, 0, 8),
                Child = LanguageEditor(i)
            });
        }

        // With only the main language, the extras area shows a hint instead of staying empty.
        if (app.Settings.Languages.Count == 1)
        {
            ExtraLanguages.Children.Add(new TextBlock
            {
                Style = (Style)FindResource("Secondary"),
                Text = "Add another language to give it its own shortcuts, for example one for English and one for German."
            });
        }

        // The cap counts the main language plus Catalog.MaxExtraLanguages extras. For example,
        // with a maximum of 3 extras the button is disabled once 4 languages exist.
        AddLanguageButton.IsEnabled = app.Settings.Languages.Count < Catalog.MaxExtraLanguages + 1;
        RefreshShortcutWarnings();
    }

    private UIElement LanguageEditor(int index)
    {
        // The editor holds this entry by reference, and its handlers change it in place.
        var entry = app.Settings.Languages[index];
        var stack = new StackPanel();

        var header = new Grid();
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var label = new TextBlock
        {
            Text = index == 0 ? "Main language" : "Language",
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            Width = 120
        };
        var combo = new ComboBox { Width = 240, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        foreach (var language in Catalog.Languages)
        {
            combo.Items.Add(language);
        }

        // The initial selection is set before the handler is attached, so filling the box does not
        // trigger a save.
        combo.SelectedItem = entry.Language;
        combo.SelectionChanged += (_, _) =>
        {
            // Ignores a re-selection of the language already stored.
            if (combo.SelectedItem is not string language || language == entry.Language)
            {
                return;
            }

            entry.Language = language;
            app.SaveSettings();
            RefreshShortcutWarnings();
        };
        Grid.SetColumn(combo, 1);
        header.Children.Add(label);
        header.Children.Add(combo);

        // Only added languages can be removed; the main language always stays.
        if (index > 0)
        {
            var remove = new Button
            {
                Content = new TextBlock { Text = "\uE74D", FontFamily = (System.Windows.Media.FontFamily)FindResource("IconFont") },
                ToolTip = "Remove this language",
                Padding = new Thickness(8, 5, 8, 5)
            };
            remove.Click += (_, _) =>
            {
                // Removes by reference, then rebuilds because later entries shift down one index.
                app.Settings.Languages.Remove(entry);
                app.SaveSettings();
                LoadLanguages();
            };
            Grid.SetColumn(remove, 2);
            header.Children.Add(remove);
        }

        stack.Children.Add(header);

        var shortcuts = new WrapPanel { Margin = new Thickness(120, 12, 0, 0) };
        shortcuts.Children.Add(ShortcutEditor("Casual", entry, Tone.Casual));
        shortcuts.Children.Add(ShortcutEditor("Formal", entry, Tone.Formal));
        stack.Children.Add(shortcuts);
        return stack;
    }

    private UIElement ShortcutEditor(string title, LanguageEntry entry, Tone tone)
    {
        // The box starts with the slot's stored shortcut.
        var box = new ShortcutBox(tone == Tone.Casual ? entry.Casual : entry.Formal);
        box.Recorded += shortcut =>
        {
            // The same shortcut can't serve two slots.
            var clash = app.Settings.Languages
                .SelectMany(l => new[]
                {
                    (Lang: l, Tone: Tone.Casual, Shortcut: l.Casual),
                    (Lang: l, Tone: Tone.Formal, Shortcut: l.Formal)
                })
                .FirstOrDefault(x => (!ReferenceEquals(x.Lang, entry) || x.Tone != tone) && x.Shortcut == shortcut);
            // A default tuple has a null Lang, so a non-null Lang means a clash was found. The box
            // is then reset to the stored shortcut and nothing is saved.
            if (clash.Lang is not null)
            {
                box.SetShortcut(tone == Tone.Casual ? entry.Casual : entry.Formal);
                ShowWarning($"{shortcut.Display} is already the {clash.Tone.ToString().ToLowerInvariant()} shortcut for {clash.Lang.Language}.");
                return;
            }

            if (tone == Tone.Casual)
            {
                entry.Casual = shortcut;
            }
            else
            {
                entry.Formal = shortcut;
            }

            app.SaveSettings();
            // Refreshes warnings after saving, so they describe the shortcut just stored.
            RefreshShortcutWarnings();
        };

        var stack = new StackPanel { Margin = new Thickness(0, 0, 24, 0) };
        stack.Children.Add(new TextBlock { Text = title, Style = (Style)FindResource("Secondary"), FontSize = 12, Margin = new Thickness(0, 0, 0, 4) });
        stack.Children.Add(box);
        return stack;
    }

    private void AddLanguage_Click(object sender, RoutedEventArgs e)
    {
        // Picks the first catalog language not yet configured, and does nothing once every
        // language is in use.
        var used = app.Settings.Languages.Select(l => l.Language).ToHashSet();
        var language = Catalog.Languages.FirstOrDefault(l => !used.Contains(l));
        if (language is null)
        {
            return;
        }

        // Collects the shortcuts of every current slot. The new language gets the first extra key
        // whose Win+Alt combination is free, or the first key if all are taken. Its formal
        // shortcut is the same key with Shift added.
        var taken = app.Slots().Select(s => s.Shortcut).ToHashSet();
        // A shortcut for this new language that isn't in use, if any.
        var key = ExtraKeys.FirstOrDefault(k => !taken.Contains(new Shortcut(Mods.Alt | Mods.Win, k)), ExtraKeys[0]);
        app.Settings.Languages.Add(new LanguageEntry
        {
            Language = language,
            Casual = new Shortcut(Mods.Alt | Mods.Win, key),
            Formal = new Shortcut(Mods.Alt | Mods.Shift | Mods.Win, key)
        });
        app.SaveSettings();
        LoadLanguages();
    }

    /// <summary>
    /// Builds one message from two kinds of warning: slots that app.Hotkeys lists as failed, and
    /// shortcuts that UsesAltGr flags.
    /// </summary>
    private void RefreshShortcutWarnings()
    {
        var warnings = new List<string>();
        foreach (var slot in app.Hotkeys.Failed)
        {
            warnings.Add($"{slot.Shortcut.Display} ({slot.Language}, {slot.Tone.ToString().ToLowerInvariant()}) is already used by Windows or another app. Pick a different one.");
        }

        foreach (var slot in app.Slots().Where(s => s.Shortcut.UsesAltGr))
        {
            warnings.Add($"{slot.Shortcut.Display} uses Ctrl + Alt, which is AltGr on many keyboards: it can stop you typing characters like € or ę.");
        }

        // Null hides the warning line. Clash messages share this line, so the next refresh
        // replaces them.
        ShowWarning(warnings.Count == 0 ? null : string.Join("\n", warnings));
    }

    private void ShowWarning(string? text)
    {
        ShortcutWarning.Text = text ?? "";
        ShortcutWarning.Visibility = text is null ? Visibility.Collapsed : Visibility.Visible;
    }

    // --- Writing ---

    private void LoadWriting()
    {
        // The loading flag keeps the TextChanged and Checked handlers fired by these assignments
        // from saving.
        loading = true;
        Instructions.Text = app.Settings.CustomInstructions;
        NoDashes.IsChecked = app.Settings.NoDashes;
        loading = false;
        // Set after loading because TextChanged also updates the counter, including while loading.
        InstructionsCount.Text = $"{Instructions.Text.Length} / {Catalog.MaxCustomInstructions} characters";
    }

    private void Instructions_TextChanged(object sender, TextChangedEventArgs e)
    {
        InstructionsCount.Text = $"{Instructions.Text.Length} / {Catalog.MaxCustomInstructions} characters";
        if (loading)
        {
            return;
        }

        // Wait until typing pauses before saving.
        instructionsSave.Stop();
        instructionsSave.Start();
    }

    /// <summary>
    /// Leaving the box saves at once instead of waiting for the timer.
    /// </summary>
    private void Instructions_LostFocus(object sender, RoutedEventArgs e) => SaveInstructions();

    private void SaveInstructions()
    {
        // Stopping the timer first keeps a pending tick from saving again. Unchanged text skips
        // the write altogether.
        instructionsSave.Stop();
        if (app.Settings.CustomInstructions == Instructions.Text)
        {
            return;
        }

        app.Settings.CustomInstructions = Instructions.Text;
        app.SaveSettings();
    }

    private void NoDashes_Changed(object sender, RoutedEventArgs e)
    {
        if (loading)
        {
            return;
        }

        // IsChecked is nullable, and only true turns the option on.
        app.Settings.NoDashes = NoDashes.IsChecked == true;
        app.SaveSettings();
    }

    // --- Model ---

    private void LoadModel()
    {
        loading = true;
        // CanRewrite decides whether the provider and model can be chosen. Without it the boxes
        // are shown but disabled, and the usage card is hidden.
        var paid = app.License.State.CanRewrite;
        ModelIntro.Text = paid
            ? "Pick who runs your rewrites. Every model handles every language; if one is slow, try another."
            : "Picked for you: a fast model that's good at rewriting. Once your free trial starts, you can choose the model here.";
        ProviderBox.Items.Clear();
        foreach (var provider in Catalog.Providers)
        {
            ProviderBox.Items.Add(new ComboBoxItem { Content = Catalog.Name(provider), Tag = provider });
        }

        // First throws if the saved provider is not in Catalog.Providers.
        ProviderBox.SelectedItem = ProviderBox.Items.Cast<ComboBoxItem>().First(i => (Provider)i.Tag == app.Settings.Provider);
        FillModels();

        ProviderBox.IsEnabled = ModelBox.IsEnabled = paid;
        UsageCard.Visibility = paid ? Visibility.Visible : Visibility.Collapsed;
        // N0 adds group separators with no decimals, so 12345 words shows as 12,345 under an
        // English culture.
        UsageText.Text = $"{app.Usage.WordsLeftToday:N0} of {Catalog.DailyWordLimit:N0} words left today. They come back {app.Usage.ResetDescription}.";
        loading = false;
    }

    private void FillModels()
    {
        ModelBox.Items.Clear();
        foreach (var model in Catalog.Models(app.Settings.Provider))
        {
            // The text shows the id followed by its note in lower case; Tag keeps the bare id used
            // for matching.
            ModelBox.Items.Add(new ComboBoxItem { Content = model.Id + "  (" + model.Note.ToLowerInvariant() + ")", Tag = model.Id });
        }

        // Selects the item whose id equals app.Settings.ModelId; First throws if the current
        // provider lists no such model.
        ModelBox.SelectedItem = ModelBox.Items.Cast<ComboBoxItem>().First(i => (string)i.Tag == app.Settings.ModelId);
    }

    private void Provider_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Skips changes made while loading and a cleared selection.
        if (loading || ProviderBox.SelectedItem is not ComboBoxItem { Tag: Provider provider })
        {
            return;
        }

        app.Settings.Provider = provider;
        // Clears the stored model choice whenever the provider changes.
        app.Settings.Model = null;
        app.SaveSettings();
        // Loading is raised around FillModels so the selection it sets does not run Model_Changed
        // and save again.
        loading = true;
        FillModels();
        loading = false;
    }

    private void Model_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (loading || ModelBox.SelectedItem is not ComboBoxItem { Tag: string model })
        {
            return;
        }

        app.Settings.Model = model;
        app.SaveSettings();
    }

    // --- General ---

    private void LoadGeneral()
    {
        loading = true;
        // The checkbox reads the system setting rather than the stored setting, so it shows what
        // is actually in effect.
        LaunchAtLogin.IsChecked = SystemIntegration.LaunchAtLogin;
        AutoUpdate.IsChecked = app.Settings.CheckForUpdates;
        loading = false;
        VersionText.Text = "AI Grammatic " + app.Updates.CurrentVersion;
        OnUpdatesChanged();
    }

    private void LaunchAtLogin_Changed(object sender, RoutedEventArgs e)
    {
        if (loading)
        {
            return;
        }

        // Writes the choice both to the system and to the stored settings.
        SystemIntegration.LaunchAtLogin = LaunchAtLogin.IsChecked == true;
        app.Settings.LaunchAtLogin = LaunchAtLogin.IsChecked == true;
        app.Settings.LaunchAtLoginOffered = true; // a choice counts as having been asked
        app.SaveSettings();
    }

    private void AutoUpdate_Changed(object sender, RoutedEventArgs e)
    {
        if (loading)
        {
            return;
        }

        app.Settings.CheckForUpdates = AutoUpdate.IsChecked == true;
        app.SaveSettings();
    }

    private async void CheckUpdates_Click(object sender, RoutedEventArgs e)
    {
        // The button is disabled during the check. The status line first shows a waiting text,
        // then whatever text CheckAsync returns.
        CheckUpdatesButton.IsEnabled = false;
        UpdateStatus.Visibility = Visibility.Visible;
        UpdateStatus.Text = "Checking…";
        UpdateStatus.Text = await app.Updates.CheckAsync();
        CheckUpdatesButton.IsEnabled = true;
    }

    private void OnUpdatesChanged()
    {
        // BeginInvoke queues the work onto this window's dispatcher, so the controls are touched
        // on their own thread whichever thread raises Changed.
        Dispatcher.BeginInvoke(() =>
        {
            var version = app.Updates.ReadyVersion;
            // The restart button is hidden while no update version is ready.
            RestartToUpdateButton.Visibility = version is null ? Visibility.Collapsed : Visibility.Visible;
            RestartToUpdateButton.Content = "Restart to Update to " + version;
        });
    }

    private void RestartToUpdate_Click(object sender, RoutedEventArgs e) => app.Updates.RestartToUpdate();

    private void SetupGuide_Click(object sender, RoutedEventArgs e) => OnboardingWindow.Present(0);

    private void Support_Click(object sender, RoutedEventArgs e) => PlanWindow.OpenUrl("mailto:support@app-site.example?subject=AI%20Grammatic%20for%20Windows");

    private void Logs_Click(object sender, RoutedEventArgs e)
    {
        // Creates the log folder first so Explorer has a folder to open.
        System.IO.Directory.CreateDirectory(Log.Folder);
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"\"{Log.Folder}\"") { UseShellExecute = true });
    }

    // --- License ---

    // Refresh the license and model pages when the license state changes while the window is open.
    private void OnLicenseChanged()
    {
        // Both reloads run together on the dispatcher, so the license page and the model page's
        // enabled state stay in step.
        Dispatcher.BeginInvoke(() =>
        {
            LoadLicense();
            LoadModel();
        });
    }

    private void LoadLicense()
    {
        // Every part of the page below is derived from this one state read.
        var state = app.License.State;
        LicenseStatus.Text = state.StatusText;
        (LicenseGlyph.Text, LicenseGlyph.Foreground) = state.Kind switch
        {
            PlanKind.Premium or PlanKind.Pro => ("\uE930", (System.Windows.Media.Brush)FindResource("SuccessBrush")),
            PlanKind.Expired => ("\uE7BA", (System.Windows.Media.Brush)FindResource("WarningBrush")),
            _ => ("\uE946", (System.Windows.Media.Brush)FindResource("BrandBrush"))
        };
        // Premium and any kind not listed fall into the last arm, which names the trial end date
        // when one is set.
        LicenseDetail.Text = state.Kind switch
        {
            PlanKind.None => "AI Grammatic needs a subscription to rewrite. The first 7 days are free: cancel before they end and you pay nothing.",
            PlanKind.Expired => "AI Grammatic needs a subscription to rewrite. Renew to keep going; your settings and shortcuts are all still here.",
            PlanKind.Pro => "Pro is active.",
            _ => state.TrialEndsAt is { } end
                ? $"Everything is included until {LicenseRules.ShortDate(end)}. We'll email you 3 days before your free trial ends."
                : "50,000 words a day, every language, no API key needed."
        };
        // Only an expired plan shows Renew; every other kind shows the trial label.
        TrialButton.Content = state.Kind == PlanKind.Expired ? "Renew" : "Start Free Trial";

        // NoLicensePanel shows whenever rewriting isn't allowed. ActivePanel needs both rewriting
        // allowed and a stored key, so neither panel shows when rewriting is allowed without a
        // key.
        NoLicensePanel.Visibility = state.CanRewrite ? Visibility.Collapsed : Visibility.Visible;
        ActivePanel.Visibility = state.CanRewrite && app.License.Key is not null ? Visibility.Visible : Visibility.Collapsed;
        if (state.CanRewrite)
        {
            // Clears any activation message or move offer left over once rewriting is allowed.
            LicenseMessage.Visibility = MoveHereButton.Visibility = Visibility.Collapsed;
        }

        // Started without awaiting, so the invite card fills in whenever the request returns.
        LoadInvite();
    }

    private async System.Threading.Tasks.Task LoadInvite()
    {
        // Without a stored key there is no invite to fetch, and the card is hidden.
        if (app.License.Key is null)
        {
            InviteCard.Visibility = Visibility.Collapsed;
            return;
        }

        // A null invite hides the card and leaves the previous link and stats text in place.
        invite = await app.License.GetInviteAsync();
        InviteCard.Visibility = invite is null ? Visibility.Collapsed : Visibility.Visible;
        if (invite is null)
        {
            return;
        }

        InviteLink.Text = invite.Link;
        // The stats line is optional and is hidden when absent.
        InviteStats.Text = invite.StatsLine ?? "";
        InviteStats.Visibility = invite.StatsLine is null ? Visibility.Collapsed : Visibility.Visible;
    }

    private void Trial_Click(object sender, RoutedEventArgs e) => PlanWindow.OpenUrl("https://app-site.example/pricing");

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
        // Returns on a blank key and while an earlier activation is still running, since the
        // button stays disabled during it. This covers the button, the Enter key and Present
        // alike.
        if (string.IsNullOrWhiteSpace(key) || !ActivateButton.IsEnabled)
        {
            return;
        }

        var current = app.License.Key;
        // Asks for confirmation only when a different key, compared after trimming, would replace
        // one that currently allows rewriting.
        if (current is not null && current != key.Trim() && app.License.State.CanRewrite)
        {
            var replace = MessageBox.Show(this,
                "AI Grammatic already has a license on this PC. The new key replaces it here.",
                "Use the new license key?", MessageBoxButton.OKCancel, MessageBoxImage.Question);
            if (replace != MessageBoxResult.OK)
            {
                return;
            }
        }

        // Disabling the button marks activation as running, which is what the guard at the top
        // checks.
        ActivateButton.IsEnabled = false;
        ActivateButton.Content = "Checking…";
        MoveHereButton.Visibility = Visibility.Collapsed;
        var result = await app.License.ActivateAsync(key);
        ActivateButton.IsEnabled = true;
        ActivateButton.Content = "Activate";

        // Success, a device conflict and any other failure each get their own message; only a
        // conflict offers to move the license.
        if (result.Ok)
        {
            ShowLicenseMessage("Activated. AI Grammatic is ready.", error: false);
        }
        else if (result.Outcome == ActivationOutcome.DeviceConflict)
        {
            ShowLicenseMessage("This license is active on another PC. A license works on one PC and one Mac at a time; you can move it here.", error: true);
            MoveHereButton.Visibility = Visibility.Visible;
        }
        else
        {
            ShowLicenseMessage(result.Message, error: true);
        }
    }

    private async void MoveHere_Click(object sender, RoutedEventArgs e)
    {
        MoveHereButton.IsEnabled = false;
        // The transfer uses whatever key is currently in the key box.
        var result = await app.License.RequestTransferAsync(KeyInput.Text);
        MoveHereButton.IsEnabled = true;
        // ActivateNow runs activation again with the same key. EmailSent reports success text. Any
        // other outcome shows its message as an error.
        switch (result.Outcome)
        {
            case TransferOutcome.ActivateNow:
                MoveHereButton.Visibility = Visibility.Collapsed;
                ActivateKey(KeyInput.Text); // now that it's free, this succeeds
                break;
            case TransferOutcome.EmailSent:
                MoveHereButton.Visibility = Visibility.Collapsed;
                ShowLicenseMessage(result.Message, error: false);
                break;
            default:
                ShowLicenseMessage(result.Message, error: true);
                break;
        }
    }

    private void ShowLicenseMessage(string text, bool error)
    {
        LicenseMessage.Text = text;
        // Errors use ErrorBrush at full opacity; other messages use the window's foreground,
        // dimmed to 0.8.
        LicenseMessage.Foreground = error ? (System.Windows.Media.Brush)FindResource("ErrorBrush") : Foreground;
        LicenseMessage.Opacity = error ? 1 : 0.8;
        LicenseMessage.Visibility = Visibility.Visible;
    }

    private void ManageSubscription_Click(object sender, RoutedEventArgs e) => PlanWindow.OpenUrl("https://app-site.example/billing");

    private void CopyKey_Click(object sender, RoutedEventArgs e)
    {
        // The label changes to Copied only when a key exists and the clipboard write succeeded.
        if (app.License.Key is { } key && TrySetClipboard(key))
        {
            CopyKeyButton.Content = "Copied";
        }
    }

    private async void Deactivate_Click(object sender, RoutedEventArgs e)
    {
        var confirm = MessageBox.Show(this,
            "AI Grammatic stops rewriting on this PC. You can then activate the same key on another PC, or here again later. Your subscription doesn't change.",
            "Deactivate the license on this PC?", MessageBoxButton.OKCancel, MessageBoxImage.Question);
        if (confirm != MessageBoxResult.OK)
        {
            return;
        }

        // ReleaseAsync reports success and an error text; the error line is shown only on failure.
        var (ok, error) = await app.License.ReleaseAsync();
        ActiveError.Text = error;
        ActiveError.Visibility = ok ? Visibility.Collapsed : Visibility.Visible;
    }

    private void CopyInvite_Click(object sender, RoutedEventArgs e)
    {
        // Uses the invite from the last LoadInvite; nothing happens before one has loaded.
        if (invite is not null && TrySetClipboard(invite.Link))
        {
            CopyInviteButton.Content = "Copied";
        }
    }

    /// <summary>
    /// Clipboard.SetText can throw, for example when another process holds the clipboard open. The
    /// failure is logged and returned as false, so callers leave their button text unchanged.
    /// </summary>
    private static bool TrySetClipboard(string text)
    {
        try
        {
            Clipboard.SetText(text);
            return true;
        }
        catch (Exception ex)
        {
            Log.Error("copy to clipboard", ex);
            return false;
        }
    }
}
