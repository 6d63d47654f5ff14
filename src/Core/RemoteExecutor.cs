using System.Diagnostics;
using Renci.SshNet;

namespace WindowsClient.Console.Core;

/// <summary>Couche d'execution : ouvre la session (OpensshRunner ou WinrmRunner), execute, referme.</summary>
public static class RemoteExecutor
{
    // `connectMs` : temps d'ouverture de la session (connexion + authentification), rendu separement du resultat.
    // DurationMs du RemoteExecution retourne : duree de la commande elle-meme.
    public static RemoteExecution Execute(string alias, HostConfig host, HostCredential? credential,
        AppConfigStore configStore, string command, TimeSpan timeout,
        Action<byte[], int>? onStdout, Action<byte[], int>? onStderr, out long connectMs)
    {
        // Validate the host before any connection attempt, so a bad config fails without network
        // traffic.
        host.Validate(alias);
        // openssh : runner distinct de WinrmRunner.
        if (host.Type == HostTypeEnum.Openssh)
        {
            // The command line is built before the stopwatch starts, so connectMs covers only
            // connection and authentication.
            string commandLine = PowerShellEnvelope.BuildCommandLine(host.EffectiveShell, command);
            var sw = Stopwatch.StartNew();
            using SshClient client = OpensshRunner.Connect(alias, host, credential, configStore);
            // Read right after Connect returns; the command's own duration is reported separately
            // in the result's DurationMs.
            connectMs = sw.ElapsedMilliseconds;
            RemoteExecution result = OpensshRunner.Execute(client, alias, host.Transport, command, commandLine, timeout,
                onStdout, onStderr);
            // Explicit disconnect on the success path; the using still disposes the client if
            // Execute throws.
            client.Disconnect();
            return result;
        }
        using WinrmRunner runner = WinrmRunner.Create(alias, host, credential, configStore);
        // For WinRM, Open both opens the session and returns the connection time.
        connectMs = runner.Open();
        return runner.Execute(command, timeout, onStdout, onStderr);
    }
}
