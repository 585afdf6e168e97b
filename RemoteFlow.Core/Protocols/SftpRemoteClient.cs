/*
 * Opens an SFTP session and, on the first command, a second SSH connection, both with the
 * profile's credentials. Both connections check host keys against one shared accepted fingerprint,
 * so the user is asked about a key once. ConnectAsync must run first, or the other methods throw
 * InvalidOperationException. Listings turn attribute flags into a four-digit octal mode, and
 * transfers run the blocking SSH.NET calls on the thread pool while turning byte counts into
 * percent.
 */
using RemoteFlow.Core.Models;
using Renci.SshNet;

namespace RemoteFlow.Protocols;

/// <summary>
/// SFTP for files and an SSH exec channel for commands, over SSH.NET.
/// </summary>
public class SftpRemoteClient : IRemoteFileSystemClient
{
    private SftpClient? _sftp;
    private SshClient? _ssh;
    /// <summary>
    /// Shared by both clients' HostKeyReceived handlers and holds the last fingerprint accepted.
    /// </summary>
    private string? _trustedFingerprint;

    /// <inheritdoc/>
    public async Task ConnectAsync(ConnectionProfile profile, Func<string, string, bool> trustHost)
    {
        _sftp = new SftpClient(profile.Host, profile.Port, profile.UserName, profile.Password);
        _ssh = new SshClient(profile.Host, profile.Port, profile.UserName, profile.Password);
        foreach (var client in new BaseClient[] { _sftp, _ssh })
            client.HostKeyReceived += (_, e) =>
            {
                // The exec channel's connection shows the key again; once trusted, it is not asked about twice.
                e.CanTrust = e.FingerPrintSHA256 == _trustedFingerprint || trustHost(profile.Host, e.FingerPrintSHA256);
                if (e.CanTrust) _trustedFingerprint = e.FingerPrintSHA256;
            };
        // Only the SFTP connection opens here, and _ssh stays closed until ExecuteCommandAsync.
        await _sftp.ConnectAsync(CancellationToken.None);
    }

    /// <inheritdoc/>
    public async Task<IReadOnlyList<RemoteItem>> ListDirectoryAsync(string path)
    {
        var items = new List<RemoteItem>();
        await foreach (var f in Sftp.ListDirectoryAsync(path, CancellationToken.None))
        {
            if (f.Name is "." or "..") continue;
            var a = f.Attributes;
            // Special, owner, group and public bits in order, read as one binary number.
            var bits = new[]
            {
                a.IsUIDBitSet, a.IsGroupIDBitSet, a.IsStickyBitSet,
                a.OwnerCanRead, a.OwnerCanWrite, a.OwnerCanExecute,
                a.GroupCanRead, a.GroupCanWrite, a.GroupCanExecute,
                a.OthersCanRead, a.OthersCanWrite, a.OthersCanExecute,
            };
            // With rwxr-xr-x and no special bits, the bits are 000111101101, which is 493 and is
            // written in octal as "755", then padded to "0755".
            var mode = bits.Aggregate(0, (m, bit) => m * 2 + (bit ? 1 : 0));
            items.Add(new RemoteItem(f.Name, f.FullName, f.IsDirectory, f.Length, f.LastWriteTimeUtc, Convert.ToString(mode, 8).PadLeft(4, '0')));
        }
        return items;
    }

    /// <inheritdoc/>
    public async Task UploadFileAsync(string localPath, string remotePath, IProgress<double> progress)
    {
        await using var stream = File.OpenRead(localPath);
        // Math.Max keeps an empty file from dividing by zero.
        var total = Math.Max(stream.Length, 1);
        // The callback gets the bytes sent so far, so 512 of 2048 bytes reports 25.
        await Task.Run(() => Sftp.UploadFile(stream, remotePath, n => progress.Report(n * 100.0 / total)));
    }

    /// <inheritdoc/>
    public async Task DownloadFileAsync(string remotePath, string localPath, IProgress<double> progress)
    {
        // The size is fetched before the local file is created, so a failed lookup leaves no empty
        // local file.
        var total = Math.Max((await Sftp.GetAttributesAsync(remotePath, CancellationToken.None)).Size, 1);
        await using var stream = File.Create(localPath);
        await Task.Run(() => Sftp.DownloadFile(remotePath, stream, n => progress.Report(n * 100.0 / total)));
    }

    /// <inheritdoc/>
    public async Task<string> ExecuteCommandAsync(string command)
    {
        var ssh = _ssh ?? throw new InvalidOperationException("Not connected.");
        // The exec channel has a connection of its own, opened on the first command.
        if (!ssh.IsConnected) await ssh.ConnectAsync(CancellationToken.None);
        using var cmd = ssh.CreateCommand(command);
        await cmd.ExecuteAsync();
        // Standard output comes first, then standard error, with no separator between them.
        return cmd.Result + cmd.Error;
    }

    /// <inheritdoc/>
    public async Task ChangePermissionsAsync(string path, int mode, bool recursive)
    {
        // Each child recurses only if it is a folder, so the path itself gets its mode after
        // everything beneath it. A mode of 493 is sent as 755.
        if (recursive)
            foreach (var item in await ListDirectoryAsync(path))
                await ChangePermissionsAsync(item.FullName, mode, item.IsDirectory);
        // SSH.NET takes the octal digits written as a decimal number, 0755 as 755.
        await Task.Run(() => Sftp.ChangePermissions(path, short.Parse(Convert.ToString(mode, 8))));
    }

    /// <inheritdoc/>
    public ValueTask DisposeAsync()
    {
        // Either client may be null if ConnectAsync never ran.
        _sftp?.Dispose();
        _ssh?.Dispose();
        return ValueTask.CompletedTask;
    }

    private SftpClient Sftp => _sftp ?? throw new InvalidOperationException("Not connected.");
}
