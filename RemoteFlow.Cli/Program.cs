/*
 * Runs one remote-file command from the command line: it loads the saved profiles, finds the one
 * named in the second argument, builds an FTP, FTPS or SFTP client from that profile's protocol
 * text, connects, and carries out list, upload, download or exec. Exit codes are 0 on success, 1
 * with no arguments, 2 for bad usage, 3 for an unknown profile and 10 for any exception once
 * connecting starts; the client is disposed in every case that gets past profile lookup.
 */
using RemoteFlow.Core.Models;
using RemoteFlow.Core.Services;
using RemoteFlow.Protocols;

internal class Program
{
    private static async Task<int> Main(string[] args)
    {
        if (args.Length == 0) { PrintUsage(); return 1; }
        var profiles = await new JsonProfileStore().LoadAsync();
        // Handled before the argument-count check because "profiles" takes no profile name.
        if (args[0].Equals("profiles", StringComparison.OrdinalIgnoreCase)) { foreach (var p in profiles) Console.WriteLine(p.Name); return 0; }
        if (args.Length < 2) { PrintUsage(); return 2; }
        var profile = profiles.FirstOrDefault(x => x.Name.Equals(args[1], StringComparison.OrdinalIgnoreCase));
        if (profile is null) { Console.Error.WriteLine($"Profile not found: {args[1]}"); return 3; }
        // Any protocol text other than the two exact FTP strings, including an empty one, falls
        // through to SFTP.
        IRemoteFileSystemClient client = profile.Protocol switch { "FTP" => new FtpRemoteClient(false), "FTPS (Explicit TLS)" => new FtpRemoteClient(true), _ => new SftpRemoteClient() };
        try
        {
            await client.ConnectAsync(profile, TrustHost);
            switch (args[0].ToLowerInvariant())
            {
                case "list":
                    foreach (var item in await client.ListDirectoryAsync(args.Length > 2 ? args[2] : profile.InitialRemotePath))
                        Console.WriteLine($"{(item.IsDirectory ? "d" : "-")} {item.Size,12} {item.Modified:u} {item.Name}");
                    break;
                case "upload":
                    // Jumping to default prints usage and returns 2, but the finally still
                    // disposes the connected client.
                    if (args.Length < 4) goto default;
                    // Progress goes to stderr with a carriage return, so each percentage
                    // overwrites the last and stdout stays free for command output.
                    await client.UploadFileAsync(args[2], args[3], new Progress<double>(p => Console.Error.Write($"\r{p:0}%")));
                    Console.Error.WriteLine();
                    break;
                case "download":
                    if (args.Length < 4) goto default;
                    await client.DownloadFileAsync(args[2], args[3], new Progress<double>(p => Console.Error.Write($"\r{p:0}%")));
                    Console.Error.WriteLine();
                    break;
                case "exec":
                    if (args.Length < 3) goto default;
                    // The remaining arguments are joined with single spaces, so "exec web ls -la"
                    // runs "ls -la".
                    Console.Write(await client.ExecuteCommandAsync(string.Join(' ', args.Skip(2))));
                    break;
                default:
                    PrintUsage(); return 2;
            }
            return 0;
        }
        catch (Exception ex) { Console.Error.WriteLine(ex.Message); return 10; }
        finally { await client.DisposeAsync(); }
    }
    // Asks on the console, as the desktop app asks in a dialog; no answer is a no.
    private static bool TrustHost(string host, string fingerprint)
    {
        Console.Error.Write($"The server {host} is not known.\nFingerprint: {fingerprint}\nTrust it and connect? [y/N] ");
        // Only "y" or "yes" accepts, case-insensitively and ignoring surrounding spaces.
        return Console.ReadLine()?.Trim().ToLowerInvariant() is "y" or "yes";
    }
    internal static void PrintUsage()
    {
        Console.WriteLine("RemoteFlow CLI 0.1.0");
        Console.WriteLine("  profiles");
        Console.WriteLine("  list <profile> [remote-path]");
        Console.WriteLine("  upload <profile> <local-file> <remote-file>");
        Console.WriteLine("  download <profile> <remote-file> <local-file>");
        Console.WriteLine("  exec <profile> <command>");
    }
}
