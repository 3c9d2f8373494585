using System.Runtime.CompilerServices;

namespace LabelStudio.Tests;

static class TestSetup
{
    /// <summary>The program's user data goes to a fresh folder, never to the real one.</summary>
    [ModuleInitializer]
    internal static void Initialize() => Persistence.Root = Directory.CreateTempSubdirectory("labelstudio-tests-").FullName;
}
