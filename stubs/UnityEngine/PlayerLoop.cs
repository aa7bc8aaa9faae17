// Stand-in for Unity's player loop and its UnitySynchronizationContext: each frame, the work posted
// to the main thread's context since the previous frame runs, then every registered behaviour's
// Update, then every OnGUI (where GUI records what is drawn), then what Object.Destroy marked goes.
using System.Reflection;

namespace UnityEngine;

public static class PlayerLoop
{
    private static readonly List<MonoBehaviour> _behaviours = new();
    private static UnitySynchronizationContext _context;
    private static readonly List<nint> _doomed = new();

    internal static void DestroyAtEnd(nint obj) => _doomed.Add(obj);

    /// <summary>The behaviour's Update and OnGUI run from the next frame on.</summary>
    public static void Register(MonoBehaviour behaviour) => _behaviours.Add(behaviour);

    /// <summary>One frame on the calling thread, which the first call makes Unity's main thread.</summary>
    public static void RunFrame()
    {
        _context ??= new UnitySynchronizationContext(Environment.CurrentManagedThreadId);
        if (SynchronizationContext.Current != _context)
            SynchronizationContext.SetSynchronizationContext(_context);
        _context.RunPosted();

        MonoBehaviour[] behaviours = _behaviours.ToArray();
        foreach (MonoBehaviour b in behaviours)
            Call(b, "Update");
        GUI.BeginOnGUI();
        try
        {
            foreach (MonoBehaviour b in behaviours)
                Call(b, "OnGUI");
        }
        finally { GUI.EndOnGUI(); }
        foreach (nint obj in _doomed.ToArray())
            ObjectStore.Destroy(obj);
        _doomed.Clear();
    }

    // A destroyed behaviour no longer runs; an exception is logged and the other behaviours go on.
    private static void Call(MonoBehaviour behaviour, string message)
    {
        if (behaviour == null)
            return;
        MethodInfo method = behaviour.GetType().GetMethod(message,
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
        if (method == null)
            return;
        try { method.Invoke(behaviour, null); }
        catch (TargetInvocationException e) { LogException(e.InnerException ?? e); }
    }

    internal static void LogException(Exception e)
    {
        lock (Console.Out)
            Console.Out.WriteLine($"[Error  :Unity Log] {e.GetType().FullName}: {e.Message}\n{e.StackTrace}");
    }
}

/// <summary>Posted work waits for the next frame; Send runs inline on the main thread, else waits for it.</summary>
internal sealed class UnitySynchronizationContext : SynchronizationContext
{
    private readonly int _mainThread;
    private readonly Queue<(SendOrPostCallback, object)> _queue = new();

    internal UnitySynchronizationContext(int mainThread) => _mainThread = mainThread;

    public override void Post(SendOrPostCallback d, object state)
    {
        lock (_queue)
            _queue.Enqueue((d, state));
    }

    public override void Send(SendOrPostCallback d, object state)
    {
        if (Environment.CurrentManagedThreadId == _mainThread)
        {
            d(state);
            return;
        }
        using ManualResetEventSlim done = new(false);
        Exception raised = null;
        Post(_ =>
        {
            try { d(state); }
            catch (Exception e) { raised = e; }
            finally { done.Set(); }
        }, null);
        done.Wait();
        if (raised != null)
            throw raised;
    }

    public override SynchronizationContext CreateCopy() => this;

    /// <summary>Runs what was posted before this call; work posted meanwhile waits for the next frame.</summary>
    internal void RunPosted()
    {
        (SendOrPostCallback, object)[] work;
        lock (_queue)
        {
            work = _queue.ToArray();
            _queue.Clear();
        }
        foreach ((SendOrPostCallback d, object state) in work)
        {
            try { d(state); }
            catch (Exception e) { PlayerLoop.LogException(e); }
        }
    }
}
