/*
 * Returns the README.md resource embedded in the assembly, read whole into one string.
 */
namespace WindowsClient.Console.Core;

/// <summary>README.md embarqué dans le binaire (<c>--readme</c>).</summary>
public static class EmbeddedReadme
{
    public static string Load()
    {
        using Stream stream = typeof(EmbeddedReadme).Assembly.GetManifestResourceStream("README.md")!;
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
