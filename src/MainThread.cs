using System;
using System.Threading;
using Il2CppInterop.Runtime;

namespace CustomSong
{
    // Work that must happen on the game's main thread is handed as a delegate to the context captured
    // on the first frame.  Decoding the jacket's pixels does not touch the runtime, so it is kept on the
    // calling thread and only the build step is handed over.
    internal static class MainThread
    {
        private static SynchronizationContext _context;
        private static int _thread;

        internal static void Capture()
        {
            // The first captured context wins. If Current was still null, capture is tried again
            // on the next frame.
            if (_context is not null)
                return;
            _thread = Thread.CurrentThread.ManagedThreadId;
            _context = SynchronizationContext.Current;
        }

        internal static void Run(Action action)
        {
            // Before capture, _thread is 0, which no managed thread id equals, so the action goes
            // to Post and is dropped.
            if (Thread.CurrentThread.ManagedThreadId == _thread)
            {
                action();
                return;
            }
            Post(action);
        }

        internal static void Post(Action action)
        {
            SynchronizationContext ctx = _context;
            if (ctx is null)
                return;
            ctx.Post(_ =>
            {
                // A throwing action is logged here, so it cannot break the context's queue.
                try { action(); }
                catch (Exception e) { ModLog.Error("work on the main thread failed: " + ModLog.Describe(e)); }
            }, null);
        }

        // Decode off-thread, build on-thread.  The caller waits only for the build, never for the decode
        // itself, and for at most ten seconds.
        internal static void DecodeAndBuild(Func<Png.Image> decode, Action<Png.Image> build)
        {
            if (_context is null)
                return;
            // The decode runs on the calling thread. A null image skips the build.
            Png.Image image = decode();
            if (image is null)
                return;
            using ManualResetEventSlim done = new ManualResetEventSlim(false);
            Post(() =>
            {
                try { build(image); }
                finally { done.Set(); }
            });
            // Returns once the build has finished or ten seconds have passed, whichever comes
            // first.
            done.Wait(TimeSpan.FromSeconds(10));
        }
    }
}
