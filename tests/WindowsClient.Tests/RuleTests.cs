/*
 * Tests the rules that the commands rely on by calling the library directly, without the binary.
 * They cover glob matching, policy evaluation per command segment, remote path normalization,
 * session states, capped buffers, stdin decoding, host validation and clamping of remote exit
 * codes. Each case gives an input and its expected result.
 */
using System.Text;
using WindowsClient.Console.Core;
using Xunit;

namespace WindowsClient.Tests;

/// <summary>Les règles sur lesquelles les jobs reposent.</summary>
public sealed class RuleTests
{
    [Theory]
    [InlineData("Get-Date*", "get-date -Format yyyy", true)]
    [InlineData(@"C:\in\*", @"C:\in\a.txt", true)]
    [InlineData("Get-Item (x)", "Get-Item (x)", true)]
    [InlineData("Get-Item (x)", "Get-Item x", false)]
    [InlineData("Get-Date", "Get-Date -Format yyyy", false)]
    [InlineData("*-Date", "Get-Date\n", false)]
    public void GlobMatchesTheWholeTextWithStarAsAnyRun(string pattern, string text, bool expected) =>
        Assert.Equal(expected, GlobMatcher.IsMatch(pattern, text));

    /// <summary>
    /// Every segment split at | or ; must be allowed. Quoted text is not split. A $(...)
    /// subexpression or an iex call stays unknown even though iex* is allowed.
    /// </summary>
    [Theory]
    [InlineData("Get-Date -Format yyyy | Get-Date", PolicyDecisionEnum.Allow)]
    [InlineData("Get-Date -Danger now", PolicyDecisionEnum.Deny)]
    [InlineData("Get-Date; Get-Item x", PolicyDecisionEnum.Unknown)]
    [InlineData("Get-Date $(Remove-Item x)", PolicyDecisionEnum.Unknown)]
    [InlineData("Get-Date '$(not run)'", PolicyDecisionEnum.Allow)]
    [InlineData("iex 'Get-Date'", PolicyDecisionEnum.Unknown)]
    [InlineData("Get-Date -Format 'a;b|c'", PolicyDecisionEnum.Allow)]
    [InlineData("Get-Date -Format \"a & Get-Item x\"", PolicyDecisionEnum.Allow)]
    public void PolicyDecidesEverySegment(string command, PolicyDecisionEnum expected)
    {
        // Loading from an absent directory gives an empty policy, which the test then fills.
        var policy = PolicyStore.Load(Path.Combine(Path.GetTempPath(), "wc-absent"));
        policy.Allow.AddRange(["Get-Date*", "iex*"]);
        policy.Deny.Add("Get-Date -Danger*");
        Assert.Equal(expected, PolicyEvaluator.Evaluate(policy, command).Decision);
    }

    [Fact]
    public void AnEmptyCommandIsAUsageError()
    {
        var policy = PolicyStore.Load(Path.Combine(Path.GetTempPath(), "wc-absent"));
        // A command made only of separators and spaces is a usage error (252).
        Assert.Equal(252, Assert.Throws<CliException>(() => PolicyEvaluator.Evaluate(policy, " ; ")).ExitCode);
    }

