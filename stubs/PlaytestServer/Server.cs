// Stand-in for WaterTD's playtest stats server, which is the game's own and can't be had here.
// It listens on 127.0.0.1 at the given port, takes the batches that PlaytestSender POSTs (a JSON
// array of records), appends each record as one line to a file, and answers {"ok": true} once the
// batch is stored, {"ok": false, ...} when it is not (bad JSON, or the file can't be written).
//   dotnet run --project stubs/PlaytestServer -- PORT [FILE]      (FILE defaults to playtest-records.jsonl)
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace WaterTD.PlaytestServer
{
    public sealed class Server : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        readonly string file;
        public string Url { get; }

        public Server(int port, string file)
        {
            this.file = file;
            Url = $"http://127.0.0.1:{port}/";
            listener.Prefixes.Add(Url);
        }

        public void Start()
        {
            listener.Start();
            Task.Run(Loop);
        }

        async Task Loop()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                Answer(ctx);
            }
        }

        void Answer(HttpListenerContext ctx)
        {
            int status = 200;
            string reply;
            try
            {
                if (ctx.Request.HttpMethod != "POST") { status = 405; reply = "{\"ok\": false, \"error\": \"POST a JSON array\"}"; }
                else
                {
                    string body;
                    using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
                    using var doc = JsonDocument.Parse(body);
                    if (doc.RootElement.ValueKind != JsonValueKind.Array) throw new JsonException("not an array");
                    var lines = new StringBuilder();
                    foreach (var record in doc.RootElement.EnumerateArray()) lines.Append(record.GetRawText()).Append('\n');
                    lock (this) File.AppendAllText(file, lines.ToString());
                    reply = $"{{\"ok\": true, \"stored\": {doc.RootElement.GetArrayLength()}}}";
                    Console.WriteLine($"stored {doc.RootElement.GetArrayLength()} record(s)");
                }
            }
            catch (JsonException e) { status = 400; reply = JsonSerializer.Serialize(new { ok = false, error = e.Message }); }
            catch (IOException e) { status = 500; reply = JsonSerializer.Serialize(new { ok = false, error = e.Message }); }
            catch (UnauthorizedAccessException e) { status = 500; reply = JsonSerializer.Serialize(new { ok = false, error = e.Message }); }
            var bytes = Encoding.UTF8.GetBytes(reply);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        public void Dispose() { if (listener.IsListening) listener.Stop(); listener.Close(); }

        public static int Main(string[] args)
        {
            if (args.Length < 1 || !int.TryParse(args[0], out int port))
            {
                Console.Error.WriteLine("usage: PlaytestServer PORT [FILE]");
                return 2;
            }
            string file = Path.GetFullPath(args.Length > 1 ? args[1] : "playtest-records.jsonl");
            using var server = new Server(port, file);
            server.Start();
            Console.WriteLine($"playtest stats stand-in on {server.Url}, records to {file}");
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            return 0;
        }
    }
}
