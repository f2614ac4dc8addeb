using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using WaterTD.ArtPipeline;
using WaterTD.Localization;

namespace WaterTD.Game
{
    public static class Ease
    {
        public static float OutCubic(float t)
        {
            t = Mathf.Clamp01(t);
            float u = 1f - t;
            // At t = 0.5 this gives 1 - 0.125 = 0.875.
            return 1f - u * u * u;
        }
        public static float OutBack(float t)
        {
            // The interface's settle: lands a hair past, comes back.
            t = Mathf.Clamp01(t);
            const float c1 = 1.70158f, c3 = c1 + 1f;
            float u = t - 1f;
            // At t = 0 this gives 1 - c3 + c1 = 0, and at t = 1 it gives 1.
            return 1f + c3 * u * u * u + c1 * u * u;
        }
        public static float InOutSine(float t) => -(Mathf.Cos(Mathf.PI * Mathf.Clamp01(t)) - 1f) / 2f;
        public static float OutSine(float t) => Mathf.Sin(Mathf.Clamp01(t) * Mathf.PI * 0.5f);
    }

    // Tiny coroutine-free tween runner. One component instance ticks a list of jobs; each job
    // owns a duration, an ease curve and a step. Used for settles, count-ups, fades and the
    // stagger between lines.
    public class Tween : MonoBehaviour
    {
        static Tween runner;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetForPlaySession()
        {
            // Runs at each play start so jobs and pool entries from an earlier session do not
            // carry over.
            jobs.Clear();
            freeJobs.Clear();
            runner = null;
        }

        static Job NewJob(float seconds, Func<float, float> ease, float delay, bool scaled = false)
        {
            var job = freeJobs.Count > 0 ? freeJobs.Pop() : new Job();
            // The floor keeps j.t / j.seconds finite, so a zero-length tween finishes on its first
            // tick at p = 1.
            job.t = 0f; job.seconds = Mathf.Max(0.0001f, seconds);
            job.delay = delay; job.scaled = scaled;
            job.ease = ease ?? Ease.OutCubic;
            return job;
        }

        public static void Run(float seconds, Action<float> step, Func<float, float> ease = null,
            float delay = 0f, Action done = null, bool scaled = false)
        {
            EnsureRunner();
            var job = NewJob(seconds, ease, delay, scaled);
            job.step = step; job.done = done;
            jobs.Add(job);
        }

        // Closure-free: state carries what a capturing lambda would have.
        public static void Run(float seconds, object state, Action<object, float> step,
            Func<float, float> ease = null, float delay = 0f, Action<object> done = null, bool scaled = false)
        {
            EnsureRunner();
            var job = NewJob(seconds, ease, delay, scaled);
            job.state = state; job.stepState = step; job.doneState = done;
            jobs.Add(job);
        }

        /// <summary>
        /// The ease here is linear because CountValue already applies OutCubic. With from 0 and to
        /// 100, half progress shows 88.
        /// </summary>
        public static void CountUp(Text label, int from, int to, float seconds, string format = "{0}")
        {
            // Caller passes an uppercase format if the label needs it.
            Run(seconds, t =>
            {
                // A destroyed Text compares equal to null, so the tween runs on but writes
                // nothing.
                if (label != null)
                    label.text = string.Format(format, Loc.Number(CountValue(from, to, t)));
            }, t => t);
        }

        // Pure: the value a CountUp shows at normalised progress `t01`. OutCubic eases.
        public static int CountValue(int from, int to, float t01)
            => Mathf.RoundToInt(Mathf.Lerp(from, to, Ease.OutCubic(t01)));

        // Delay for the line at `index`: index*step, capped.
        public static float Stagger(int index, float step, float max) => Mathf.Min(index * step, max);

        public static void CancelAll()
        {
            foreach (var j in jobs) Recycle(j);   // a scene change must not leak pooled jobs
            jobs.Clear();
        }

        static void Recycle(Job j)
        {
            j.Clear();
            // The pool is capped at 4096 idle jobs; any past that are left to the garbage
            // collector.
            if (freeJobs.Count < 4096)
                freeJobs.Push(j);
        }

        // Active job count; for tests and diagnostics.
        public static int Count => jobs.Count;

