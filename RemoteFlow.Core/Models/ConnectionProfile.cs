namespace RemoteFlow.Core.Models;

/// <summary>
/// A saved connection, as read from profiles.json.
/// </summary>
public class ConnectionProfile
{
    /// <summary>The name the profile is chosen by.</summary>
    public string Name { get; set; } = "";

    /// <summary>"SFTP", "FTP" or "FTPS (Explicit TLS)".</summary>
    public string Protocol { get; set; } = "SFTP";

    /// <summary>The server's host name or address.</summary>
    public string Host { get; set; } = "";

    /// <summary>The server's port.</summary>
    public int Port { get; set; }

    /// <summary>The user name to log in with.</summary>
    public string UserName { get; set; } = "";

    /// <summary>The password to log in with.</summary>
    public string Password { get; set; } = "";

    /// <summary>The remote folder listed first.</summary>
    public string InitialRemotePath { get; set; } = "/";
}
