/*
 * Runs the whole desktop client from one window. It restores or creates a session, then shows one
 * of three panels: a sign-in panel, a subscription panel for accounts without active access, or a
 * dashboard with a filterable server list, a map preview and VPN controls. The auth service, API
 * client and catalog service share one token store and one HttpClient. Connect, disconnect and
 * status commands go to a separate VPN service client, and every reply passes through
 * ApplyVpnResponse into the status text, the tray icon and the saved resume state. A two-second
 * timer polls status while signed in and is paused during a connect. Closing the window only hides
 * it to the tray, unless the tray's exit path has set allowWindowClose first.
 */
namespace DravoRio.App;

using DravoRio.App.Services;
using DravoRio.App.Converters;
using DravoRio.Core.Api;
using DravoRio.Core.Auth;
using DravoRio.Core.Catalog;
using DravoRio.Core.Ipc;
using DravoRio.Shared.Models;
using DravoRio.Shared.Contracts;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.UI.Windowing;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;

public sealed partial class MainWindow : Window
{
    private readonly CredentialVaultTokenStore tokenStore = new();
    private readonly DravoRioApiClient api;
    private readonly AuthService auth;
    private readonly ServerCatalogService catalog;
    private readonly VpnServiceClient vpnService = new();
    private readonly DispatcherTimer statusTimer = new() { Interval = TimeSpan.FromSeconds(2) };
    /// <summary>
    /// Holds the one shared credentials request. It is started after sign-in and kept after it
    /// succeeds, so every later connect reuses the same result. It is cleared when the request
    /// fails, so the next connect asks again, and it is set to null on sign-out or account
    /// deletion.
    /// </summary>
    private Task<VpnCredentials>? vpnCredentialsWarmup;
    private readonly StartupManager startupManager = new();
    private readonly UserPreferencesStore preferences = new();
    private TrayIconService? trayIcon;
    private VpnServer? detailServer;
    /// <summary>
    /// Set when the map could not be shown. The next server selection then reassigns the WebView
    /// source even when the address is unchanged, which retries the load.
    /// </summary>
    private bool mapLoadFailed;
    /// <summary>
    /// Becomes true only after the WebView2 core exists with its own data folder. Until then,
    /// server details show the unavailable panel instead of navigating.
    /// </summary>
    private bool mapReady;
    /// <summary>
    /// Id of the last navigation allowed into the map view. Completion events that carry any other
    /// id belong to superseded navigations and are ignored.
    /// </summary>
    private ulong activeMapNavigationId;
    /// <summary>
    /// With three attempts and this wait between them, a resume started by Windows waits twice, at
    /// least twenty seconds in total plus the time of the connects themselves, before the last
    /// failure is reported.
    /// </summary>
    private static readonly TimeSpan StartupReconnectRetryDelay = TimeSpan.FromSeconds(10);
    private const int StartupReconnectAttempts = 3;
    /// <summary>
    /// Guards the one-time session restore, because the Activated event fires again every time the
    /// window regains focus.
    /// </summary>
    private bool initialized;
    /// <summary>
    /// Read by the AppWindow Closing handler. Only the tray exit sets it, so every other close
    /// request just hides the window.
    /// </summary>
    private bool allowWindowClose;
    /// <summary>
    /// Keeps the hidden-to-tray notification to one showing per run of the window.
    /// </summary>
    private bool hiddenNoticeShown;
    /// <summary>
    /// While true, the toggle handlers return at once. Values written by code, either at load or
    /// when rolling back a failed change, are then not saved as user choices.
    /// </summary>
    private bool updatingStartupToggles;
    private bool updatingAppearance;
    /// <summary>
    /// Limits automatic resume to one try per window, even though ShowAuthenticatedStateAsync runs
    /// again after each subscription refresh or sign-in.
    /// </summary>
    private bool automaticReconnectAttempted;
    /// <summary>
    /// Email of the account whose trial start was refused with status 409.
    /// ShowInactiveSubscriptionState compares against it.
    /// </summary>
    private string? trialRejectedEmail;
    /// <summary>
    /// Last state painted by ApplyVpnStateAppearance. ApplyVpnResponse reads it before repainting,
    /// to detect the move into Connected and a disconnect that is under way.
    /// </summary>
    private VpnConnectionState currentVpnState = VpnConnectionState.Disconnected;
    private readonly bool startedByWindows;

    public MainWindow(bool startedByWindows = false)
    {
        this.startedByWindows = startedByWindows;
        // Must run before anything below, since every named control used in this constructor is
        // created here.
        this.InitializeComponent();
        this.AppWindow.Resize(new Windows.Graphics.SizeInt32(1280, 800));
        ApplyTitleBarTheme();
        // The status brush is looked up per theme, so on a theme change both the title bar and the
        // status colors are reapplied; otherwise they would keep the old theme's colors.
        this.RootGrid.ActualThemeChanged += (_, _) =>
        {
            ApplyTitleBarTheme();
            ApplyVpnStateAppearance(currentVpnState);
        };

        this.api = new DravoRioApiClient(new HttpClient(), this.tokenStore);
        this.auth = new AuthService(this.api, this.tokenStore);
        this.catalog = new ServerCatalogService(this.api);
        // TryEnqueue posts the text update to this window's dispatcher, so the handler works
        // whichever thread raises the event. For example, 1500 of 12000 loaded shows "Loading
        // servers… 1,500 / 12,000" under an English culture.
        this.catalog.ProgressChanged += (loaded, total) =>
            this.DispatcherQueue.TryEnqueue(() => this.CatalogStatusText.Text = $"Loading servers… {loaded:N0} / {total:N0}");
        // ApplyFilters reads the protocol from the selected item's Tag, so a first item is
        // selected before any filtering happens.
        this.ProtocolCombo.SelectedIndex = 0;
        // The guard keeps the toggle handlers from writing the loaded values straight back to the
        // startup manager and preferences.
        updatingStartupToggles = true;
        StartWithWindowsToggle.IsOn = startupManager.IsEnabled;
        ReconnectOnStartupToggle.IsOn = preferences.ReconnectOnWindowsSignIn;
        updatingStartupToggles = false;
        updatingAppearance = true;
        // The enum value is used directly as the combo index. AppearanceCombo_SelectionChanged
        // maps index 1 to Light, 2 to Dark and anything else to System, so the enum order and the
        // combo order must match.
        AppearanceCombo.SelectedIndex = (int)preferences.Appearance;
        updatingAppearance = false;
        // Applied here directly, because the selection handler returned early under the guard.
        ApplyAppearance(preferences.Appearance);
        this.Activated += this.MainWindow_Activated;
        // The timer only ticks after ShowAuthenticatedStateAsync starts it, so status polling
        // never runs before sign-in.
        this.statusTimer.Tick += async (_, _) => await this.RefreshVpnStatusAsync();
        this.Closed += (_, _) =>
        {
            this.statusTimer.Stop();
            this.trayIcon?.Dispose();
        };

        // If creating the tray icon throws, trayIcon is left null and the close-to-tray handler is
        // not attached, so closing the window closes it normally. Every other tray call uses a
        // null-conditional.
        try
        {
            trayIcon = new TrayIconService(this);
            trayIcon.OpenRequested += (_, _) => ShowWindowFromTray();
            trayIcon.DisconnectRequested += async (_, _) => await DisconnectVpnAsync();
            trayIcon.ExitRequested += async (_, _) => await ExitFromTrayAsync();
            this.AppWindow.Closing += (_, args) =>
            {
                if (allowWindowClose)
                {
                    return;
                }

                // Cancelling the close and hiding keeps the process, the status timer and the VPN
                // state alive in the tray.
                args.Cancel = true;
                this.AppWindow.Hide();
                if (!hiddenNoticeShown)
                {
                    hiddenNoticeShown = true;
                    trayIcon.ShowNotification("DravoRio is still running. Use the tray icon to reopen or disconnect.");
                }
            };
        }
        catch
        {
            this.trayIcon = null;
        }
    }

