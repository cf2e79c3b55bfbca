using System.Runtime.CompilerServices;

namespace ArcheAgeLive.Tests;

static class Setup
{
    // Store.Folder follows LocalApplicationData: a temporary folder, never the real one.
    [ModuleInitializer]
    internal static void DataFolder() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("archeagelive-").FullName);
}
