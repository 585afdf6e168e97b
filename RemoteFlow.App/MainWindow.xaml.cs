/*
 * Runs a WPF window that loads the saved connection profiles, opens a client for the chosen
 * profile's protocol, lists remote folders and changes the permissions of a selected entry. The
 * one _client field links these steps. Connect disposes the old client and replaces it, opening a
 * folder and changing permissions reuse it, and closing the window disposes it. The load, connect,
 * open-folder and permission actions go through RunAsync, so a failure shows an error box.
 * TrustHost is handed to the client at connect time and asks its question on the UI thread.
 */
using System.Windows;
using System.Windows.Input;
using RemoteFlow.Core.Models;
using RemoteFlow.Core.Services;
using RemoteFlow.Protocols;

namespace RemoteFlow.App;

/// <summary>
/// Main window: picks a saved profile, connects, lists remote folders and changes permissions.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Null until the first Connect click. ListAsync dereferences it without a check.
    /// </summary>
    private IRemoteFileSystemClient? _client;

    /// <summary>Creates the window and loads the saved profiles into the picker.</summary>
    public MainWindow()
    {
        InitializeComponent();
        // If the profiles can't be read, RunAsync shows the error and the picker stays empty.
        Loaded += async (_, _) => await RunAsync(async () => ProfileBox.ItemsSource = await new JsonProfileStore().LoadAsync());
        Closed += async (_, _) => { if (_client is not null) await _client.DisposeAsync(); };
    }

    private async void Connect_Click(object sender, RoutedEventArgs e)
    {
        // Without a selected profile the click does nothing.
        if (ProfileBox.SelectedItem is not ConnectionProfile profile) return;
        await RunAsync(async () =>
        {
            // The old connection is disposed before the field is replaced, so switching profiles
            // leaves no second connection open.
            if (_client is not null) await _client.DisposeAsync();
            // Any other protocol text, "SFTP" included, gets the SFTP client.
            _client = profile.Protocol switch { "FTP" => new FtpRemoteClient(false), "FTPS (Explicit TLS)" => new FtpRemoteClient(true), _ => new SftpRemoteClient() };
            // Off the UI thread, which TrustHost needs free while a client waits for its answer.
            await Task.Run(() => _client.ConnectAsync(profile, TrustHost));
            await ListAsync(profile.InitialRemotePath);
        });
    }

    private async void ItemList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Only folders open; a double-click on a file is ignored.
        if (ItemList.SelectedItem is RemoteItem { IsDirectory: true } item) await RunAsync(() => ListAsync(item.FullName));
    }

    private async void Permissions_Click(object sender, RoutedEventArgs e)
    {
        if (_client is not { } client || ItemList.SelectedItem is not RemoteItem item) return;
        var dialog = new PermissionDialog(item.FullName, item.Mode, item.IsDirectory) { Owner = this };
        // Cancel or closing the dialog leaves the permissions untouched.
        if (dialog.ShowDialog() != true) return;
        await RunAsync(async () =>
        {
            await client.ChangePermissionsAsync(item.FullName, dialog.Mode, dialog.ApplyRecursively);
            // Relists the folder shown, which holds the item, so its new mode appears.
            await ListAsync(PathText.Text);
        });
    }

    private void Theme_Click(object sender, RoutedEventArgs e)
    {
        // Any current theme other than "Dark" switches to Dark.
        App.ApplyTheme(App.CurrentTheme == "Dark" ? "Light" : "Dark");
        App.SaveThemeSetting(App.CurrentTheme);
    }

    private async Task ListAsync(string path)
    {
        // The listing is awaited before the path text changes, so a failed listing leaves the old
        // path showing.
        ItemList.ItemsSource = await _client!.ListDirectoryAsync(path);
        PathText.Text = path;
    }

    // The clients ask from their own threads, so the question goes through the dispatcher.
    private bool TrustHost(string host, string fingerprint) => Dispatcher.Invoke(() => MessageBox.Show(
        this, $"The server {host} is not known.\n\nFingerprint: {fingerprint}\n\nTrust it and connect?",
        "RemoteFlow", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes);

    /// <summary>
    /// Catches any exception from the action and shows its message, so nothing escapes the async
    /// void handlers.
    /// </summary>
    private async Task RunAsync(Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "RemoteFlow", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
