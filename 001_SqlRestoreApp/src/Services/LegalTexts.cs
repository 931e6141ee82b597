using System.IO;

namespace SqlRestore.App.Services;

/// <summary>The licence agreement and the third-party notices, shipped inside the app as plain texts.</summary>
public static class LegalTexts
{
    public static string Eula { get; } = Read("Eula.txt");

    public static string ThirdPartyNotices { get; } = Read("ThirdPartyNotices.txt");

    private static string Read(string name)
    {
        using var stream = typeof(LegalTexts).Assembly.GetManifestResourceStream(name)
            ?? throw new InvalidOperationException($"The text {name} is missing from this build.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
