/*
 * Boots the player host on a fresh save directory and drives it by text commands: "frames 10" must
 * advance Time.frameCount by exactly ten, and an unknown command still returns true but prints an
 * error line.
 */
using System.IO;
using UnityEngine;
using WaterTD.Player;
using Xunit;

namespace WaterTD.Tests
{
    [Collection("engine")]
    public class PlayerTests
    {
        [Fact]
        public void ThePlayerBootsAndRunsFrames()
        {
            Engine.SetPaths(TempDir.Make());
            Host.Boot();
            var output = new StringWriter();
            var host = new Host(output);
            int before = Time.frameCount;
            Assert.True(host.Run("frames 10"));
            Assert.Equal(before + 10, Time.frameCount);
            Assert.True(host.Run("dance"));
            Assert.Contains("unknown command 'dance'", output.ToString());
        }
    }
}
