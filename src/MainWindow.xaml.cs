using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace NfsmwLauncher;

// The launcher window: account, key bindings, files, self-update and PLAY. The checkboxes are bound
// to the launcher settings, which are the window's DataContext.
public partial class MainWindow : Window
{
    private const string KeySection = "keyboard.";

    private readonly LauncherSettings _settings;
    private readonly GameSettings _game = GameSettings.Load(LauncherSettings.SettingsToml);
    private readonly Dictionary<string, Button> _keyButtons = new();
    private UpdateInfo? _update;
    // The binding waiting for a key press, if any.
    private (string key, string def)? _waiting;

    public MainWindow() : this(LauncherSettings.Load()) { }

    // A language change hands the settings on, so a token held only in memory (no "remember me")
    // survives the fresh window.
    private MainWindow(LauncherSettings settings)
    {
        _settings = settings;
        L.Lang = _settings.Language.Length > 0 ? _settings.Language : L.DefaultLang;
        InitializeComponent();
        L.Apply(this);
        DataContext = _settings;

        LanguageBox.ItemsSource = L.Languages;
        LanguageBox.SelectedItem = L.Languages.FirstOrDefault(l => l.Code == L.Lang);
        LanguageBox.SelectionChanged += OnLanguageChanged;

        foreach (var (key, label, def) in Keybind.All)
        {
            var button = new Button { Width = 140, Padding = new Thickness(4, 1, 4, 1), Tag = (key, def) };
            button.Click += OnBindClick;
            _keyButtons[key] = button;
            var row = new DockPanel { Margin = new Thickness(0, 1, 0, 1) };
            DockPanel.SetDock(button, Dock.Right);
            row.Children.Add(button);
            row.Children.Add(new TextBlock { Text = L.T(label), VerticalAlignment = VerticalAlignment.Center });
            KeyRows.Children.Add(row);
        }
        ShowKeys();

        GameFilesText.Text = Directory.Exists(LauncherSettings.GameFolder)
            ? L.T("✓ Installed in the data folder.")
            : L.T("Not installed yet: press PLAY and the game asks for your copy.");
        ShowAccount();
        ShowStatus();
    }

    // A failed save keeps the setting for this session only, as App does at launch.
    private void SaveSettings()
    {
        try { _settings.Save(); } catch { }
    }

    private void OnSettingChanged(object sender, RoutedEventArgs e) => SaveSettings();

    // ---- language ------------------------------------------------------------

    private void OnLanguageChanged(object sender, SelectionChangedEventArgs e)
    {
        if (LanguageBox.SelectedItem is not L.Language lang || lang.Code == L.Lang) return;
        _settings.Language = lang.Code;
        SaveSettings();
        // Apply translates only from English, so a fresh window takes this one's place.
        new MainWindow(_settings).Show();
        Close();
    }