        // Tests tick the runner directly; this mirrors Update without a MonoBehaviour.
        public static void Advance(float dt) => Advance(dt, dt);

        // scaledDt drives only jobs flagged scaled:true; unscaled jobs take dt.
        public static void Advance(float dt, float scaledDt)
        {
            // Walking backwards lets RemoveAt(i) drop the current job without skipping one, and
            // jobs appended by a step or done callback wait until the next sweep.
            for (int i = jobs.Count - 1; i >= 0; i--)
            {
                var j = jobs[i];
                float step = j.scaled ? scaledDt : dt;

                if (j.delay > 0f)
                {
                    j.delay -= step;
                    if (j.delay > 0f)
                        continue;
                    // Overshoot past the delay counts as progress: a 0.02 delay hit by a 0.05 step
                    // leaves 0.03 for t.
                    step = -j.delay; j.delay = 0f;
                }

                j.t += step;
                float p = Mathf.Clamp01(j.t / j.seconds);
                try
                {
                    float v = j.ease(p);
                    j.step?.Invoke(v);
                    j.stepState?.Invoke(j.state, v);
                }
                catch (Exception ex)
                {
                    // Drop a throwing job and say so — never let it abort the sweep, or every
                    // later tween freezes for the rest of the session.
                    Debug.LogError($"Tween: a job threw and was dropped ({ex.GetType().Name}: {ex.Message})");
                    jobs.RemoveAt(i);
                    Recycle(j);
                    continue;
                }

                // The step has already been fed ease(1), so the final value lands exactly before
                // done fires.
                if (p >= 1f)
                {
                    jobs.RemoveAt(i);
                    // Copy these out first because Recycle clears them, and a done callback that
                    // starts a new tween may pop this same Job from the pool.
                    var done = j.done; var dState = j.doneState; var state = j.state;
                    Recycle(j);
                    // Callbacks run only after the job has left the list, so a done that calls Run
                    // or CancelAll does not disturb this sweep.
                    done?.Invoke();
                    dState?.Invoke(state);
                }
            }
        }

        static void EnsureRunner()
        {
            // A new scene must not inherit jobs that step destroyed state.
            if (!sceneHooked)
            {
                sceneHooked = true;
                UnityEngine.SceneManagement.SceneManager.sceneUnloaded += _ => CancelAll();
            }
            // Outside play mode no runner is made, so queued jobs move only when Advance is
            // called.
            if (runner != null || !Application.isPlaying)
                return;
            // Any runner left over is destroyed before a fresh one is made: a second runner
            // would double-step tweens.
            var existing = Resources.FindObjectsOfTypeAll<Tween>();
            foreach (var t in existing)
                if (t != null)
                    Destroy(t.gameObject);
            var go = new GameObject("Tween");
            go.hideFlags = HideFlags.HideInHierarchy;
            DontDestroyOnLoad(go);
            runner = go.AddComponent<Tween>();
        }

        // Caps each step: a frame-time spike must not jolt every tween.
        public const float MaxStep = 0.05f;

        void Update()
        {
            // A runner left by a prior play session yields rather than double-ticks.
            if (runner != this)
            {
                if (runner != null)
                    Destroy(gameObject);
                else
                    runner = this;
                return;
            }
            // Unscaled jobs follow VisualClock; scaled jobs read Time.deltaTime.
            Advance(Mathf.Min(VisualClock.Delta, MaxStep), Mathf.Min(Time.deltaTime, MaxStep));
        }

        void OnDestroy()
        {
            // Clearing the field lets the next EnsureRunner or Update supply a new runner.
            if (runner == this)
                runner = null;
        }

        static readonly List<Job> jobs = new List<Job>();
        static readonly Stack<Job> freeJobs = new Stack<Job>();
        static bool sceneHooked;

        private sealed class Job
        {
            public float t, seconds, delay;
            public bool scaled;
            public Func<float, float> ease;
            public Action<float> step;
            public Action done;
            public object state;
            public Action<object, float> stepState;
            public Action<object> doneState;
            /// <summary>
            /// Dropping every reference keeps pooled jobs from holding closures, labels or state
            /// alive.
            /// </summary>
            public void Clear() { t = seconds = delay = 0f; scaled = false; ease = null; step = null; done = null; state = null; stepState = null; doneState = null; }
        }
    }
}
