/*
 * Checks the playtest sender's outbox against a real local server. The sender reads its endpoint
 * from playtest.cfg in the data directory, queues a session record into an outbox file under
 * AttemptLog.LogDir, and sends it as frames run. A server that answers not ok leaves the record in
 * place; once a working server listens on the same port, the record reaches the server's file and
 * the outbox is emptied.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using UnityEngine;
using WaterTD.Game;
using WaterTD.PlaytestServer;
using Xunit;

namespace WaterTD.Tests
{
    [Collection("engine")]
    public class PlaytestTests
    {
        /// <summary>
        /// Binding to port 0 lets the system choose a free loopback port; the listener is stopped
        /// again so that Server can bind that port.
        /// </summary>
        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        [Fact]
        public void TheOutboxEmptiesOnlyWhenTheServerSaysOk()
        {
            string data = TempDir.Make(), saves = TempDir.Make();
            int port = FreePort();
            File.WriteAllText(Path.Combine(data, "playtest.cfg"), $"http://127.0.0.1:{port}/");
            Engine.SetPaths(saves, data);
            // The existing singleton is destroyed so that Instance is created again under the new
            // paths.
            if (PlaytestSender.Instance != null) Object.DestroyImmediate(PlaytestSender.Instance.gameObject);
            var sender = PlaytestSender.Instance;                    // boots again, reading playtest.cfg
            string outbox = Path.Combine(AttemptLog.LogDir, PlaytestSender.OutboxName);

            // Refused: the server can't store the batch, so it answers ok: false and the record stays.
            using (var refusing = new Server(port, Path.Combine(data, "no-such-dir", "records.jsonl")))
            {
                // The records path sits under a directory that does not exist, so this server
                // cannot store a batch.
                refusing.Start();
                sender.QueueSession(2, 5);
                for (int i = 0; i < 5; i++) Engine.Frame();
                Assert.Contains("\"session\"", File.ReadAllText(outbox));
            }

            // Accepted, after the back-off: the record reaches the server's file and leaves the outbox.
            string records = Path.Combine(data, "records.jsonl");
            using (var server = new Server(port, records))
            {
                server.Start();
                // Runs up to 60 * 31 frames, stopping as soon as the outbox is gone or blank.
                for (int i = 0; i < 60 * 31 && File.Exists(outbox) && File.ReadAllText(outbox).Trim() != ""; i++) Engine.Frame();
                Assert.Contains("\"session\"", File.ReadAllText(records));
                Assert.Equal("", File.Exists(outbox) ? File.ReadAllText(outbox).Trim() : "");
            }
        }
    }
}
