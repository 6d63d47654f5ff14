/*
 * Gives each test a temporary directory and runs the built binary there with --config-dir pointing
 * to its config subdirectory. Each run is fed the given stdin and returns the exit code, stdout
 * and stderr. Helpers write files, generate an ed25519 key, find a session journal and pick a free
 * TCP port. Dispose deletes the whole directory.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace WindowsClient.Tests;

/// <summary>Répertoires de travail et de configuration temporaires ; lance le binaire construit comme un utilisateur.</summary>
internal sealed class Workspace : IDisposable
{
    public string Directory { get; } = System.IO.Directory.CreateTempSubdirectory("wc-").FullName;

    public string ConfigDirectory => Path.Combine(Directory, "config");

    public string LogDirectory => Path.Combine(Directory, ".log", "windows-client");

    public (int Code, string Out, string Err) Run(string? stdin, params string[] args)
    {
        var info = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "windows-client"))
        {
            WorkingDirectory = Directory,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        info.ArgumentList.Add("--config-dir");
        info.ArgumentList.Add(ConfigDirectory);
        foreach (string argument in args)
        {
            info.ArgumentList.Add(argument);
        }
        // Both variables are removed so that values set in the test runner's environment don't
        // reach the binary.
        info.Environment.Remove("WINDOWSCLIENT_HOME");
        info.Environment.Remove("WINDOWSCLIENT_NO_SESSIONS");
        using Process process = Process.Start(info)!;
        // Both output streams are read asynchronously before stdin is written and the process is
        // awaited, so a full pipe can't block the child.
        Task<string> output = process.StandardOutput.ReadToEndAsync();
        Task<string> error = process.StandardError.ReadToEndAsync();
        process.StandardInput.Write(stdin ?? "");
        // Closing stdin gives the binary end of input, which the --*-stdin options read up to.
        process.StandardInput.Close();
        process.WaitForExit();
        return (process.ExitCode, output.Result, error.Result);
    }

    public string File(string name, string content)
    {
        string path = Path.Combine(Directory, name);
        System.IO.File.WriteAllText(path, content);
        return path;
    }

    public string SshKey()
    {
        string path = Path.Combine(Directory, "id_ed25519");
        // The empty passphrase and -q make key generation non-interactive; ssh-keygen also writes
        // path.pub next to the key.
        Process.Start("ssh-keygen", ["-q", "-t", "ed25519", "-N", "", "-f", path])!.WaitForExit();
        return path;
    }

    public string Journal(string sessionId) =>
        System.IO.File.ReadAllText(System.IO.Directory.GetFiles(Path.Combine(LogDirectory, "sessions"), "*-" + sessionId + ".jsonl").Single());

    public static int FreePort()
    {
        // Binding to port 0 lets the OS pick a free port, which is released again before it is
        // returned.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose() => System.IO.Directory.Delete(Directory, recursive: true);
}
