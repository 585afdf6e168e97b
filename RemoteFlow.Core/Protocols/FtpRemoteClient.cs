using System.Net.Security;
using System.Security.Cryptography;
using FluentFTP;
using RemoteFlow.Core.Models;

namespace RemoteFlow.Protocols;

/// <summary>
/// Plain FTP, or explicit FTPS (AUTH TLS) when <paramref name="useTls"/> is set, over FluentFTP.
/// </summary>
public class FtpRemoteClient(bool useTls) : IRemoteFileSystemClient
{
    private AsyncFtpClient? _ftp;
    private string? _trustedFingerprint;

    /// <inheritdoc/>
    public async Task ConnectAsync(ConnectionProfile profile, Func<string, string, bool> trustHost)
    {
        _ftp = new AsyncFtpClient(profile.Host, profile.UserName, profile.Password, profile.Port);
        _ftp.Config.EncryptionMode = useTls ? FtpEncryptionMode.Explicit : FtpEncryptionMode.None;
        _ftp.ValidateCertificate += (_, e) =>
        {
            // Every data connection shows the certificate again; once trusted, it is not asked about twice.
            var fingerprint = e.Certificate.GetCertHashString(HashAlgorithmName.SHA256);
            e.Accept = e.PolicyErrors == SslPolicyErrors.None || fingerprint == _trustedFingerprint || trustHost(profile.Host, fingerprint);
            if (e.Accept) _trustedFingerprint = fingerprint;
        };
        await _ftp.Connect();
    }

    /// <inheritdoc/>
    public async Task<IReadOnlyList<RemoteItem>> ListDirectoryAsync(string path) =>
        (await Ftp.GetListing(path)).Select(f => new RemoteItem(
            f.Name, f.FullName, f.Type == FtpObjectType.Directory, f.Size, f.Modified,
            // FluentFTP gives owner, group and public as the decimal digits of Chmod, and the special
            // bits as a flag set valued like their octal digit.
            $"{(int)f.SpecialPermissions}{f.Chmod:000}")).ToList();

    /// <inheritdoc/>
    public async Task UploadFileAsync(string localPath, string remotePath, IProgress<double> progress)
    {
        if (await Ftp.UploadFile(localPath, remotePath, FtpRemoteExists.Overwrite, false, FtpVerify.None, new PercentProgress(progress)) == FtpStatus.Failed)
            throw new IOException($"Upload failed: {remotePath}");
    }

    /// <inheritdoc/>
    public async Task DownloadFileAsync(string remotePath, string localPath, IProgress<double> progress)
    {
        if (await Ftp.DownloadFile(localPath, remotePath, FtpLocalExists.Overwrite, FtpVerify.None, new PercentProgress(progress)) == FtpStatus.Failed)
            throw new IOException($"Download failed: {remotePath}");
    }

    /// <inheritdoc/>
    public async Task<string> ExecuteCommandAsync(string command)
    {
        var reply = await Ftp.Execute(command);
        return $"{reply.Code} {reply.Message}{Environment.NewLine}";
    }

    /// <inheritdoc/>
    public async Task ChangePermissionsAsync(string path, int mode, bool recursive)
    {
        if (recursive)
            foreach (var item in await ListDirectoryAsync(path))
                await ChangePermissionsAsync(item.FullName, mode, item.IsDirectory);
        // SITE CHMOD with the octal digits, which FluentFTP takes written as a decimal number.
        await Ftp.Chmod(path, int.Parse(Convert.ToString(mode, 8)));
    }

    /// <inheritdoc/>
    public async ValueTask DisposeAsync()
    {
        if (_ftp is not null) await _ftp.DisposeAsync();
    }

    // Hands each report on as it comes, where Progress<T> would post it to the thread pool.
    private sealed class PercentProgress(IProgress<double> percent) : IProgress<FtpProgress>
    {
        public void Report(FtpProgress value) => percent.Report(value.Progress);
    }

    private AsyncFtpClient Ftp => _ftp ?? throw new InvalidOperationException("Not connected.");
}
