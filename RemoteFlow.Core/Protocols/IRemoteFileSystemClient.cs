using RemoteFlow.Core.Models;

namespace RemoteFlow.Protocols;

/// <summary>
/// A connection to a remote file server.
/// </summary>
public interface IRemoteFileSystemClient : IAsyncDisposable
{
    /// <summary>
    /// Connects and logs in with the profile; <paramref name="trustHost"/> is given the host and the
    /// fingerprint of a server key or certificate and says whether to trust it.
    /// </summary>
    Task ConnectAsync(ConnectionProfile profile, Func<string, string, bool> trustHost);

    /// <summary>Lists the entries of a remote folder.</summary>
    Task<IReadOnlyList<RemoteItem>> ListDirectoryAsync(string path);

    /// <summary>Uploads a local file, reporting percent from 0 to 100.</summary>
    Task UploadFileAsync(string localPath, string remotePath, IProgress<double> progress);

    /// <summary>Downloads a remote file, reporting percent from 0 to 100.</summary>
    Task DownloadFileAsync(string remotePath, string localPath, IProgress<double> progress);

    /// <summary>Runs a command on the server and returns the text to print.</summary>
    Task<string> ExecuteCommandAsync(string command);

    /// <summary>
    /// Sets the permission bits (0 to 4095) of a remote path, and of everything beneath it when
    /// <paramref name="recursive"/> is set.
    /// </summary>
    Task ChangePermissionsAsync(string path, int mode, bool recursive);
}