    [Theory]
    [InlineData(" C:/a//b/ ", @"C:\a\b\")]
    [InlineData(@"C:\", @"C:\")]
    [InlineData(@"\\srv\share\x", @"\\srv\share\x")]
    public void RemotePathIsNormalized(string path, string expected) => Assert.Equal(expected, RemotePath.Normalize(path));

    /// <summary>
    /// Blank, bare-drive, drive-relative, parent-segment, server-only UNC and relative paths are
    /// each refused with 252.
    /// </summary>
    [Theory]
    [InlineData("  ")]
    [InlineData("C:")]
    [InlineData("C:dir")]
    [InlineData(@"C:\a\..\b")]
    [InlineData(@"\\srv")]
    [InlineData(@"dir\file")]
    public void RemotePathRefusesWhatIsNotAnAbsoluteLiteralPath(string path) =>
        Assert.Equal(252, Assert.Throws<CliException>(() => RemotePath.Normalize(path)).ExitCode);

    [Fact]
    public void SessionStateEndedFirstThenStrictInactivityWindow()
    {
        var now = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        var session = new SessionInfo { Id = "s", LastActivityAt = now.AddMinutes(-10) };
        // Inactive for exactly 10 minutes with a limit of 10 is still Active; one second more
        // makes it Expired.
        Assert.Equal(SessionStateEnum.Active, session.State(10, now));
        Assert.Equal(SessionStateEnum.Expired, session.State(10, now.AddSeconds(1)));
        session.EndedAt = now;
        // Once EndedAt is set the state is Ended, however long the session has been inactive.
        Assert.Equal(SessionStateEnum.Ended, session.State(10, now.AddDays(1)));
    }

    [Fact]
    public void CappedBufferKeepsTheFirstBytesAndFlagsTheRest()
    {
        var exact = new CappedBuffer(4);
        // Writing exactly the capacity does not set Truncated.
        exact.Write("abcd"u8.ToArray(), 4);
        Assert.False(exact.Truncated);

        var buffer = new CappedBuffer(4);
        buffer.Write("abc"u8.ToArray(), 3);
        buffer.Write("def"u8.ToArray(), 3);
        // After 3 + 3 + 1 bytes into a capacity of 4, only abcd is kept and Truncated is set.
        buffer.Write("g"u8.ToArray(), 1);
        Assert.Equal("abcd", buffer.Text());
        Assert.True(buffer.Truncated);
    }

    [Fact]
    public void StdinIsDecodedFromItsBomAndTrimmedOfLineBreaks()
    {
        byte[] utf16 = [.. Encoding.Unicode.GetPreamble(), .. Encoding.Unicode.GetBytes("Get-Item \"é\" \r\n\r\n")];
        // The UTF-16 BOM selects the decoding; the trailing line breaks are removed and the
        // trailing space stays.
        Assert.Equal("Get-Item \"é\" ", Terminal.DecodeInput(new MemoryStream(utf16), "commande"));
        // The UTF-8 BOM is dropped and only trailing line breaks are removed, so the leading
        // newline survives.
        Assert.Equal("\nx", Terminal.DecodeInput(new MemoryStream("\uFEFF\nx\n"u8.ToArray()), "commande"));
        // Input made only of line breaks is empty after trimming and fails with 252.
        Assert.Equal(252, Assert.Throws<CliException>(() => Terminal.DecodeInput(new MemoryStream("\r\n"u8.ToArray()), "motif")).ExitCode);
    }

    [Fact]
    public void HostValidationMatchesAuthenticationToTransport()
    {
        new HostConfig { Type = HostTypeEnum.Openssh, HostName = "h", UserName = "u", AuthMethod = AuthMethodEnum.PrivateKey }.Validate("s");
        new HostConfig { Type = HostTypeEnum.Winrm, HostName = "h", UserName = "u", AuthMethod = AuthMethodEnum.Basic, UseSsl = true }.Validate("w");
        HostConfig[] invalid =
        [
            new() { Type = HostTypeEnum.Winrm, HostName = "h", AuthMethod = AuthMethodEnum.Negotiate },
            new() { Type = HostTypeEnum.Winrm, HostName = "h", UserName = "u", AuthMethod = AuthMethodEnum.PrivateKey },
            new() { Type = HostTypeEnum.Winrm, HostName = "h", UserName = "u", AuthMethod = AuthMethodEnum.Basic },
        ];
        // Each is refused with 250: winrm without a user, winrm with privateKey, and basic without
        // SSL.
        Assert.All(invalid, host => Assert.Equal(250, Assert.Throws<CliException>(() => host.Validate("x")).ExitCode));
    }

    [Theory]
    [InlineData(0, 0)]
    [InlineData(249, 249)]
    [InlineData(250, 249)]
    [InlineData(-1, 249)]
    public void RemoteExitCodesNeverReadAsTheProgramsOwn(int remote, int expected) =>
        Assert.Equal(expected, ExitCodes.ClampRemote(remote));
}
