/*
 * Runs the built CLI end to end as a child process against the local servers. Each test instance
 * writes its own temporary config folder with five profiles, two of them with a wrong password.
 * Run starts the CLI with XDG_CONFIG_HOME pointing there, feeds it a trust answer on standard
 * input, and returns the exit code, standard output and standard error. The tests check both the
 * printed text and the exit codes: 0 for success, 3 for an unknown profile, 10 for a refused
 * server or failed login, and 1 or 2 for usage errors.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;

namespace RemoteFlow.Tests;

/// <summary>Runs the built CLI as a process, with a config folder of its own, against the local servers.</summary>
public class CliTests
{
    private readonly string _config = Directory.CreateTempSubdirectory("remoteflow-").FullName;
    // What the CLI reads when it asks whether to trust a server it doesn't know.
    private string _answer = "y";

    public CliTests()
    {
        Directory.CreateDirectory(Path.Combine(_config, "RemoteFlow"));
        // The order written here is the order the profiles test expects. The "-bad" profiles use
        // the password "wrong".
        File.WriteAllText(Path.Combine(_config, "RemoteFlow", "profiles.json"), JsonSerializer.Serialize(new[]
        {
            Servers.Profile("sftp", "SFTP"),
            Servers.Profile("ftp", "FTP"),
            Servers.Profile("ftps", "FTPS (Explicit TLS)"),
            Servers.Profile("sftp-bad", "SFTP", "wrong"),
            Servers.Profile("ftp-bad", "FTP", "wrong"),
        }));
    }

    /// <summary>
    /// One name per line with "\n" endings, in the order written to profiles.json.
    /// </summary>
    [Fact]
    public void Profiles_PrintsTheNames() =>
        Assert.Equal("sftp\nftp\nftps\nsftp-bad\nftp-bad\n", Run("profiles").Out);

    [Theory]
    [InlineData("sftp")]
    [InlineData("ftp")]
    [InlineData("ftps")]
    public void UploadListDownload_GiveBackTheSameBytes(string profile)
    {
        // The random name keeps each run's file apart on the shared server home folder.
        var name = $"{profile}-{Guid.NewGuid():N}.bin";
        var local = Path.Combine(_config, name);
        var bytes = RandomNumberGenerator.GetBytes(200_000);
        File.WriteAllBytes(local, bytes);

        var upload = Run("upload", profile, local, $"{Servers.Home}/{name}");
        Assert.Equal(0, upload.Code);
        // Progress goes to standard error, so standard output carries only results.
        Assert.Contains("100%", upload.Err);

        // Listing with no path shows the profile's initial folder, where the file went. The line
        // has type "-", the padded size, a UTC time ending in Z, and the name.
        Assert.Matches($@"(?m)^-       200000 \d{{4}}-\d\d-\d\d \d\d:\d\d:\d\dZ {name}$", Run("list", profile).Out);
        // In /home, the test user's folder is listed with type "d".
        Assert.Matches(@"(?m)^d +\d+ \S+ \S+ rftest$", Run("list", profile, "/home").Out);

        var download = Run("download", profile, $"{Servers.Home}/{name}", local + ".back");
        Assert.Equal(0, download.Code);
        Assert.Contains("100%", download.Err);
        Assert.Equal(bytes, File.ReadAllBytes(local + ".back"));
    }

    /// <summary>
    /// Over SFTP the command runs in a shell and prints its output. Over FTP the reply prints as
    /// code and message. The command is split into separate arguments for the CLI.
    /// </summary>
    [Theory]
    [InlineData("sftp", "echo hi", "hi\n")]
    [InlineData("ftp", "SYST", "215 UNIX Type: L8\n")]
    [InlineData("ftps", "SYST", "215 UNIX Type: L8\n")]
    public void Exec_PrintsTheOutputOrTheReply(string profile, string command, string expected) =>
        Assert.Equal(expected, Run(["exec", profile, .. command.Split(' ')]).Out);

    [Fact]
    public void UnknownProfile_Exits3()
    {
        var result = Run("list", "nope");
        Assert.Equal(3, result.Code);
        Assert.Equal("Profile not found: nope\n", result.Err);
    }

    /// <summary>
    /// Plain FTP is left out because it has no key or certificate to ask about. With "n", the CLI
    /// must stop before printing any listing.
    /// </summary>
    [Theory]
    [InlineData("sftp")]
    [InlineData("ftps")]
    public void UntrustedServer_Exits10WithoutListing(string profile)
    {
        _answer = "n";
        var result = Run("list", profile);
        Assert.Equal(10, result.Code);
        Assert.Contains("Trust it and connect? [y/N]", result.Err);
        Assert.Equal("", result.Out);
    }

    /// <summary>
    /// The server's own refusal text must reach standard error.
    /// </summary>
    [Theory]
    [InlineData("sftp-bad", "Permission denied")]
    [InlineData("ftp-bad", "Login incorrect")]
    public void WrongPassword_Exits10WithTheMessage(string profile, string message)
    {
        var result = Run("list", profile);
        Assert.Equal(10, result.Code);
        Assert.Contains(message, result.Err);
    }

    /// <summary>
    /// With no arguments the exit code is 1. With an incomplete "list" or "upload" it is 2. Either
    /// way the usage text goes to standard output.
    /// </summary>
    [Theory]
    [InlineData(1)]
    [InlineData(2, "list")]
    [InlineData(2, "upload", "sftp", "only-local")]
    public void MissingArgument_PrintsTheUsage(int code, params string[] args)
    {
        var result = Run(args);
        Assert.Equal(code, result.Code);
        Assert.StartsWith("RemoteFlow CLI", result.Out);
    }

    private (int Code, string Out, string Err) Run(params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "RemoteFlow.Cli.dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        // The CLI reads RemoteFlow/profiles.json from the application-data folder, which is this on Linux.
        start.Environment["XDG_CONFIG_HOME"] = _config;
        using var process = Process.Start(start)!;
        // Closing standard input after the answer means a second prompt reads end of input instead
        // of waiting.
        process.StandardInput.WriteLine(_answer);
        process.StandardInput.Close();
        // Standard output is read asynchronously while standard error is read here, so neither
        // pipe can fill up and stall the child.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output.Result, error);
    }
}
