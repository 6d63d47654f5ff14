using System.Text;

namespace WindowsClient.Console.Core;

/// <summary>
/// Réception de fichier (E4) : scripts PowerShell composés par le moteur et exécutés sur le distant.
/// Les chemins y sont embarqués en base64 (UTF-16 LE), sans quotage à échapper.
/// </summary>
public static class TransferScripts
{
    /// <summary>Réponse de la sonde : la destination est un dossier.</summary>
    public const string ProbeDirectory = "dir";

    /// <summary>Réponse de la sonde : la destination est un fichier existant.</summary>
    public const string ProbeFile = "file";

    /// <summary>Réponse de la sonde : la destination n'existe pas, son dossier parent existe.</summary>
    public const string ProbeNew = "new";

    /// <summary>Réponse de la sonde : ni la destination ni son dossier parent n'existent.</summary>
    public const string ProbeAbsent = "absent";

    /// <summary>Expression PowerShell restituant le chemin donné, transmis en base64 UTF-16 LE.</summary>
    public static string Embed(string path)
    {
        // UTF-16 LE matches PowerShell's Encoding.Unicode, and base64 contains no quote, so
        // wrapping it in single quotes needs no escaping.
        var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(path));
        return $"[System.Text.Encoding]::Unicode.GetString(" +
               $"[System.Convert]::FromBase64String('{encoded}'))";
    }

    /// <summary>
    /// Script de sonde d'état de destination : écrit une ligne parmi <c>dir</c>, <c>file</c>, <c>new</c>
    /// (parent existant) ou <c>absent</c> (parent inexistant).
    /// </summary>
    public static string BuildProbe(string destinationPath)
    {
        var destination = Embed(destinationPath);
        // Container is tested first because a bare Test-Path is also true for folders.
        return $"$p = {destination}\n" +
               $"if (Test-Path -LiteralPath $p -PathType Container) {{ '{ProbeDirectory}' }}\n" +
               $"elseif (Test-Path -LiteralPath $p) {{ '{ProbeFile}' }}\n" +
               "else {\n" +
               "$parent = [System.IO.Path]::GetDirectoryName($p)\n" +
               $"if ($parent -and (Test-Path -LiteralPath $parent -PathType Container)) {{ '{ProbeNew}' }}" +
               $" else {{ '{ProbeAbsent}' }}\n" +
               "}\n";
    }

    /// <summary>
    /// Script de réception du transfert : crée (ou écrase) le fichier de destination, y copie l'entrée
    /// standard, puis écrit sur stdout l'empreinte SHA256 en hexadécimal minuscule du fichier écrit et
    /// sort sur 0. Tout échec est écrit sur stderr et sort sur 1.
    /// </summary>
    public static string BuildReceiver(string destinationPath)
    {
        return
            "$ErrorActionPreference = 'Stop'\n" +
            "$destinationPath = " +
            Embed(destinationPath) +
            "\n" +
            "try {\n" +
            "$destination = [System.IO.File]::Open($destinationPath, [System.IO.FileMode]::Create, " +
            "[System.IO.FileAccess]::Write)\n" +
            "[System.Console]::OpenStandardInput().CopyTo($destination)\n" +
            "$destination.Dispose()\n" +
            "$sha256 = [System.Security.Cryptography.SHA256]::Create()\n" +
            "$content = [System.IO.File]::OpenRead($destinationPath)\n" +
            "[System.Console]::Out.WriteLine([System.BitConverter]::ToString($sha256.ComputeHash($content)).Replace('-', '').ToLowerInvariant())\n" +
            "$content.Dispose()\n" +
            "exit 0\n" +
            "} catch {\n" +
            "[System.Console]::Error.WriteLine($_.ToString())\n" +
            "exit 1\n" +
            "}\n";
    }
}
