/*
 * StandInHost runs stubs/windows-host.py under python3 once per test class, with a temporary root,
 * one user and three free local ports for winrm, winrm-https and ssh. RemoteHostTests receives it
 * through IClassFixture, so all of its tests share one process. Each test still uses its own
 * Workspace and calls Declare to register w1, w2 and s1 there. The tests then run the binary
 * against those hosts and check exit codes, output, journal lines and the files written under
 * Root.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace WindowsClient.Tests;

/// <summary>Le stand-in d'hôte Windows de stubs/, démarré une fois pour la classe, sur des ports libres.</summary>
public sealed class StandInHost : IDisposable
{
    private readonly Process _process;
    private readonly Workspace _files = new();

    public StandInHost()
    {
        // Remote C:\in maps to Root/C:/in, the directory the upload tests write into and read
        // back.
        Root = Path.Combine(_files.Directory, "root");
        Directory.CreateDirectory(Path.Combine(Root, "C:", "in"));
        // ssh-keygen writes both Key and Key.pub; the public half is passed as the authorized key.
        Key = _files.SshKey();
        string repository = AppContext.BaseDirectory;
        // Walks up from the test output directory until it reaches the directory that contains
        // stubs/windows-host.py.
        while (!File.Exists(Path.Combine(repository, "stubs", "windows-host.py")))
        {
            repository = Path.GetDirectoryName(repository)!;
        }
        var info = new ProcessStartInfo("/usr/bin/python3") { RedirectStandardOutput = true };
        // The port properties are initialized before this constructor body runs, so their values
        // are already set here.
        foreach (string argument in new[]
                 {
                     Path.Combine(repository, "stubs", "windows-host.py"), "--root", Root, "--user", "admin",
                     "--password", Password, "--authorized-key", Key + ".pub", "--winrm-port", WinrmPort.ToString(),
                     "--winrm-https-port", HttpsPort.ToString(), "--ssh-port", SshPort.ToString(),
                 })
        {
            info.ArgumentList.Add(argument);
        }
        _process = Process.Start(info)!;
        // Blocks until the script prints its first line; any line other than the expected one
        // fails the fixture.
        Assert.Equal("prêt", _process.StandardOutput.ReadLine());
    }

    public const string Password = "P@ss word";
    public string Root { get; }
    public string Key { get; }
    public int WinrmPort { get; } = Workspace.FreePort();
    public int HttpsPort { get; } = Workspace.FreePort();
    public int SshPort { get; } = Workspace.FreePort();

    /// <summary>w1 : winrm http negotiate ; w2 : winrm https basic ; s1 : openssh par clé.</summary>
    internal (int Code, string Out, string Err)[] Declare(Workspace w) =>
    [
        w.Run(Password, "host", "add", "w1", "--host", "127.0.0.1", "--port", WinrmPort.ToString(), "--user", "admin", "--password-stdin"),
        w.Run(Password, "host", "add", "w2", "--host", "127.0.0.1", "--port", HttpsPort.ToString(), "--ssl", "--auth", "basic",
            "--user", "admin", "--password-stdin"),
        w.Run(null, "host", "add", "s1", "--type", "openssh", "--host", "127.0.0.1", "--port", SshPort.ToString(), "--user", "admin",
            "--key", Key),
    ];

    public void Dispose()
    {
        // Kills the whole process tree and waits for it to exit before deleting the temporary
        // files.
        _process.Kill(entireProcessTree: true);
        _process.WaitForExit();
        _files.Dispose();
    }
}

public sealed class RemoteHostTests(StandInHost host) : IClassFixture<StandInHost>
{
    [Fact]
    public void HostAddCapturesFingerprintsAndHostTestRefusesAChangedOne()
    {
        using var w = new Workspace();
        // The results come back in declaration order: index 1 is w2 and index 2 is s1.
        var added = host.Declare(w);
        Assert.All(added, run => Assert.Equal(0, run.Code));
        Assert.Contains("empreinte du certificat serveur enregistrée pour w2", added[1].Err);
        Assert.Contains("empreinte de clé d'hôte enregistrée pour s1 : SHA256:", added[2].Err);

        var test = w.Run(null, "host", "test", "s1");
        Assert.Equal(0, test.Code);
        // host test prints the remote PowerShell version, which must be a 7.x.y version.
        Assert.Matches(@"powershell  : 7\.\d+\.\d+", test.Out);

        string configPath = Path.Combine(w.ConfigDirectory, "config.json");
        var config = JsonNode.Parse(File.ReadAllText(configPath))!;
        // Overwriting the stored fingerprints makes the next host test see a mismatch, and each
        // test then fails with 255.
        config["hosts"]!["w2"]!["certificateThumbprint"] = new string('A', 64);
        config["hosts"]!["s1"]!["hostKeyFingerprint"] = "SHA256:changed";
        File.WriteAllText(configPath, config.ToJsonString());
        var changed = w.Run(null, "host", "test", "w2");
        Assert.Equal(255, changed.Code);
        Assert.Contains("empreinte du certificat serveur inattendue", changed.Err);
        Assert.Equal(255, w.Run(null, "host", "test", "s1").Code);
    }

    [Fact]
    public void ExecOverWinrmRelaysOutputAndTheRemoteExitCode()
    {
        using var w = new Workspace();
        host.Declare(w);
        w.Run(null, "policy", "allow", "Write-Output*");
        w.Run(null, "policy", "allow", "exit*");

        // --session j1 sends the run to that journal; the remote exit code 3 becomes the program's
        // exit code.
        var run = w.Run(null, "--session", "j1", "exec", "--host", "w1", "--", "Write-Output x; exit 3");
        Assert.Equal(3, run.Code);
        Assert.Equal("x", run.Out.Trim());
        var exec = JsonDocument.Parse(w.Journal("j1").Split('\n')[1]).RootElement;
        Assert.Equal("exec", exec.GetProperty("type").GetString());
        Assert.Equal(3, exec.GetProperty("remoteExitCode").GetInt32());
        Assert.Equal("x", exec.GetProperty("stdout").GetString()!.Trim());
    }

    [Fact]
    public void ExecOverOpensshWithJsonCarriesBothStreamsAndTheExitCode()
    {
        using var w = new Workspace();
        host.Declare(w);
        // The command comes from stdin with no allow pattern added here; stdout and stderr come
        // back as separate JSON fields.
        var run = w.Run("Write-Output x; [Console]::Error.WriteLine('e'); exit 3", "exec", "--host", "s1", "--once", "--json", "--command-stdin");
        Assert.Equal(3, run.Code);
        var result = JsonDocument.Parse(run.Out).RootElement;
        Assert.Equal("x", result.GetProperty("stdout").GetString()!.Trim());
        Assert.Equal("e", result.GetProperty("stderr").GetString()!.Trim());
        Assert.Equal(3, result.GetProperty("remoteExitCode").GetInt32());
    }

    [Theory]
    [InlineData("w1")]
    [InlineData("s1")]
    public void ExecStopsAfterTheInactivityTimeout(string alias)
    {
        using var w = new Workspace();
        host.Declare(w);
        // Start-Sleep 5 outlasts --timeout 1, and both transports are expected to end with 251.
        Assert.Equal(251, w.Run(null, "exec", "--host", alias, "--once", "--timeout", "1", "--", "Start-Sleep 5").Code);
    }

    [Theory]
    [InlineData("w2")]
    [InlineData("s1")]
    public void UploadWritesTheSameBytesAndRefusesAMissingParent(string alias)
    {
        using var w = new Workspace();
        host.Declare(w);
        w.Run(null, "policy", "allow-upload", @"C:\in\*");
        // A unique name per run keeps the two theory cases from writing the same file in the
        // shared root.
        string name = alias + "-" + Guid.NewGuid().ToString("N") + ".bin";
        // The content has non-ASCII characters, a NUL and about 300,000 more bytes, so the
        // comparison checks a large, multi-byte transfer byte for byte.
        string local = w.File(name, "données\n\0\u00ff" + new string('z', 300_000));

        Assert.Equal(0, w.Run(null, "--session", "j2", "upload", "--host", alias, local, @"C:\in\").Code);
        Assert.Equal(File.ReadAllBytes(local), File.ReadAllBytes(Path.Combine(host.Root, "C:", "in", name)));
        var transfer = JsonDocument.Parse(w.Journal("j2").Split('\n')[1]).RootElement;
        Assert.Equal("transfer", transfer.GetProperty("type").GetString());
        // The journal records the SHA-256 as 64 hexadecimal characters.
        Assert.Equal(64, transfer.GetProperty("file").GetProperty("sha256").GetString()!.Length);

        // A target whose parent directory does not exist is refused with 250.
        Assert.Equal(250, w.Run(null, "upload", "--host", alias, local, @"C:\in\absent\x.bin").Code);
    }
}
