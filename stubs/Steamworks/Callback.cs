// Stand-in for Steamworks.NET: a registered handler is called for each value of T
// that SteamAPI.RunCallbacks delivers, until the callback is disposed.
using System;
using System.Collections.Generic;

namespace Steamworks
{
    public sealed class Callback<T> : IDisposable where T : struct
    {
        public delegate void DispatchDelegate(T param);

        static readonly List<Callback<T>> registered = new List<Callback<T>>();

        readonly DispatchDelegate func;

        Callback(DispatchDelegate func)
        {
            this.func = func;
        }

        public static Callback<T> Create(DispatchDelegate func)
        {
            var callback = new Callback<T>(func);
            lock (registered) registered.Add(callback);
            return callback;
        }

        public void Dispose()
        {
            lock (registered) registered.Remove(this);
        }

        internal static void Dispatch(T value)
        {
            Callback<T>[] now;
            lock (registered) now = registered.ToArray();
            foreach (var callback in now) callback.func?.Invoke(value);
        }
    }
}
