using System.IO;
using WaterTD.Player;
using Xunit;

namespace WaterTD.Tests
{
    static class TempDir
    {
        public static string Make()
        {
            // A random name per call, so tests never share files.
            var dir = Path.Combine(Path.GetTempPath(), "watertd-tests", Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    // Playing through the player: scene loads and page fades take frames, so let the page settle
    // and wait for a button or a line to show.
    static class Play
    {
        public static string Shown() => string.Join(" | ", Host.ScreenLines());
        public static void Click(Host host, string label)
        {
            // 20 frames first: the old page may still be fading out and still show the button.
            host.Run("frames 20");
            // Capped at 900 frames, so a missing button fails with the screen lines instead of
            // hanging.
            for (int i = 0; i < 900 && Host.FindButton(label) == null; i++) host.Run("frames 1");
            Assert.True(Host.FindButton(label) != null, $"no button '{label}' in: {Shown()}");
            host.Run("click " + label);
        }
        public static void WaitFor(Host host, string line, int frames = 900)
        {
            for (int i = 0; i < frames && !Host.ScreenLines().Contains(line); i++) host.Run("frames 1");
            Assert.True(Host.ScreenLines().Contains(line), $"no '{line}' in: {Shown()}");
        }
    }

    // Tests that touch the engine's static state run one at a time.
    [CollectionDefinition("engine", DisableParallelization = true)]
    public class EngineCollection { }
}