    // ---- self-update ---------------------------------------------------------

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        _update = await Updater.CheckAsync();
        if (_update is null) return;
        UpdateTitle.Text = L.F("New launcher version: v{0}", _update.Version);
        UpdateNotes.Text = _update.NotesFor(L.Lang);
        UpdateNowButton.Visibility = _update.CanInstall ? Visibility.Visible : Visibility.Collapsed;
        DownloadButton.Visibility = _update.CanInstall ? Visibility.Collapsed : Visibility.Visible;
        UpdateBanner.Visibility = Visibility.Visible;
    }

    private async void OnUpdateNow(object sender, RoutedEventArgs e)
    {
        UpdateNowButton.IsEnabled = LaterButton.IsEnabled = false;
        try
        {
            var dir = await Updater.DownloadAsync(_update!,
                new Progress<int>(p => UpdateStatus.Text = L.F("Downloading… {0}%", p)));
            UpdateStatus.Text = L.T("Installing the update. The launcher will open again in a moment.");
            Updater.InstallAndRestart(dir);
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            UpdateStatus.Text = L.T("The update could not be downloaded:") + " " + ex.Message;
            UpdateNowButton.IsEnabled = LaterButton.IsEnabled = true;
        }
    }

    private void OnDownload(object sender, RoutedEventArgs e) =>
        Process.Start(new ProcessStartInfo(_update!.Url) { UseShellExecute = true });

    private void OnLater(object sender, RoutedEventArgs e) => UpdateBanner.Visibility = Visibility.Collapsed;

    // ---- online account ------------------------------------------------------

    private void ShowAccount()
    {
        var signedIn = _settings.AccountToken.Length > 0;
        SignedOutPanel.Visibility = signedIn ? Visibility.Collapsed : Visibility.Visible;
        SignedInPanel.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
        AccountNameText.Text = _settings.AccountName;
        CountryText.Text = string.IsNullOrEmpty(_settings.AccountCountry) ? "" : L.F("Country: {0}", _settings.AccountCountry);
    }

    private async void OnSignIn(object sender, RoutedEventArgs e)
    {
        var name = UserBox.Text.Trim();
        if (name.Length == 0 || PassBox.Password.Length == 0)
        {
            OnlineMessage.Text = L.T("Enter your username and password.");
            return;
        }
        OnlineMessage.Text = L.T("Signing in…");
        SignInButton.IsEnabled = false;
        try
        {
            _settings.SetAccount(await OnlineAccount.SignIn(name, PassBox.Password));
            SaveSettings();
            PassBox.Clear();
            ShowAccount();
            OnlineMessage.Text = L.T("✓ Signed in. Press PLAY and pick Xbox LIVE in the game's main menu.");
        }
        catch (OnlineLoginException ex)
        {
            OnlineMessage.Text = ex.Message;
        }
        finally
        {
            SignInButton.IsEnabled = true;
        }
    }

    private void ClearAccount()
    {
        _settings.AccountToken = "";
        _settings.AccountName = "";
        _settings.AccountCountry = "";
        SaveSettings();
        ShowAccount();
    }

    private void OnSignOut(object sender, RoutedEventArgs e)
    {
        ClearAccount();
        OnlineMessage.Text = L.T("Signed out. The game will start offline.");
    }

    // ---- key bindings --------------------------------------------------------

    private void ShowKey(string key, string def) => _keyButtons[key].Content = _game.Get(KeySection + key, def);

    private void ShowKeys()
    {
        foreach (var (key, _, def) in Keybind.All) ShowKey(key, def);
    }

    private void OnBindClick(object sender, RoutedEventArgs e)
    {
        if (_waiting is { } old) ShowKey(old.key, old.def);
        var button = (Button)sender;
        _waiting = ((string, string))button.Tag;
        button.Content = L.T("press a key…");
        KeyHint.Text = L.T("Press a key. Esc cancels, Delete clears.");
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (_waiting is not { } bind) return;
        e.Handled = true;
        // Alt and Alt+key arrive as Key.System.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        string? name;
        if (key == Key.Escape) name = null;
        else if (key == Key.Delete) name = "";
        else if ((name = Keybind.ToGameName(key)) is null)
        {
            KeyHint.Text = L.F("{0} can't be bound. Try another key.", key);
            return;
        }
        _waiting = null;
        KeyHint.Text = "";
        if (name is null) { ShowKey(bind.key, bind.def); return; }
        StoreKeys(new[] { (bind.key, name) });
        _keyButtons[bind.key].Content = name;
    }

    private void OnResetKeys(object sender, RoutedEventArgs e)
    {
        _waiting = null;
        KeyHint.Text = "";
        StoreKeys(Keybind.All.Select(k => (k.key, k.def)));
        ShowKeys();
    }

    private void StoreKeys(IEnumerable<(string key, string name)> keys)
    {
        foreach (var (key, name) in keys) _game.SetString(KeySection + key, name);
        try { _game.Save(); }
        catch (Exception ex) { KeyHint.Text = ex.Message; }
    }

    // ---- files ---------------------------------------------------------------

    private static void OpenFolder(string dir)
    {
        Directory.CreateDirectory(dir);
        Process.Start("explorer.exe", new[] { Path.TrimEndingDirectorySeparator(dir) });
    }

    private void OnOpenGameFolder(object sender, RoutedEventArgs e) => OpenFolder(LauncherSettings.Dir);

    private void OnOpenLogs(object sender, RoutedEventArgs e) => OpenFolder(LauncherSettings.LogsDir);

    // ---- play ----------------------------------------------------------------

    private void ShowStatus() =>
        StatusText.Text = !File.Exists(LauncherSettings.GameExe)
            ? L.T("SpeedBreaker.exe is missing. Put the launcher in the game folder.")
            : Directory.Exists(LauncherSettings.GameFolder) ? L.T("Ready") : L.T("Ready (the first start installs the game)");

    // What App.TryStartGame does for --play, with the window answering the player.
    private async void OnPlay(object sender, RoutedEventArgs e)
    {
        PlayButton.IsEnabled = false;
        try
        {
            OnlineIdentity? identity = null;
            if (_settings.PlayOnline && !string.IsNullOrEmpty(_settings.AccountToken))
            {
                StatusText.Text = L.T("Connecting to SYRELIO.Online…");
                try
                {
                    identity = await OnlineAccount.Refresh(_settings.AccountToken);
                    _settings.SetAccount(identity);
                    SaveSettings();
                }
                catch (OnlineLoginException ex) when (ex.SignedOut)
                {
                    ClearAccount();
                    Tabs.SelectedItem = OnlineTab;
                    OnlineMessage.Text = ex.Message;
                    return;
                }
                catch (OnlineLoginException ex)
                {
                    if (MessageBox.Show(this, ex.Message + "\n\n" + L.T("Start the game offline instead?"), "",
                            MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                        return;
                }
            }

            try
            {
                using var process = Process.Start(_settings.StartInfo(identity));
                if (process != null)
                {
                    // Only --play returns to the desktop: here the launcher comes back when the game closes.
                    Hide();
                    await process.WaitForExitAsync();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, L.T("Could not start the game:") + "\n" + ex.Message);
            }
            finally
            {
                Show();
            }
        }
        finally
        {
            PlayButton.IsEnabled = true;
            ShowStatus();
        }
    }
}
