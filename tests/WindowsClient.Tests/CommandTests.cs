/*
 * Runs the built windows-client binary in a fresh temporary Workspace for each test and checks its
 * exit codes, stdout and stderr. The commands covered need no reachable host: help, policy
 * patterns, sessions, host declarations, and the policy refusals of exec and upload. Hosts are
 * declared on a free local port where nothing listens, so every expected result comes from local
 * checks. The codes follow ExitCodes: 0 success, 250 configuration, 252 usage, 253 unknown to the
 * policy, 254 denied.
 */
using System.Text.Json;
using Xunit;

namespace WindowsClient.Tests;

/// <summary>Les jobs locaux, par le binaire construit, sans hôte distant.</summary>
public sealed class CommandTests
{
    [Fact]
    public void HelpVersionAndReadmeArePrinted()
    {
        using var w = new Workspace();
        var help = w.Run(null, "--help");
        Assert.Equal(0, help.Code);
        Assert.Contains("Codes de sortie", help.Out);
        // The version output must be the program name followed by exactly one three-part number.
        Assert.Matches(@"^windows-client \d+\.\d+\.\d+\s*$", w.Run(null, "--version").Out);
        Assert.StartsWith("# windows-client", w.Run(null, "--readme").Out);
    }

    [Fact]
    public void PolicyPatternsAreSavedListedAndChecked()
    {
        using var w = new Workspace();
        // The pattern read from stdin loses its trailing CRLF; the list below shows it as
        // Get-Date*.
        Assert.Equal(0, w.Run("Get-Date*\r\n", "policy", "allow", "--pattern-stdin").Code);
        Assert.Equal(0, w.Run(null, "policy", "deny", "Get-Service*").Code);
        Assert.Equal(0, w.Run(null, "policy", "allow-upload", @"C:\in\*").Code);
        // A deny pattern that differs from an existing allow pattern only in case is refused with
        // 252.
        Assert.Equal(252, w.Run(null, "policy", "deny", "get-date*").Code);

        // Separate arguments are joined into one command and compared without regard to case.
        Assert.Equal(0, w.Run(null, "policy", "check", "get-date", "-Format", "yyyy").Code);
        // Expected to be denied with 254, although no deny pattern added here covers it.
        Assert.Equal(254, w.Run(null, "policy", "check", "Format-Volume -DriveLetter D").Code);
        // One denied segment after the semicolon is enough to deny the whole command.
        Assert.Equal(254, w.Run("Get-Date; Get-Service x", "policy", "check", "--command-stdin").Code);
        // No allow or deny pattern matches, so the decision is unknown (253).
        Assert.Equal(253, w.Run(null, "policy", "check", "Get-Item x").Code);

        var list = JsonDocument.Parse(w.Run(null, "policy", "list", "--json").Out).RootElement;
        Assert.Equal(["Get-Date*"], list.GetProperty("allow").EnumerateArray().Select(e => e.GetString()));
        Assert.Contains("Get-Service*", list.GetProperty("deny").EnumerateArray().Select(e => e.GetString()));
        Assert.Equal([@"C:\in\*"], list.GetProperty("upload").EnumerateArray().Select(e => e.GetString()));

        // Removal also reads its pattern from stdin; afterwards Get-Date falls back to unknown.
        Assert.Equal(0, w.Run("Get-Date*", "policy", "remove", "--pattern-stdin").Code);
        Assert.Equal(253, w.Run(null, "policy", "check", "Get-Date").Code);
        // The text listing prints (vide) under an empty section.
        Assert.Contains("allow:\n  (vide)", w.Run(null, "policy", "list").Out);
    }

