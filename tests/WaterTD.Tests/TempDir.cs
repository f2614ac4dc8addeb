using System.IO;
using Xunit;

namespace WaterTD.Tests
{
    static class TempDir
    {
        public static string Make()
        {
            var dir = Path.Combine(Path.GetTempPath(), "watertd-tests", Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    // Tests that touch the engine's static state run one at a time.
    [CollectionDefinition("engine", DisableParallelization = true)]
    public class EngineCollection { }
}
