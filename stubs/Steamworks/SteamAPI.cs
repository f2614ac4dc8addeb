// Stand-in for Steamworks.NET: no Steam client here. Init always succeeds and
// whatever the stand-in raises is queued and handed out by RunCallbacks.
using System;
using System.Collections.Generic;

namespace Steamworks
{
    public static class SteamAPI
    {
        static readonly Queue<Action> pending = new Queue<Action>();

        /// <summary>
        /// Returns true without looking for anything, where Steamworks.NET's Init returns false
        /// when no Steam client is running.
        /// </summary>
        public static bool Init()
        {
            Log("initialised.");
            return true;
        }

        public static void RunCallbacks()
        {
            Action[] due;
            lock (pending)
            {
                due = pending.ToArray();
                pending.Clear();
            }
            foreach (var deliver in due) deliver();
        }

        public static void Shutdown()
        {
            lock (pending) pending.Clear();
            Log("shut down.");
        }

        internal static void Raise<T>(T value) where T : struct
        {
            lock (pending) pending.Enqueue(() => Callback<T>.Dispatch(value));
        }

        internal static void Log(string message) => Console.WriteLine("[Steam stand-in] " + message);
    }

    public static class Packsize
    {
        public static bool Test() => true;
    }

    public static class DllCheck
    {
        public static bool Test() => true;
    }
}