    [Fact]
    public void SessionsAreStartedListedAndEnded()
    {
        using var w = new Workspace();
        // With --no-sessions, session start still succeeds but leaves no .log directory in the
        // workspace.
        Assert.Equal(0, w.Run(null, "--no-sessions", "session", "start", "ghost").Code);
        Assert.False(Directory.Exists(Path.Combine(w.Directory, ".log")));

        // session start prints the new id on stdout; a second start with the same id fails with
        // 252.
        Assert.Equal("s1", w.Run(null, "session", "start", "s1").Out.Trim());
        Assert.Equal(252, w.Run(null, "session", "start", "s1").Code);
        var current = JsonDocument.Parse(w.Run(null, "session", "current", "--json").Out).RootElement;
        Assert.Equal("s1", current.GetProperty("id").GetString());
        Assert.Equal("active", current.GetProperty("state").GetString());

        // --session with an unknown id starts that session, and the list below reports it as
        // active.
        Assert.Equal(0, w.Run(null, "--session", "s2", "policy", "list").Code);
        Assert.Equal(0, w.Run(null, "session", "end", "s1").Code);
        var list = JsonDocument.Parse(w.Run(null, "session", "list", "--json").Out).RootElement.EnumerateArray()
            .ToDictionary(s => s.GetProperty("id").GetString()!, s => s.GetProperty("state").GetString());
        Assert.Equal(new Dictionary<string, string?> { ["s1"] = "ended", ["s2"] = "active" }, list);
        // An ended session can't be used again.
        Assert.Equal(252, w.Run(null, "--session", "s1", "policy", "list").Code);

        // The s1 journal holds exactly the start and end events, in that order.
        string[] journal = w.Journal("s1").Split('\n', StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(["session_started", "session_ended"],
            journal.Select(line => JsonDocument.Parse(line).RootElement.GetProperty("type").GetString()));
    }

    [Fact]
    public void HostsAreDeclaredListedWithoutSecretsAndRemoved()
    {
        using var w = new Workspace();
        string port = Workspace.FreePort().ToString();
        // Nothing listens on the port, so the winrm host is registered with a warning on stderr.
        var winrm = w.Run("s3cret-pass\n", "host", "add", "w1", "--host", "127.0.0.1", "--port", port, "--user", "admin", "--password-stdin");
        Assert.Equal(0, winrm.Code);
        Assert.Contains("hôte enregistré sans vérification", winrm.Err);
        Assert.Equal(0, w.Run(null, "host", "add", "s1", "--type", "openssh", "--host", "127.0.0.1", "--port", port,
            "--user", "admin", "--key", w.SshKey()).Code);

        string json = w.Run(null, "host", "list", "--json").Out;
        var hosts = JsonDocument.Parse(json).RootElement;
        // Without --auth the winrm host gets negotiate; --key gives privateKey.
        Assert.Equal("negotiate", hosts.GetProperty("w1").GetProperty("authMethod").GetString());
        Assert.Equal("privateKey", hosts.GetProperty("s1").GetProperty("authMethod").GetString());
        // Host listings must carry neither the password nor the key text.
        Assert.DoesNotContain("s3cret-pass", json);
        Assert.DoesNotContain("PRIVATE KEY", json);

        Assert.Equal(0, w.Run(null, "host", "remove", "w1").Code);
        Assert.DoesNotContain("w1", w.Run(null, "host", "list").Out);
        // Removing a host also removes its secret from credentials.json.
        Assert.DoesNotContain("s3cret-pass", File.ReadAllText(Path.Combine(w.ConfigDirectory, "credentials.json")));
    }

    [Fact]
    public void ExecIsStoppedByThePolicyBeforeAnyConnection()
    {
        using var w = new Workspace();
        w.Run("pass", "host", "add", "w1", "--host", "127.0.0.1", "--port", Workspace.FreePort().ToString(), "--user", "admin", "--password-stdin");

        // Policy refusals happen before any connection, since nothing would answer on the declared
        // port.
        Assert.Equal(254, w.Run(null, "exec", "--host", "w1", "--", "Format-Volume", "-DriveLetter", "D").Code);
        var unknown = w.Run(null, "exec", "--host", "w1", "--", "Get-Item", @"C:\x");
        Assert.Equal(253, unknown.Code);
        // The suggested command wraps the text in single quotes; the next check shows that an
        // embedded quote is doubled.
        Assert.Contains(@"windows-client policy allow 'Get-Item C:\x'", unknown.Err);
        Assert.Contains(@"windows-client policy deny  'Get-Item C:\l''x'", w.Run(null, "exec", "--host", "w1", "--", "Get-Item", @"C:\l'x").Err);

        var json = w.Run("Get-Item x\n", "exec", "--host", "w1", "--json", "--command-stdin");
        Assert.Equal(253, json.Code);
        var result = JsonDocument.Parse(json.Out).RootElement;
        Assert.Equal("unknown", result.GetProperty("decision").GetString());
        // With no remote run, remoteExitCode is serialized as null.
        Assert.Equal(JsonValueKind.Null, result.GetProperty("remoteExitCode").ValueKind);
    }

    [Fact]
    public void UploadToAnUncoveredPathIsRefusedWithoutConnecting()
    {
        using var w = new Workspace();
        w.Run("pass", "host", "add", "w1", "--host", "127.0.0.1", "--port", Workspace.FreePort().ToString(), "--user", "admin", "--password-stdin");
        w.Run(null, "policy", "allow-upload", @"C:\in\*");

        // A remote path ending in a separator gets the local file name appended before the upload
        // policy check.
        var upload = w.Run(null, "upload", "--host", "w1", w.File("a.txt", "x"), @"C:\out\");
        Assert.Equal(253, upload.Code);
        Assert.Contains(@"policy allow-upload 'C:\out\a.txt'", upload.Err);
        Assert.Contains(@"policy allow-upload 'C:\l''out\a.txt'", w.Run(null, "upload", "--host", "w1", w.File("a.txt", "x"), @"C:\l'out\").Err);
    }

    [Fact]
    public void AnErrorWithJsonIsPrintedAsJson()
    {
        using var w = new Workspace();
        var run = w.Run(null, "exec", "--host", "nope", "--json", "--", "Get-Date");
        Assert.Equal(250, run.Code);
        // With --json the failure goes to stdout as an object whose result holds exitCode and
        // error.
        var result = JsonDocument.Parse(run.Out).RootElement.GetProperty("result");
        Assert.Equal(250, result.GetProperty("exitCode").GetInt32());
        Assert.Contains("nope", result.GetProperty("error").GetString());
    }
}