    private async void MainWindow_Activated(object sender, WindowActivatedEventArgs args)
    {
        if (initialized)
        {
            return;
        }

        // The flag is set before the first await, so an activation that arrives while the restore
        // is still running does not start a second one.
        initialized = true;
        // SetLoading collapses every other panel, so each outcome below must make one of them
        // visible again.
        SetLoading(true, "Restoring your DravoRio session…");
        try
        {
            if (await this.auth.RestoreAsync())
            {
                await this.ShowAuthenticatedStateAsync();
            }
            else
            {
                this.ShowLogin();
            }
        }
        catch (Exception exception)
        {
            // A failed restore is treated as signed out, and the reason is shown on the sign-in
            // panel.
            this.ShowLogin();
            this.AuthErrorText.Text = FriendlyError(exception);
        }
    }

    private async void LoginButton_Click(object sender, RoutedEventArgs e) => await this.AuthenticateAsync(register: false);
    private async void RegisterButton_Click(object sender, RoutedEventArgs e) => await this.AuthenticateAsync(register: true);

    /// <summary>
    /// Only a whitespace email or an empty password is rejected; a password made only of spaces
    /// passes. The confirmation must match only when registering. Because SetLoading hid the
    /// sign-in panel, a failure puts it back with the error text.
    /// </summary>
    private async Task AuthenticateAsync(bool register)
    {
        this.AuthErrorText.Text = string.Empty;
        if (string.IsNullOrWhiteSpace(this.EmailBox.Text) || string.IsNullOrEmpty(this.PasswordBox.Password))
        {
            this.AuthErrorText.Text = "Enter your email and password.";
            return;
        }

        if (register && this.PasswordBox.Password != this.ConfirmPasswordBox.Password)
        {
            this.AuthErrorText.Text = "Passwords do not match.";
            return;
        }

        this.SetLoading(true, register ? "Creating your account…" : "Signing in…");
        try
        {
            if (register)
            {
                await this.auth.RegisterAsync(this.EmailBox.Text, this.PasswordBox.Password);
            }
            else
            {
                await this.auth.LoginAsync(this.EmailBox.Text, this.PasswordBox.Password);
            }

            // Passwords are cleared only after a success. After a failure they stay in the boxes
            // so the user can retry.
            this.PasswordBox.Password = string.Empty;
            this.ConfirmPasswordBox.Password = string.Empty;
            await this.ShowAuthenticatedStateAsync();
        }
        catch (Exception exception)
        {
            this.ShowLogin();
            this.AuthErrorText.Text = FriendlyError(exception);
        }
    }

