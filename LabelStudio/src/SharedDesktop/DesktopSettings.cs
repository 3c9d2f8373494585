using DesktopInterchange;
using System.Text.Json;

namespace SharedDesktop;

/// <summary>Settings saved through the application's atomic writer.</summary>
public static class DesktopSettings
{
    /// <summary>
    /// Serializes into the stream Tabular.AtomicWrite supplies, using
    /// LabelStudio.Persistence.Options.
    /// </summary>
    public static void AtomicSave<T>(string path, T value)
        => Tabular.AtomicWrite(path, stream => JsonSerializer.Serialize(stream, value, LabelStudio.Persistence.Options));
}
