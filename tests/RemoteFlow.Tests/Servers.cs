using RemoteFlow.Core.Models;

namespace RemoteFlow.Tests;

/// <summary>The local servers that tests/servers.sh starts, and profiles that reach them.</summary>
internal static class Servers
{
    public const string Home = "/home/rftest";

    public static ConnectionProfile Profile(string name, string protocol, string password = "rftest-pass") => new()
    {
        Name = name,
        Protocol = protocol,
        Host = "127.0.0.1",
        Port = protocol == "SFTP" ? 2222 : 2121,
        UserName = "rftest",
        Password = password,
        InitialRemotePath = Home,
    };
}