    private async void ForgotPasswordButton_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(this.EmailBox.Text))
        {
            this.AuthErrorText.Text = "Enter your email address first.";
            return;
        }

        try
        {
            // The success text is the same whether or not the account exists, and any exception
            // shows only a generic failure.
            await this.api.RequestPasswordResetAsync(this.EmailBox.Text);
            this.AuthErrorText.Text = "If this account exists, a reset link has been sent.";
        }
        catch
        {
            this.AuthErrorText.Text = "The reset email could not be sent.";
        }
    }

    private async Task ShowAuthenticatedStateAsync()
    {
        // A null subscription counts as inactive, the same as Active being false.
        if (auth.Subscription?.Active != true)
        {
            ShowInactiveSubscriptionState();
            return;
        }

        this.LoadingPanel.Visibility = Visibility.Collapsed;
        this.LoginPanel.Visibility = Visibility.Collapsed;
        this.SubscriptionPanel.Visibility = Visibility.Collapsed;
        this.DashboardPanel.Visibility = Visibility.Visible;
        ShowSidebarPanel(ServersSidebarPanel);
        ManageSubscriptionButton.Visibility = auth.Subscription.HasStripeBilling ? Visibility.Visible : Visibility.Collapsed;
        this.AccountEmailText.Text = string.IsNullOrWhiteSpace(this.auth.Email) ? "Signed-in account" : this.auth.Email;
        // Example: Plan "Monthly" with ExpiresAt "soon" gives "Monthly\nsoon". With both null, the
        // text becomes "Active subscription\n", which Trim reduces to "Active subscription".
        this.SubscriptionText.Text = ((auth.Subscription.Plan ?? "Active subscription") + "\n" + (auth.Subscription.ExpiresAt ?? string.Empty)).Trim();
        DashboardBillingStatusText.Text = string.Empty;
        DashboardBillingErrorText.Text = string.Empty;
        // The credentials warmup starts before the map and catalog awaits, so it overlaps with
        // them. Resume comes last because it looks up the saved server in the catalog loaded just
        // before it.
        StartVpnCredentialWarmup();
        this.statusTimer.Start();
        await this.InitializeServerMapAsync();
        await this.LoadDashboardAsync(forceRefresh: false);
        await TryResumeLastConnectionAsync();
    }

    private async Task InitializeServerMapAsync()
    {
        // A WebView2 takes its environment only once, so a second run of the setup, after a
        // subscription refresh or a new sign-in, keeps the map that is already initialized.
        if (this.mapReady)
        {
            return;
        }

        try
        {
            var mapDataFolder = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "DravoRio",
                "WebView2");
            System.IO.Directory.CreateDirectory(mapDataFolder);

            var environment = await CoreWebView2Environment.CreateWithOptionsAsync(
                browserExecutableFolder: null,
                userDataFolder: mapDataFolder,
                options: null);
            await ServerMapWebView.EnsureCoreWebView2Async(environment);
            this.mapReady = true;
            this.mapLoadFailed = false;
        }
        catch
        {
            mapReady = false;
            this.ShowMapUnavailable();
        }
    }

    private async Task LoadDashboardAsync(bool forceRefresh)
    {
        CatalogStatusText.Text = "Loading server catalog…";
        try
        {
            // Countries are fetched first, because their summed totals give the catalog load its
            // expected count for progress text. For example, countries with 400 and 600 servers
            // give 1000.
            var countries = await api.GetCountriesAsync();
            await catalog.LoadAsync(forceRefresh, countries.Sum(country => country.Total));
            // The leading "All countries" entry has an empty code, which the country handler
            // treats as no country. Its count is the number of servers actually loaded, not the
            // summed totals.
            CountryCombo.ItemsSource = new[] { new CountryOption(string.Empty, "All countries", catalog.Servers.Count) }
                .Concat(countries)
                .ToArray();
            CountryCombo.SelectedIndex = 0;
            // Called directly, so the list is rebuilt whether or not the index change raises a
            // selection event.
            ApplyFilters();
        }
        catch (Exception exception)
        {
            // Catalog errors only replace the status line; the dashboard stays visible with
            // whatever list it already had.
            CatalogStatusText.Text = FriendlyError(exception);
        }
    }

    private async void CountryCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (CountryCombo.SelectedItem is not CountryOption country)
        {
            return;
        }

        // The old city list is cleared before the await, so any filtering during the fetch sees no
        // city filter.
        CityCombo.ItemsSource = null;
        if (!string.IsNullOrWhiteSpace(country.CountryCode))
        {
            try
            {
                var cities = await api.GetCitiesAsync(country.CountryCode);
                // A later country pick that is already showing its own cities wins over this reply.
                if (!ReferenceEquals(CountryCombo.SelectedItem, country))
                {
                    return;
                }

                // The leading option has an empty City, meaning every city in the country. Its
                // count is the sum of the city totals.
                CityCombo.ItemsSource = new[] { new CityOption(string.Empty, country.CountryCode, country.CountryName, cities.Sum(item => item.Total)) }
                    .Concat(cities)
                    .ToArray();
                CityCombo.SelectedIndex = 0;
            }
            catch (Exception exception)
            {
                CatalogStatusText.Text = FriendlyError(exception);
            }
        }

        // Runs for "All countries", after cities load, after a reply that arrived too late, and
        // after a failed fetch alike.
        ApplyFilters();
    }

    private void Filter_Changed(object sender, SelectionChangedEventArgs e) => ApplyFilters();
    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e) => ApplyFilters();

    private void ApplyFilters()
    {
        // The selection is kept by Id across refiltering. If server "a1" is still in the new list
        // it stays selected; otherwise the first server is chosen, or nothing when the list is
        // empty.
        var previousServerId = (ServerList.SelectedItem as VpnServer)?.Id;
        var servers = catalog.Filter(
            SearchBox.Text,
            (CountryCombo.SelectedItem as CountryOption)?.CountryCode,
            (CityCombo.SelectedItem as CityOption)?.City,
            (ProtocolCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "udp");
        ServerList.ItemsSource = servers;
        ServerList.SelectedItem =
            servers.FirstOrDefault(server => server.Id == previousServerId)
            ?? servers.FirstOrDefault();
        CatalogStatusText.Text = $"Showing {servers.Count:N0} of {catalog.Servers.Count:N0} servers";
    }

    private void AppearanceCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (updatingAppearance)
        {
            return;
        }

        var appearance = AppearanceCombo.SelectedIndex switch
        {
            1 => AppearancePreference.Light,
            2 => AppearancePreference.Dark,
            _ => AppearancePreference.System
        };
        // The choice is saved before it is applied, so the setting holds at the next start even if
        // painting fails.
        preferences.SetAppearance(appearance);
        ApplyAppearance(appearance);
    }

    private void ApplyAppearance(AppearancePreference appearance)
    {
        RootGrid.RequestedTheme = appearance switch
        {
            AppearancePreference.Light => ElementTheme.Light,
            AppearancePreference.Dark => ElementTheme.Dark,
            _ => ElementTheme.Default
        };
    }

    private void ServerList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var selectedServer = ServerList.SelectedItem as VpnServer;
        ShowServerDetails(selectedServer);
        // Connect is possible only while a server is selected.
        ConnectButton.IsEnabled = selectedServer is not null;
    }

    /// <summary>
    /// Records the server in detailServer for Open Map and for navigation completion. It then picks
    /// the first case that applies: no server, no embed address, map not ready, or navigate.
    /// </summary>
    private void ShowServerDetails(VpnServer? server)
    {
        detailServer = server;
        ServerDetailsCard.Visibility = server is null ? Visibility.Collapsed : Visibility.Visible;
        MapCaptionPanel.Visibility = server is null ? Visibility.Collapsed : Visibility.Visible;
        // Opening the map in the browser needs coordinates, whatever state the embedded view is
        // in.
        OpenMapButton.IsEnabled = server?.HasCoordinates == true;

        if (server is null)
        {
            ServerMapWebView.Visibility = Visibility.Collapsed;
            NoMapPanel.Visibility = Visibility.Visible;
            NoMapTitleText.Text = "Select a server";
            NoMapSubtitleText.Text = "Choose any server to view its location and connection details.";
            return;
        }

        MapCountryFlagImage.Source = CountryFlagImageSourceConverter.Create(server.CountryCode);
        MapCaptionText.Text = server.DisplayName;
        MapVerificationText.Text = server.HasCoordinates ? "Geo verified" : "No coordinates available";
        DetailCountryText.Text = server.DisplayCountry;
        DetailCityText.Text = server.DisplayCity;
        DetailRegionText.Text = server.DisplayRegion;
        DetailProtocolText.Text = server.Protocol.ToUpperInvariant();
        DetailHostnameText.Text = string.IsNullOrWhiteSpace(server.Hostname) ? "Unknown" : server.Hostname;
        DetailIpText.Text = string.IsNullOrWhiteSpace(server.Ip) ? "Unknown" : server.Ip;
        DetailCoordinatesText.Text = server.CoordinateLine ?? "Not available";

        // A null result means the server has no valid latitude and longitude, as the panel text
        // below tells the user.
        var mapUri = ServerMapUriBuilder.CreateEmbedUri(server);
        if (mapUri is null)
        {
            ServerMapWebView.Visibility = Visibility.Collapsed;
            NoMapPanel.Visibility = Visibility.Visible;
            NoMapTitleText.Text = "No map preview yet";
            NoMapSubtitleText.Text = "This server does not have valid latitude and longitude coordinates.";
            return;
        }

        if (!mapReady)
        {
            this.ShowMapUnavailable();
            return;
        }

        this.NoMapPanel.Visibility = Visibility.Collapsed;
        this.ServerMapWebView.Visibility = Visibility.Visible;
        // The source is reassigned only after a failure or for a different address, so selecting
        // the same server again after a successful load does not reload the page.
        if (mapLoadFailed || this.ServerMapWebView.Source != mapUri)
        {
            this.mapLoadFailed = false;
            ServerMapWebView.Source = mapUri;
        }
    }

    private void ServerMapWebView_CoreWebView2Initialized(WebView2 sender, CoreWebView2InitializedEventArgs args)
    {
        // A failed WebView2 core setup shows the fallback panel in place of a blank view.
        if (args.Exception is not null)
        {
            ShowMapUnavailable();
        }
    }

    private async void ServerMapWebView_NavigationStarting(WebView2 sender, CoreWebView2NavigationStartingEventArgs args)
    {
        // Addresses that are not absolute URIs are cancelled outright.
        if (!Uri.TryCreate(args.Uri, UriKind.Absolute, out var targetUri))
        {
            args.Cancel = true;
            return;
        }

        // Only the https embed page at that exact host and path, or about: pages, may load inside
        // the view.
        var allowedMapPage =
            (targetUri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                && targetUri.Host.Equals("www.openstreetmap.org", StringComparison.OrdinalIgnoreCase)
                && targetUri.AbsolutePath.Equals("/export/embed.html", StringComparison.OrdinalIgnoreCase))
            || targetUri.Scheme.Equals("about", StringComparison.OrdinalIgnoreCase);

        if (allowedMapPage)
        {
            // Recording the id lets NavigationCompleted ignore events from navigations this one
            // replaced.
            activeMapNavigationId = args.NavigationId;
            return;
        }

        // Every other navigation is cancelled. Only http and https addresses are handed to the
        // default browser, and other schemes are dropped silently.
        args.Cancel = true;
        if (targetUri.Scheme is "https" or "http")
        {
            await Windows.System.Launcher.LaunchUriAsync(targetUri);
        }
    }

    private async void ServerMapWebView_NavigationCompleted(WebView2 sender, CoreWebView2NavigationCompletedEventArgs args)
    {
        // A completion event from a superseded navigation must not change what the panel shows.
        if (args.NavigationId != activeMapNavigationId)
        {
            return;
        }

        if (!args.IsSuccess)
        {
            this.ShowMapUnavailable();
            return;
        }

        this.mapLoadFailed = false;
        // The view is revealed only when the current server has coordinates, so a late success
        // cannot cover the "Select a server" or no-coordinates panel.
        if (detailServer?.HasCoordinates == true)
        {
            this.NoMapPanel.Visibility = Visibility.Collapsed;
            this.ServerMapWebView.Visibility = Visibility.Visible;
        }

        try
        {
            if (sender.CoreWebView2 is not null)
            {
                // The script runs after every successful load, because each navigation replaces
                // the document it changed.
                await sender.CoreWebView2.ExecuteScriptAsync(CleanMapChromeScript);
            }
        }
        catch
        {
            // The remote page can still be viewed without cosmetic widget cleanup.
        }
    }

    /// <summary>
    /// Hides the listed attribution and corner controls in three ways: it adds a CSS rule with
    /// !important, removes the elements already present, and has a MutationObserver remove matching
    /// elements inserted later anywhere in the document.
    /// </summary>
    private const string CleanMapChromeScript = """
        (() => {
            const selectors = [
                '.maplibregl-ctrl-attrib',
                '.maplibregl-ctrl-bottom-left',
                '.maplibregl-ctrl-bottom-right',
                '.leaflet-control-attribution'
            ];

            const removeMapChrome = () => {
                document.querySelectorAll(selectors.join(',')).forEach(element => element.remove());
            };

            const style = document.createElement('style');
            style.textContent = `${selectors.join(',')} { display: none !important; }`;
            document.head.appendChild(style);

            removeMapChrome();
            new MutationObserver(removeMapChrome).observe(document.documentElement, {
                childList: true,
                subtree: true
            });
        })();
        """;

    /// <summary>
    /// Setting mapLoadFailed makes the next ShowServerDetails call reassign the source, which
    /// retries the load.
    /// </summary>
    private void ShowMapUnavailable()
    {
        this.mapLoadFailed = true;
        this.ServerMapWebView.Visibility = Visibility.Collapsed;
        this.NoMapPanel.Visibility = Visibility.Visible;
        this.NoMapTitleText.Text = "Map unavailable";
        this.NoMapSubtitleText.Text = "The VPN dashboard still works. Use Open Map to view this location in your browser.";
    }

    private async void OpenMapButton_Click(object sender, RoutedEventArgs e)
    {
        // detailServer may be null; when the builder returns null, nothing is launched.
        var mapUri = ServerMapUriBuilder.CreateOpenMapUri(detailServer);
        if (mapUri is not null)
        {
            await Windows.System.Launcher.LaunchUriAsync(mapUri);
        }
    }

    private async void ConnectButton_Click(object sender, RoutedEventArgs e)
    {
        // Both a selected server and an active subscription are required; otherwise the click does
        // nothing.
        if (ServerList.SelectedItem is VpnServer server && auth.Subscription?.Active == true)
        {
            await this.ConnectServerAsync(server);
        }
    }

    /// <summary>
    /// Returns true only when the reply succeeds with state Connected; any exception returns false.
    /// With notifyFailure set to false, failures are painted but not pushed as tray notifications,
    /// which is how resume retries stay quiet.
    /// </summary>
    private async Task<bool> ConnectServerAsync(VpnServer server, bool notifyFailure = true)
    {
        SetConnectionBusy(true, "Preparing secure connection…");
        // The status timer is paused while connecting so that a Status poll cannot overwrite the
        // Connecting appearance with a stale state mid-request. The finally block always restarts
        // it, even on failure.
        this.statusTimer.Stop();
        ApplyVpnStateAppearance(VpnConnectionState.Connecting);
        trayIcon?.SetState(VpnConnectionState.Connecting, server.DisplayName, notify: true, sticky: true);
        try
        {
            // Both requests start before either is awaited, so they run together. WhenAll throws
            // if either fails, and the catch below handles that.
            var profileTask = api.GetOpenVpnProfileAsync(server);
            var credentialsTask = GetVpnCredentialsAsync();
            await Task.WhenAll(profileTask, credentialsTask);
            // Reading Result is safe here, because WhenAll has already completed both tasks.
            var credentials = credentialsTask.Result;
            VpnStatusText.Text = "Connecting…";
            var response = await vpnService.SendAsync(new VpnRequest(VpnCommandType.Connect, new ConnectVpnPayload(profileTask.Result, credentials.Username, credentials.Password, server.Id, server.DisplayName)));
            // A success is always notified; a failure is notified only when notifyFailure is set.
            ApplyVpnResponse(response, notify: response.Success || notifyFailure);
            return response.Success && response.State == VpnConnectionState.Connected;
        }
        catch (Exception exception)
        {
            var message = FriendlyError(exception);
            this.VpnErrorText.Text = message;
            ApplyVpnStateAppearance(VpnConnectionState.Failed);
            trayIcon?.SetState(VpnConnectionState.Failed, server.DisplayName, message, notify: notifyFailure, sticky: notifyFailure);
            return false;
        }
        finally
        {
            statusTimer.Start();
            SetConnectionBusy(false, null);
        }
    }

    /// <summary>
    /// Does nothing while a request is already cached. The discarded observer task exists only to
    /// catch the warmup's failure.
    /// </summary>
    private void StartVpnCredentialWarmup()
    {
        if (vpnCredentialsWarmup is not null)
        {
            return;
        }

        var warmup = api.GetVpnCredentialsAsync();
        vpnCredentialsWarmup = warmup;
        _ = ObserveVpnCredentialWarmupAsync(warmup);
    }

    /// <summary>
    /// Observing the failure keeps it from going unhandled. The ReferenceEquals guard keeps a newer
    /// request, started after this one was replaced, from being cleared.
    /// </summary>
    private async Task ObserveVpnCredentialWarmupAsync(Task<VpnCredentials> warmup)
    {
        try
        {
            await warmup;
        }
        catch
        {
            // The foreground connection call will surface the actionable error.
            if (ReferenceEquals(vpnCredentialsWarmup, warmup))
            {
                vpnCredentialsWarmup = null;
            }
        }
    }

    private async Task<VpnCredentials> GetVpnCredentialsAsync()
    {
        // Reuses the cached request, whether it is still running or already finished, and caches a
        // new one when none exists, so concurrent connects share one call.
        var request = vpnCredentialsWarmup ?? api.GetVpnCredentialsAsync();
        vpnCredentialsWarmup = request;

        try
        {
            return await request;
        }
        catch
        {
            // Clearing on failure makes the next connect fetch fresh credentials instead of
            // rethrowing the same error.
            if (ReferenceEquals(vpnCredentialsWarmup, request))
            {
                vpnCredentialsWarmup = null;
            }

            throw;
        }
    }

    private async void DisconnectButton_Click(object sender, RoutedEventArgs e) => await DisconnectVpnAsync();

    /// <summary>
    /// Callers pass showBusy as false when the dashboard is no longer visible, for example after
    /// sign-out.
    /// </summary>
    private async Task DisconnectVpnAsync(bool showBusy = true)
    {
        // The resume target is cleared before the request, so a later sign-in does not reconnect
        // even if this disconnect fails.
        this.preferences.ClearConnectionResume();
        if (showBusy)
        {
            this.SetConnectionBusy(true, "Disconnecting…");
        }

        // Painting Disconnecting first also sets currentVpnState, which ApplyVpnResponse checks
        // before saving a resume target.
        ApplyVpnStateAppearance(VpnConnectionState.Disconnecting);
        trayIcon?.SetState(VpnConnectionState.Disconnecting);
        try
        {
            var response = await vpnService.SendAsync(new VpnRequest(VpnCommandType.Disconnect));
            ApplyVpnResponse(response, notify: true);
        }
        catch (Exception exception)
        {
            var message = FriendlyError(exception);
            this.VpnErrorText.Text = message;
            ApplyVpnStateAppearance(VpnConnectionState.Failed);
            trayIcon?.SetState(VpnConnectionState.Failed, notify: true, notification: message, sticky: true);
        }
        finally
        {
            if (showBusy)
            {
                SetConnectionBusy(false, null);
            }
        }
    }

    /// <summary>
    /// Runs on each timer tick. Any exception paints Failed and raises a non-sticky tray notice,
    /// and each failing tick repeats this until the service answers again.
    /// </summary>
    private async Task RefreshVpnStatusAsync()
    {
        try
        {
            var response = await vpnService.SendAsync(new VpnRequest(VpnCommandType.Status));
            ApplyVpnResponse(response, notify: true);
        }
        catch
        {
            this.VpnStatusText.Text = "Service unavailable";
            ApplyVpnStateAppearance(VpnConnectionState.Failed);
            trayIcon?.SetState(VpnConnectionState.Failed, notify: true, notification: "The DravoRio Windows Service is unavailable.", sticky: false);
        }
    }

    private async void RefreshCatalogButton_Click(object sender, RoutedEventArgs e) => await this.LoadDashboardAsync(forceRefresh: true);

    private async void RefreshSubscriptionButton_Click(object sender, RoutedEventArgs e)
    {
        // SetLoading hides every panel. ShowAuthenticatedStateAsync restores one on success, and
        // RestoreAuthenticatedPanelAfterBillingError does so on any failure, including one thrown
        // partway through the dashboard setup.
        this.SetLoading(true, "Refreshing subscription…");
        try
        {
            await this.auth.RefreshSubscriptionAsync();
            await this.ShowAuthenticatedStateAsync();
        }
        catch (Exception exception)
        {
            var message = FriendlyBillingError(exception);
            RestoreAuthenticatedPanelAfterBillingError(message);
        }
    }

    private async void StartTrialButton_Click(object sender, RoutedEventArgs e)
    {
        ClearBillingMessages();
        SetBillingBusy(true);
        BillingStatusText.Text = "Starting your free trial…";
        try
        {
            await api.StartTrialAsync();
            await auth.RefreshSubscriptionAsync();
            await ShowAuthenticatedStateAsync();
            // An inactive result has already shown the subscription panel, and that cleared the
            // billing messages, so this hint has to be written after it.
            if (auth.Subscription?.Active != true)
            {
                BillingStatusText.Text = "Your trial was requested. Refresh your subscription in a moment.";
            }
        }
        catch (TalbetecApiException exception) when (exception.StatusCode == 409)
        {
            // Remembering the email keeps the trial button hidden for this account for the rest of
            // the run, even if the server's eligibility flag still allows it.
            trialRejectedEmail = auth.Email;
            StartTrialButton.Visibility = Visibility.Collapsed;
            SubscriptionMessage.Text = "This account has already used its 7-day free trial. Choose a subscription below.";
            BillingStatusText.Text = string.Empty;
        }
        catch (Exception exception)
        {
            BillingStatusText.Text = string.Empty;
            BillingErrorText.Text = FriendlyBillingError(exception);
        }
        finally
        {
            SetBillingBusy(false);
        }
    }

    private async void SubscribeMonthlyButton_Click(object sender, RoutedEventArgs e) => await OpenCheckoutAsync(BillingPlan.Monthly);
    private async void SubscribeAnnualButton_Click(object sender, RoutedEventArgs e) => await OpenCheckoutAsync(BillingPlan.Annual);

    private async Task OpenCheckoutAsync(BillingPlan plan)
    {
        ClearBillingMessages();
        SetBillingBusy(true);
        BillingStatusText.Text = "Opening secure checkout in your browser…";
        try
        {
            var session = await api.CreateCheckoutSessionAsync(plan);
            await OpenBillingUrlAsync(session.Url);
            BillingStatusText.Text = "Checkout opened in your browser. When payment is complete, return here and refresh your subscription.";
        }
        catch (Exception exception)
        {
            BillingStatusText.Text = string.Empty;
            BillingErrorText.Text = FriendlyBillingError(exception);
        }
        finally
        {
            SetBillingBusy(false);
        }
    }

    private async void ManageSubscriptionButton_Click(object sender, RoutedEventArgs e)
    {
        ClearBillingMessages();
        SetBillingBusy(true);
        // Only one panel is visible at a time, so the messages go to the dashboard texts for
        // active subscriptions and to the subscription panel texts otherwise.
        var statusText = auth.Subscription?.Active == true ? DashboardBillingStatusText : BillingStatusText;
        var errorText = auth.Subscription?.Active == true ? DashboardBillingErrorText : BillingErrorText;
        statusText.Text = "Opening subscription management in your browser…";
        try
        {
            var session = await api.CreatePortalSessionAsync();
            await OpenBillingUrlAsync(session.Url);
            statusText.Text = "Subscription management opened in your browser.";
        }
        catch (Exception exception)
        {
            statusText.Text = string.Empty;
            errorText.Text = FriendlyBillingError(exception);
        }
        finally
        {
            SetBillingBusy(false);
        }
    }

    /// <summary>
    /// Accepts only absolute https addresses. Both thrown messages start with the prefixes that
    /// FriendlyBillingError passes through unchanged, so the user sees these texts, not the generic
    /// billing error.
    /// </summary>
    private static async Task OpenBillingUrlAsync(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || !uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            throw new TalbetecApiException("A secure billing page is temporarily unavailable.");
        }

        var launched = await Windows.System.Launcher.LaunchUriAsync(uri);
        // LaunchUriAsync reports false when no handler could open the address; that case is turned
        // into an error the caller shows.
        if (!launched)
        {
            throw new TalbetecApiException("The billing page could not be opened. Check your default browser and try again.");
        }
    }

    private async void LogoutButton_Click(object sender, RoutedEventArgs e)
    {
        // Sign-out runs first, then the resume target and the cached credentials are dropped, so
        // the next account fetches its own and never reconnects to this one's server.
        await this.auth.LogoutAsync();
        this.preferences.ClearConnectionResume();
        vpnCredentialsWarmup = null;
        this.statusTimer.Stop();
        this.ShowLogin();
        // The disconnect is not awaited, so the sign-in panel appears at once; the wrapper
        // swallows anything it throws.
        _ = DisconnectAfterLogoutAsync();
    }

    private void ServersNavigationButton_Click(object sender, RoutedEventArgs e) => ShowSidebarPanel(ServersSidebarPanel);
    private void SettingsNavigationButton_Click(object sender, RoutedEventArgs e) => ShowSidebarPanel(SettingsSidebarPanel);
    private void ProfileNavigationButton_Click(object sender, RoutedEventArgs e) => ShowSidebarPanel(ProfileSidebarPanel);

    private void ShowSidebarPanel(StackPanel panel)
    {
        // Exactly one panel is visible. Its navigation button is disabled, and the other two stay
        // enabled.
        ServersSidebarPanel.Visibility = panel == ServersSidebarPanel ? Visibility.Visible : Visibility.Collapsed;
        SettingsSidebarPanel.Visibility = panel == SettingsSidebarPanel ? Visibility.Visible : Visibility.Collapsed;
        ProfileSidebarPanel.Visibility = panel == ProfileSidebarPanel ? Visibility.Visible : Visibility.Collapsed;

        ServersNavigationButton.IsEnabled = panel != ServersSidebarPanel;
        SettingsNavigationButton.IsEnabled = panel != SettingsSidebarPanel;
        ProfileNavigationButton.IsEnabled = panel != ProfileSidebarPanel;
    }

    private async void DeleteAccountButton_Click(object sender, RoutedEventArgs e)
    {
        AccountActionErrorText.Text = string.Empty;
        // The Close button is the default, so pressing Enter cancels rather than deletes.
        var confirmation = new ContentDialog
        {
            XamlRoot = RootGrid.XamlRoot,
            Title = "Delete your DravoRio account?",
            Content = "This permanently removes account access for " +
                (auth.Email ?? "this account") +
                ". An active store subscription may need to be cancelled in the store where it was purchased. This action cannot be undone.",
            PrimaryButtonText = "Delete account",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close
        };

        if (await confirmation.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        try
        {
            // Local sign-out happens only after the server confirms the deletion. On failure the
            // user stays signed in and sees the error.
            await api.DeleteAccountAsync();
            await auth.LogoutAsync();
            preferences.ClearConnectionResume();
            vpnCredentialsWarmup = null;
            statusTimer.Stop();
            ShowLogin();
            _ = DisconnectAfterLogoutAsync();
        }
        catch (Exception exception)
        {
            AccountActionErrorText.Text = FriendlyError(exception);
        }
    }

    /// <summary>
    /// Used only after sign-out or deletion, where no caller awaits the task.
    /// </summary>
    private async Task DisconnectAfterLogoutAsync()
    {
        try
        {
            await DisconnectVpnAsync(showBusy: false);
        }
        catch
        {
            // Local credentials and server-side subscription access are already cleared.
        }
    }

    private async void OpenWebsiteButton_Click(object sender, RoutedEventArgs e)
    {
        await Windows.System.Launcher.LaunchUriAsync(new Uri("https://vpn-provider.example/"));
    }

    private async void TermsOfServiceButton_Click(object sender, RoutedEventArgs e)
    {
        await Windows.System.Launcher.LaunchUriAsync(new Uri("https://vpn-provider.example/terms"));
    }

    private async void PrivacyPolicyButton_Click(object sender, RoutedEventArgs e)
    {
        await Windows.System.Launcher.LaunchUriAsync(new Uri("https://vpn-provider.example/privacy"));
    }

    private void ShowLogin()
    {
        this.LoadingPanel.Visibility = Visibility.Collapsed;
        this.SubscriptionPanel.Visibility = Visibility.Collapsed;
        this.DashboardPanel.Visibility = Visibility.Collapsed;
        this.LoginPanel.Visibility = Visibility.Visible;
    }

    private void ShowInactiveSubscriptionState()
    {
        this.LoadingPanel.Visibility = Visibility.Collapsed;
        this.LoginPanel.Visibility = Visibility.Collapsed;
        this.DashboardPanel.Visibility = Visibility.Collapsed;
        this.SubscriptionPanel.Visibility = Visibility.Visible;
        // The manage button is offered only when the subscription reports that billing option.
        InactiveManageSubscriptionButton.Visibility = auth.Subscription?.HasStripeBilling == true
            ? Visibility.Visible
            : Visibility.Collapsed;

        // Trial eligibility is an account fact, not merely something remembered
        // from this Windows session. Hide trial controls once the account has
        // used its one trial, even when it has since signed out and back in.
        var canStartTrial = auth.Subscription?.TrialEligible != false
            && !string.Equals(trialRejectedEmail, auth.Email, StringComparison.OrdinalIgnoreCase);
        // A null TrialEligible counts as eligible. string.Equals treats two nulls as equal, so
        // when neither a refused email nor an account email is known, the trial button is hidden
        // as well.
        StartTrialButton.Visibility = canStartTrial ? Visibility.Visible : Visibility.Collapsed;
        SubscriptionMessage.Text = canStartTrial
            ? "Your signed-in account does not currently have active DravoRio access. Start a free trial or choose a subscription below."
            : "This account has already used its 7-day free trial. Choose a subscription below.";
        // Any earlier message is cleared and the billing buttons are re-enabled each time this
        // panel is shown.
        ClearBillingMessages();
        SetBillingBusy(false);
    }

    private void RestoreAuthenticatedPanelAfterBillingError(string message)
    {
        this.LoadingPanel.Visibility = Visibility.Collapsed;
        this.LoginPanel.Visibility = Visibility.Collapsed;
        // Error text goes to whichever panel the current subscription state shows.
        if (auth.Subscription?.Active == true)
        {
            this.SubscriptionPanel.Visibility = Visibility.Collapsed;
            this.DashboardPanel.Visibility = Visibility.Visible;
            DashboardBillingStatusText.Text = string.Empty;
            DashboardBillingErrorText.Text = message;
            return;
        }

        ShowInactiveSubscriptionState();
        BillingErrorText.Text = message;
    }

    private void ClearBillingMessages()
    {
        BillingStatusText.Text = string.Empty;
        BillingErrorText.Text = string.Empty;
        DashboardBillingStatusText.Text = string.Empty;
        DashboardBillingErrorText.Text = string.Empty;
    }

    private void SetBillingBusy(bool busy)
    {
        StartTrialButton.IsEnabled = !busy;
        SubscribeMonthlyButton.IsEnabled = !busy;
        SubscribeAnnualButton.IsEnabled = !busy;
        InactiveRefreshSubscriptionButton.IsEnabled = !busy;
        InactiveManageSubscriptionButton.IsEnabled = !busy;
        ManageSubscriptionButton.IsEnabled = !busy;
    }

    /// <summary>
    /// When loading is false, the other panels keep their current visibility, so the caller must
    /// choose which panel to show.
    /// </summary>
    private void SetLoading(bool loading, string text)
    {
        LoadingText.Text = text;
        this.LoadingPanel.Visibility = loading ? Visibility.Visible : Visibility.Collapsed;
        this.LoginPanel.Visibility = loading ? Visibility.Collapsed : this.LoginPanel.Visibility;
        this.SubscriptionPanel.Visibility = loading ? Visibility.Collapsed : this.SubscriptionPanel.Visibility;
        this.DashboardPanel.Visibility = loading ? Visibility.Collapsed : this.DashboardPanel.Visibility;
    }

    private void SetConnectionBusy(bool busy, string? status)
    {
        // Even when no longer busy, Connect stays disabled unless a server is selected. A null
        // status leaves the current text in place.
        ConnectButton.IsEnabled = !busy && ServerList.SelectedItem is VpnServer;
        DisconnectButton.IsEnabled = !busy;
        if (status is not null)
        {
            VpnStatusText.Text = status;
        }
    }

    private void ApplyVpnResponse(VpnResponse response, bool notify = true)
    {
        // Both values are read before ApplyVpnStateAppearance overwrites currentVpnState. For
        // example, Connecting followed by a Connected reply sets connectionEstablished; a later
        // Connected poll does not.
        var connectionEstablished =
            response.State == VpnConnectionState.Connected
            && currentVpnState != VpnConnectionState.Connected;
        var disconnecting = currentVpnState == VpnConnectionState.Disconnecting;

        VpnStatusText.Text = response.State.ToString();
        ApplyVpnStateAppearance(response.State);
        // The service message is shown only when the reply reports failure.
        VpnErrorText.Text = response.Success ? string.Empty : response.Message;
        // A reply without a display name keeps the server text already shown.
        if (!string.IsNullOrWhiteSpace(response.ServerDisplayName))
        {
            SelectedServerText.Text = response.ServerDisplayName;
        }

        if (response.State == VpnConnectionState.Connected
            && !string.IsNullOrWhiteSpace(response.ServerId))
        {
            // Called on every Connected reply, poll replies included, so the resume target follows
            // whatever server the service reports. A poll reply that arrives while a disconnect is
            // under way does not save it again, so the disconnect is not undone at the next sign-in.
            if (!disconnecting)
            {
                preferences.RememberConnectedServer(response.ServerId, response.ServerDisplayName);
            }

            // Jumping to the connected server only on the transition keeps the user's browsing
            // from being reset on every poll.
            if (connectionEstablished)
            {
                ShowConnectedServerDetails(response.ServerId);
            }
        }

        trayIcon?.SetState(response.State, response.ServerDisplayName, notification: response.Success ? null : response.Message, notify: notify);
    }

    private void ShowConnectedServerDetails(string serverId)
    {
        // The lookup ignores case and returns silently when the catalog lacks the id.
        var connectedServer = catalog.Servers.FirstOrDefault(server =>
            server.Id.Equals(serverId, StringComparison.OrdinalIgnoreCase));
        if (connectedServer is null)
        {
            return;
        }

        // The list selection moves only when the current filters show that server; the details are
        // shown either way.
        if (ServerList.Items.OfType<VpnServer>().Any(server => server.Id.Equals(
            connectedServer.Id,
            StringComparison.OrdinalIgnoreCase)))
        {
            ServerList.SelectedItem = connectedServer;
        }

        ShowServerDetails(connectedServer);
    }

    private void ApplyVpnStateAppearance(VpnConnectionState connectionState)
    {
        // The state is stored before the brush lookup, so it is recorded even when no brush is
        // found.
        currentVpnState = connectionState;

        var brushKey = connectionState switch
        {
            VpnConnectionState.Connected => "TalbetecAccentBrush",
            VpnConnectionState.Connecting or VpnConnectionState.Disconnecting => "TalbetecOrangeBrush",
            VpnConnectionState.Failed => "TalbetecCriticalBrush",
            _ => "TalbetecNeutralBrush"
        };

        // Any theme other than Light uses the Dark dictionary. If either lookup gives an
        // unexpected type, the colors are left unchanged.
        var themeKey = RootGrid.ActualTheme == ElementTheme.Light ? "Light" : "Dark";
        if (Application.Current.Resources.ThemeDictionaries[themeKey] is not ResourceDictionary theme
            || theme[brushKey] is not Microsoft.UI.Xaml.Media.Brush brush)
        {
            return;
        }

        VpnStatusIndicator.Foreground = brush;
        VpnStatusText.Foreground = brush;
    }

    private void ApplyTitleBarTheme()
    {
        // Uses fixed, fully opaque colors for each theme. The inactive colors match the active
        // background, so the bar keeps the same background when the window loses focus.
        var isDark = RootGrid.ActualTheme == ElementTheme.Dark;
        var background = isDark
            ? Windows.UI.Color.FromArgb(255, 18, 23, 19)
            : Windows.UI.Color.FromArgb(255, 255, 249, 245);
        var foreground = isDark
            ? Windows.UI.Color.FromArgb(255, 242, 247, 244)
            : Windows.UI.Color.FromArgb(255, 24, 33, 28);
        var inactiveForeground = isDark
            ? Windows.UI.Color.FromArgb(255, 145, 157, 150)
            : Windows.UI.Color.FromArgb(255, 104, 113, 108);
        var hover = isDark
            ? Windows.UI.Color.FromArgb(255, 35, 48, 40)
            : Windows.UI.Color.FromArgb(255, 238, 246, 241);
        var pressed = isDark
            ? Windows.UI.Color.FromArgb(255, 43, 61, 50)
            : Windows.UI.Color.FromArgb(255, 222, 239, 229);

        this.AppWindow.TitleBar.IconShowOptions = IconShowOptions.HideIconAndSystemMenu;
        this.AppWindow.TitleBar.BackgroundColor = background;
        this.AppWindow.TitleBar.InactiveBackgroundColor = background;
        this.AppWindow.TitleBar.ForegroundColor = foreground;
        this.AppWindow.TitleBar.InactiveForegroundColor = inactiveForeground;
        this.AppWindow.TitleBar.ButtonBackgroundColor = background;
        this.AppWindow.TitleBar.ButtonInactiveBackgroundColor = background;
        this.AppWindow.TitleBar.ButtonForegroundColor = foreground;
        this.AppWindow.TitleBar.ButtonInactiveForegroundColor = inactiveForeground;
        this.AppWindow.TitleBar.ButtonHoverBackgroundColor = hover;
        this.AppWindow.TitleBar.ButtonHoverForegroundColor = foreground;
        this.AppWindow.TitleBar.ButtonPressedBackgroundColor = pressed;
        this.AppWindow.TitleBar.ButtonPressedForegroundColor = foreground;
    }

    private void ShowWindowFromTray()
    {
        // Show makes the hidden window visible again, and Activate brings it to the front.
        this.AppWindow.Show();
        this.Activate();
    }

    internal void ShowFromSecondaryLaunch()
    {
        ShowWindowFromTray();
    }

    internal void HideStartupWindow()
    {
        // Only a launch by Windows starts hidden in the tray; a normal launch keeps the window
        // shown.
        if (!startedByWindows)
        {
            return;
        }

        this.AppWindow.Hide();
    }

    private async Task ExitFromTrayAsync()
    {
        // The flag must be set before Close below, or the Closing handler would just hide the
        // window again.
        this.allowWindowClose = true;
        this.statusTimer.Stop();
        this.preferences.ClearConnectionResume();
        // A poll reply still on its way then leaves the cleared resume state alone.
        ApplyVpnStateAppearance(VpnConnectionState.Disconnecting);

        try
        {
            // The disconnect is awaited before exit, and any failure is ignored.
            await vpnService.SendAsync(new VpnRequest(VpnCommandType.Disconnect));
        }
        catch
        {
            // Closing the tray must not be blocked by a temporarily unavailable VPN service.
        }

        trayIcon?.Dispose();
        Close();
        Microsoft.UI.Xaml.Application.Current.Exit();
    }

    private void StartWithWindowsToggle_Toggled(object sender, RoutedEventArgs e)
    {
        if (updatingStartupToggles)
        {
            return;
        }

        try
        {
            // If the change throws, the toggle is set back to the startup manager's actual state
            // under the guard, so the rollback is not saved again.
            startupManager.SetEnabled(StartWithWindowsToggle.IsOn);
            StartupSettingsStatusText.Text = StartWithWindowsToggle.IsOn
                ? "DravoRio will start in the notification area when you sign in to Windows."
                : "DravoRio will not start automatically.";
        }
        catch (Exception exception)
        {
            updatingStartupToggles = true;
            StartWithWindowsToggle.IsOn = startupManager.IsEnabled;
            updatingStartupToggles = false;
            StartupSettingsStatusText.Text = FriendlyError(exception);
        }
    }

    private void ReconnectOnStartupToggle_Toggled(object sender, RoutedEventArgs e)
    {
        if (updatingStartupToggles)
        {
            return;
        }

        // Only the preference is stored; it is read by TryResumeLastConnectionAsync after the next
        // sign-in.
        preferences.SetReconnectOnWindowsSignIn(ReconnectOnStartupToggle.IsOn);
        StartupSettingsStatusText.Text = ReconnectOnStartupToggle.IsOn
            ? "If DravoRio was connected when Windows shut down, it will restore that server after sign-in."
            : "Automatic VPN reconnection is off.";
    }

    private async Task TryResumeLastConnectionAsync()
    {
        if (automaticReconnectAttempted || !preferences.ReconnectOnWindowsSignIn)
        {
            return;
        }

        // The flag is set before the resume state is checked, so a skipped resume is not retried
        // later in the same run.
        automaticReconnectAttempted = true;
        var resume = preferences.ResumeState;
        if (!resume.ShouldResume || string.IsNullOrWhiteSpace(resume.ServerId))
        {
            return;
        }

        try
        {
            // A service that already reports Connected is only adopted, not connected again.
            var response = await vpnService.SendAsync(new VpnRequest(VpnCommandType.Status));
            if (response.State == VpnConnectionState.Connected)
            {
                ApplyVpnResponse(response, notify: true);
                return;
            }
        }
        catch
        {
            // Fall through and perform a fresh Connect once the profile is downloaded.
        }

        // The saved id is matched without regard to case. If no match is found, the saved name, or
        // else the id, is shown as an error, and nothing is connected.
        var server = catalog.Servers.FirstOrDefault(candidate =>
            candidate.Id.Equals(resume.ServerId, StringComparison.OrdinalIgnoreCase));
        if (server is null)
        {
            VpnErrorText.Text = $"The previously connected server ({resume.ServerDisplayName ?? resume.ServerId}) is no longer in the catalog.";
            return;
        }

        // When started by Windows, retry a short, bounded number of times;
        // otherwise a single attempt is made.
        SelectedServerText.Text = server.DisplayName;
        // Started by Windows, the loop tries three times: attempts 1 and 2 fail silently and each
        // waits ten seconds, and only a failure of attempt 3 is notified. Any other start makes
        // one attempt, which is notified.
        for (var attempt = 1;
             attempt <= (startedByWindows ? StartupReconnectAttempts : 1);
             attempt++)
        {
            var isFinalAttempt = attempt == (startedByWindows ? StartupReconnectAttempts : 1);

            if (await ConnectServerAsync(server, notifyFailure: isFinalAttempt))
            {
                return;
            }

            if (isFinalAttempt)
            {
                return;
            }

            VpnStatusText.Text = "Waiting for Windows to finish connecting…";
            trayIcon?.SetState(VpnConnectionState.Connecting, server.DisplayName, notify: false, sticky: false);
            await Task.Delay(StartupReconnectRetryDelay);
        }
    }

    /// <summary>
    /// The first matching arm wins. API errors keep their own message, cancellations read as
    /// timeouts, I/O and access errors are reported as the service being unavailable, and anything
    /// else gets a generic sentence.
    /// </summary>
    private static string FriendlyError(Exception exception) =>
        exception switch
        {
            TalbetecApiException apiException => apiException.Message,
            TimeoutException => "The operation timed out.",
            OperationCanceledException => "The operation timed out.",
            IOException or UnauthorizedAccessException => "The DravoRio Windows Service is unavailable. Install or start the service, then try again.",
            _ => "DravoRio could not complete the operation."
        };

    /// <summary>
    /// Arms are tried in order. Status codes 401, 403, 409 and 429 come first, so an API error with
    /// one of those codes gets the status text even if its message matches a pass-through prefix.
    /// Messages from OpenBillingUrlAsync pass through unchanged, and other API messages are
    /// replaced by the generic text.
    /// </summary>
    private static string FriendlyBillingError(Exception exception) =>
        exception switch
        {
            TalbetecApiException apiException when apiException.StatusCode is 401 or 403 => "Your sign-in has expired. Sign out, sign in again, and retry.",
            TalbetecApiException apiException when apiException.StatusCode == 409 => "This billing action is not available for the current subscription. Refresh your subscription and try again.",
            TalbetecApiException apiException when apiException.StatusCode == 429 => "Too many billing requests were made. Wait a moment and try again.",
            TimeoutException or OperationCanceledException => "The billing service took too long to respond. Try again.",
            System.Net.Http.HttpRequestException => "The billing service could not be reached. Check your internet connection and try again.",
            TalbetecApiException apiException when
                apiException.Message.StartsWith("A secure billing page", StringComparison.Ordinal)
                || apiException.Message.StartsWith("The billing page", StringComparison.Ordinal) => apiException.Message,
            _ => "The billing request could not be completed. Try again or contact Talbetec support."
        };
}
