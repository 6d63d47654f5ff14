using System.Text;

namespace WindowsClient.Console.Core;

public static class PowerShellEnvelope
{
    public const string WindowsPowerShellExecutable = "powershell.exe";

    /// <summary>Exécutable PowerShell : <c>pwsh</c> pour PowerShell 7, sinon Windows PowerShell.</summary>
    public static string ExecutableName(ShellEnum shell) =>
        shell == ShellEnum.Pwsh ? "pwsh" : "powershell";

    /// <summary>
    /// The command runs inside a script block so that its streams can be merged and routed; a
    /// terminating error goes to the catch and gives exit code 1.
    /// </summary>
    public static string BuildScript(string command)
    {
        // Sortie en UTF-8 ; les flux 2 à 6 sont redirigés dans le pipeline : erreurs, avertissements, commentaires,
        // débogage et informations partent sur stderr, le reste sur stdout. Le code de sortie reprend LASTEXITCODE,
        // sinon le succès de la commande.
        return "$ProgressPreference = 'SilentlyContinue'\n" +
               "[Console]::OutputEncoding = [System.Text.Encoding]::UTF8\n" +
               "$OutputEncoding = [System.Text.Encoding]::UTF8\n" +
               "$__wcOk = $true\n" +
               "try {\n" +
               "& {\n" +
               command + "\n" +
               "$script:__wcOk = $?\n" +
               "} 2>&1 3>&1 4>&1 5>&1 6>&1 | ForEach-Object {\n" +
               "if ($_ -is [System.Management.Automation.ErrorRecord]) { [Console]::Error.WriteLine($_.ToString()) }\n" +
               "elseif ($_ -is [System.Management.Automation.WarningRecord]) { [Console]::Error.WriteLine('AVERTISSEMENT : ' + $_.Message) }\n" +
               "elseif ($_ -is [System.Management.Automation.VerboseRecord]) { [Console]::Error.WriteLine('COMMENTAIRES : ' + $_.Message) }\n" +
               "elseif ($_ -is [System.Management.Automation.DebugRecord]) { [Console]::Error.WriteLine('DÉBOGUER : ' + $_.Message) }\n" +
               "elseif ($_ -is [System.Management.Automation.InformationRecord]) { [Console]::Error.WriteLine($_.ToString()) }\n" +
               "else { $_ }\n" +
               "}\n" +
               "} catch {\n" +
               "[Console]::Error.WriteLine($_.ToString())\n" +
               "$host.SetShouldExit(1)\n" +
               "return\n" +
               "}\n" +
               "if ($null -ne $LASTEXITCODE) { $host.SetShouldExit($LASTEXITCODE) }\n" +
               "elseif ($__wcOk) { $host.SetShouldExit(0) }\n" +
               "else { $host.SetShouldExit(1) }\n";
    }

    /// <summary>
    /// Base64 du script enveloppé UTF-16 LE (EncodedCommand) ; l'invocation passe par <c>powershell -EncodedCommand … </c>.
    /// </summary>
    public static string EncodeCommand(string script) => Convert.ToBase64String(Encoding.Unicode.GetBytes(script));

    /// <summary>Arguments remis à PowerShell pour exécuter le script enveloppé de la commande.</summary>
    public static string BuildArguments(string command) =>
        $"-NoProfile -NonInteractive -EncodedCommand {EncodeCommand(BuildScript(command))}";

    /// <summary>Ligne de commande complète : exécutable (<see cref="ExecutableName"/>) et arguments.</summary>
    public static string BuildCommandLine(ShellEnum shell, string command) =>
        $"{ExecutableName(shell)} {BuildArguments(command)}";
}
