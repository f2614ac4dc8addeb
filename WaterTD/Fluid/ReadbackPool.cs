using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace WaterTD.Fluid
{
    // A pool of readback callbacks: For(state) hands out one with its state already
    // captured, reusing callbacks that have run.
    public sealed class ReadbackPool<T> where T : struct
    {
        sealed class Slot
        {
            // Returns itself before the body runs, so a callback re-entered through the
            // body sees a free slot.
            readonly ReadbackPool<T> pool;
            public T state;
            public readonly Action<AsyncGPUReadbackRequest> done;

            public Slot(ReadbackPool<T> pool)
            {
                this.pool = pool;
                // Slots are only made when none are free, so Made tracks peak outstanding
                // callbacks.
                pool.Made++;
                // Bound once per slot, so reusing a slot hands back the same delegate without
                // allocating.
                done = Run;
            }

            void Run(AsyncGPUReadbackRequest request)
            {
                // Copy and clear first: once pushed, the slot can be handed out again by For and
                // overwritten.
                var s = state;
                state = default;
                pool.free.Push(this);
                pool.body(request, s);
            }
        }

        readonly Action<AsyncGPUReadbackRequest, T> body;
        readonly Stack<Slot> free = new Stack<Slot>();
        public int Made { get; private set; }

        public ReadbackPool(Action<AsyncGPUReadbackRequest, T> body)
        {
            this.body = body;
        }

        public Action<AsyncGPUReadbackRequest> For(T state)
        {
            var slot = free.Count > 0 ? free.Pop() : new Slot(this);
            slot.state = state;
            return slot.done;
        }
    }
}
