/*
 * Tests ChangePermissionsAsync over SFTP and plain FTP against the local servers. A second SFTP
 * client builds a folder, subfolder and file with shell commands and reads their modes back with
 * stat. The client under test then sets modes non-recursively, recursively, on a single file, and
 * with special bits read through its listing.
 */
using RemoteFlow.Protocols;

namespace RemoteFlow.Tests;

/// <summary>The permission change as the window calls it on the clients, against the local servers.</summary>
public class PermissionTests
{
    [Theory]
    [InlineData("SFTP")]
    [InlineData("FTP")]
    public async Task ChangePermissions_SetsTheModeAndTheListingReportsIt(string protocol)
    {
        var dir = $"perm-{Guid.NewGuid():N}";
        var path = $"{Servers.Home}/{dir}";
        // Prints the octal modes of the folder, subfolder and file, one per line.
        var stat = $"cd {path} && stat -c %a . sub sub/f";
        await using var ssh = await ConnectAsync("SFTP");
        await ssh.ExecuteCommandAsync($"mkdir -p {path}/sub && touch {path}/sub/f && chmod 755 {path} {path}/sub && chmod 644 {path}/sub/f");
        await using var client = await ConnectAsync(protocol);

        // Non-recursive, so only the top folder changes, from 755 to 700.
        await client.ChangePermissionsAsync(path, Octal("700"), false);
        Assert.Equal("700\n755\n644\n", await ssh.ExecuteCommandAsync(stat));

        // Recursive applies the same mode to folders and files alike, so the file also becomes
        // 750.
        await client.ChangePermissionsAsync(path, Octal("750"), true);
        Assert.Equal("750\n750\n750\n", await ssh.ExecuteCommandAsync(stat));

        await client.ChangePermissionsAsync($"{path}/sub/f", Octal("640"), false);
        // The listing reports the mode as four digits with a leading 0.
        Assert.Equal("0640", (await client.ListDirectoryAsync($"{path}/sub")).Single().Mode);

        // Special bits, which vsftpd's SITE CHMOD drops, are set over SFTP and read back through the listing.
        await ssh.ChangePermissionsAsync(path, Octal("3750"), false);
        // Octal 3750 adds the setgid and sticky bits to 750. It is read from the parent folder's
        // listing.
        Assert.Equal("3750", (await client.ListDirectoryAsync(Servers.Home)).Single(i => i.Name == dir).Mode);
    }

    private static async Task<IRemoteFileSystemClient> ConnectAsync(string protocol)
    {
        IRemoteFileSystemClient client = protocol == "FTP" ? new FtpRemoteClient(false) : new SftpRemoteClient();
        // The trust callback accepts every server.
        await client.ConnectAsync(Servers.Profile(protocol, protocol), (_, _) => true);
        return client;
    }

    /// <summary>
    /// For example, "750" gives 488.
    /// </summary>
    private static int Octal(string digits) => Convert.ToInt32(digits, 8);
}
