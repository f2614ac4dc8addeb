/*
 * Collects opted-in playtest records in an on-disk outbox and posts them in batches to an endpoint
 * read from playtest.cfg. A singleton that survives scene loads is created on first access, which
 * Wake forces after the first scene loads. The queue methods append a JSON line only while queuing
 * is allowed. Update starts one Send coroutine at a time once the retry time passes, and Fail
 * lengthens the backoff. On quit, the first request is cancelled while a deadline-bounded flush
 * runs, and then the game quits again.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

namespace WaterTD.Game
{
    /// <summary>Local-first queue and sender for opted-in run statistics.</summary>
    public sealed class PlaytestSender : MonoBehaviour
    {
        static PlaytestSender instance;
        const string Tag = "[playtest]";

        public static PlaytestSender Instance
        {
            get
            {
                // Boot runs right after AddComponent, so every caller of the getter sees a loaded
                // State and outbox.
                if (instance == null)
                {
                    var go = new GameObject("PlaytestSender");
                    DontDestroyOnLoad(go);
                    instance = go.AddComponent<PlaytestSender>();
                    instance.Boot();
                }
                return instance;
            }
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Wake() { _ = Instance; }

        public PlaytestState State { get; private set; }
        PlaytestOutbox outbox;
        string url;
        readonly FpsMeter fps = new FpsMeter();
        /// <summary>
        /// Unscaled time before which Update starts no send; zero means send as soon as something
        /// is queued.
        /// </summary>
        float nextTry;
        float backoff = PlaytestRetry.FirstBackoff;
        /// <summary>
        /// Blocks overlapping Send coroutines; Send's finally clears it.
        /// </summary>
        bool sending;

        static string Dir => AttemptLog.LogDir;
        static string StatePath => Path.Combine(Dir, "playtest.json");
        public static string OutboxName => "stats-outbox.jsonl";

        void Boot()
        {
            State = PlaytestState.LoadOrCreate(StatePath);
            outbox = new PlaytestOutbox(Path.Combine(Dir, OutboxName));
            string cfg = Path.Combine(Application.dataPath, "playtest.cfg");
            // A read failure only logs, so url stays null and queuing stays off for the whole run.
            try { if (File.Exists(cfg)) url = File.ReadAllText(cfg).Trim(); }
            catch (Exception e) { Debug.LogWarning($"{Tag} could not read playtest.cfg: {e.Message}"); }
            if (string.IsNullOrEmpty(url))
                Debug.LogWarning($"{Tag} no endpoint in playtest.cfg: nothing will be queued.");
            // The remove-then-add keeps OnWantsToQuit registered exactly once, however many scenes
            // load.
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += (_, __) =>
            {
                fps.Reset();
                Application.wantsToQuit -= OnWantsToQuit;
                Application.wantsToQuit += OnWantsToQuit;
            };
            Application.wantsToQuit += OnWantsToQuit;
            Debug.Log($"{Tag} tester {State.tester}, consent {State.Consent}");
        }

        public void SetConsent(bool yes)
        {
            State.Consent = yes ? PlaytestConsent.On : PlaytestConsent.Off;
            State.Save(StatePath);
            // Withdrawing consent also discards whatever was already queued.
            if (!yes) Try(() => outbox.Clear());
        }

        /// <summary>
        /// Queuing needs consent as judged by Playtest.ShouldQueue and a non-empty endpoint.
        /// </summary>
        bool Queuing => Playtest.ShouldQueue(State.Consent, true) && !string.IsNullOrEmpty(url);

        public void QueueAttempt(string attemptLine)
        {
            if (!Queuing) return;
            Try(() => outbox.Append(PlaytestJson.WrapAttempt(Common(fps.SinceReset, fps.Low), attemptLine)));
        }
        public void QueueBuy(string node, int rank, int b, int c, int p)
        {
            if (!Queuing) return;
            Try(() => outbox.Append(PlaytestJson.Buy(Common(fps.Recent), node, rank, b, c, p)));
        }
        public void QueueSession(int cleared, int ranks)
        {
            if (!Queuing) return;
            Try(() => outbox.Append(PlaytestJson.Session(Common(null), cleared, ranks, Hardware())));
        }

        /// <summary>
        /// Every record gets the tester id, a build label, the current UTC time, the graphics
        /// device name and a fresh 32-hex-digit id; f and low may be null, as QueueSession passes.
        /// </summary>
        string Common(float? f, float? low = null) => PlaytestJson.Common(
            State.tester, "1.0.3+a753e1bea 2026-11-18 17:47", PlaytestJson.Utc(DateTime.UtcNow),
            f, SystemInfo.graphicsDeviceName, Guid.NewGuid().ToString("N"), low);
        static string Hardware()
        {
            var r = Screen.currentResolution;
            return PlaytestJson.Hardware(
                SystemInfo.processorType, SystemInfo.processorCount, SystemInfo.systemMemorySize,
                SystemInfo.graphicsMemorySize, Screen.width, Screen.height, Mathf.RoundToInt((float)r.refreshRateRatio.value),
                Screen.fullScreenMode.ToString(), GameSettings.UiScale, GameSettings.VSync,
                GameSettings.FrameCap, SystemInfo.operatingSystem, SystemInfo.graphicsDeviceType.ToString());
        }

        void Update()
        {
            fps.Tick(Time.unscaledDeltaTime);
            // No new send starts while the quit flush drives its own sends or one is in flight,
            // before nextTry, or with nothing queued.
            if (flushingForQuit || sending || !Queuing
                || Time.unscaledTime < nextTry || outbox.IsEmpty) return;
            StartCoroutine(Send(PlaytestRetry.TimeoutSeconds));
        }

        IEnumerator Send(int timeoutSeconds)
        {
            // Resetting lastSendOk lets QuitFlush read only this send's outcome.
            sending = true; lastSendOk = false;
            UnityWebRequest req = null;
            try
            {
                System.Collections.Generic.List<string> batch = null;
                int generation = 0;
                // The batch and the generation are read together; an exception logs and schedules
                // a retry through Fail.
                if (!Try(() => { batch = outbox.Take(PlaytestRetry.BatchSize); generation = outbox.Generation; })) { Fail("outbox unreadable"); yield break; }
                if (batch.Count == 0) { if (!Try(() => outbox.Drop(0))) Fail("outbox unwritable"); yield break; }
                UnityWebRequestAsyncOperation op;
                try
                {
                    UnityWebRequest.ClearCookieCache();
                    // The queued lines are joined as-is into one array, so {"a":1} and {"b":2}
                    // become [{"a":1},{"b":2}].
                    var body = Encoding.UTF8.GetBytes("[" + string.Join(",", batch) + "]");
                    req = new UnityWebRequest(url, "POST")
                    {
                        uploadHandler = new UploadHandlerRaw(body),
                        downloadHandler = new DownloadHandlerBuffer(),
                        timeout = timeoutSeconds,
                    };
                    req.SetRequestHeader("Content-Type", "application/json");
                    op = req.SendWebRequest();
                }
                catch (Exception e) { Fail("send threw: " + e.Message); yield break; }
                yield return op;
                string text = req.downloadHandler != null ? req.downloadHandler.text : null;
                // Success needs both a transport success and a body that PlaytestRetry.IsAccepted
                // approves; anything else backs off.
                if (req.result == UnityWebRequest.Result.Success && PlaytestRetry.IsAccepted(text))
                {
                    // Sent lines are dropped only if the generation read with the batch still
                    // matches; a failed drop is logged but still counts as success.
                    if (PlaytestRetry.SameGeneration(generation, outbox.Generation)) Try(() => outbox.Drop(batch.Count));
                    backoff = PlaytestRetry.FirstBackoff; nextTry = 0f; lastSendOk = true;
                }
                else Fail("send failed (" + req.result + " " + req.responseCode + ")");
            }
            finally { req?.Dispose(); sending = false; }
        }

        bool lastSendOk;
        bool flushingForQuit, quitFlushDone;
        bool OnWantsToQuit()
        {
            // Returning true lets the quit proceed; the editor and a finished flush never hold it.
            if (Application.isEditor || quitFlushDone || flushingForQuit) return true;
            bool waiting = false;
            Try(() => waiting = Queuing && !outbox.IsEmpty);
            if (!waiting) return true;
            flushingForQuit = true;
            StartCoroutine(QuitFlush());
            // Returning false cancels this quit; QuitFlush later calls Application.Quit, which
            // re-enters here and passes because quitFlushDone is set.
            return false;
        }
        IEnumerator QuitFlush()
        {
            float deadline = Time.unscaledTime + PlaytestRetry.QuitFlushSeconds;
            while (sending && Time.unscaledTime < deadline) yield return null;
            for (int attempt = 0; attempt < PlaytestRetry.QuitBatches && Time.unscaledTime < deadline; attempt++)
            {
                bool empty = true;
                Try(() => empty = outbox.IsEmpty);
                if (empty) break;
                // The request timeout is the whole seconds left, at least one: 2.7 s left gives 2,
                // and 0.4 s gives 1.
                int seconds = Mathf.Max(1, Mathf.FloorToInt(deadline - Time.unscaledTime));
                yield return StartCoroutine(Send(seconds));
                // The first failed batch ends the flush instead of retrying within it.
                if (!lastSendOk) break;
            }
            quitFlushDone = true;
            Application.Quit();
        }

        void Fail(string why)
        {
            Debug.Log($"{Tag} {why}, retry in {backoff} s");
            // The retry uses the current backoff, which then grows through PlaytestRetry.Next for
            // the next failure.
            nextTry = Time.unscaledTime + backoff;
            backoff = PlaytestRetry.Next(backoff);
        }
        /// <summary>
        /// Logs any exception and reports whether the action ran to completion.
        /// </summary>
        static bool Try(Action a) { try { a(); return true; } catch (Exception e) { Debug.LogWarning($"{Tag} {e.Message}"); return false; } }
    }

    /// <summary>Anonymous tester id and consent, persisted in the log directory.</summary>
    [Serializable]
    public sealed class PlaytestState
    {
        public string tester;
        public int consent; // PlaytestConsent
        public PlaytestConsent Consent { get => (PlaytestConsent)consent; set => consent = (int)value; }

        public static PlaytestState LoadOrCreate(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    var s = JsonUtility.FromJson<PlaytestState>(File.ReadAllText(path));
                    // Stored state is kept only with a 32-character tester id, the length of Guid
                    // "N" format; otherwise, or on any read or parse error, a new id is made and
                    // saved.
                    if (s != null && !string.IsNullOrEmpty(s.tester) && s.tester.Length == 32) return s;
                }
            }
            catch (Exception) { }
            var fresh = new PlaytestState { tester = Guid.NewGuid().ToString("N") };
            fresh.Save(path);
            return fresh;
        }
        public void Save(string path)
        {
            // A failed save only logs; the in-memory state stays as set.
            try { File.WriteAllText(path, JsonUtility.ToJson(this)); }
            catch (Exception e) { Debug.LogWarning($"[playtest] could not save state: {e.Message}"); }
        }
    }
}
