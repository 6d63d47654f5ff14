using System.Security.Cryptography;

namespace WindowsClient.Console.Core;

/// <summary>Taille et empreinte SHA-256 (hexadécimal minuscule) d'un fichier transféré.</summary>
public sealed record FileMetadata(long Length, string Sha256)
{
    public static FileMetadata OfLocalFile(FileInfo file)
    {
        using FileStream stream = file.OpenRead();
        return new FileMetadata(file.Length, Convert.ToHexStringLower(SHA256.HashData(stream)));
    }
}

/// <summary>Transfert effectué : fichier envoyé, chemin distant effectivement écrit, durée.</summary>
public sealed record TransferResult(FileMetadata File, string EffectiveRemotePath, long DurationMs);
