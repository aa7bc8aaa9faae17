// Stand-in for Il2CppInterop's native detours. No machine code is written: the provider keeps a
// table from a code address to the detour attached there, and the stand-in game calls each of its
// hookable native methods through Resolve, so an attached detour runs and its trampoline calls the
// original.
using System.Runtime.InteropServices;

namespace Il2CppInterop.Runtime.Injection;

public interface IDetour : IDisposable
{
    nint Target { get; }
    nint Detour { get; }
    nint OriginalTrampoline { get; }
    void Apply();
    T GenerateTrampoline<T>() where T : Delegate;
}

public interface IDetourProvider
{
    IDetour Create<TDelegate>(nint original, TDelegate target) where TDelegate : Delegate;
}

public sealed class DetourTable : IDetourProvider
{
    private static readonly Dictionary<nint, nint> _originals = new();
    private static readonly Dictionary<nint, Entry> _attached = new();

    /// <summary>An address (such as image base + RVA) whose original code is this function.</summary>
    public static void Register(nint address, nint code) => _originals[address] = code;

    /// <summary>What a call to the address runs: the attached detour, else the original.</summary>
    public static nint Resolve(nint address) =>
        _attached.TryGetValue(address, out Entry e) ? e.Detour : Original(address);

    /// <summary>Every address a detour is attached at.</summary>
    public static IEnumerable<nint> Targets => _attached.Keys;

    private static nint Original(nint address) => _originals.TryGetValue(address, out nint code) ? code : address;

    public IDetour Create<TDelegate>(nint original, TDelegate target) where TDelegate : Delegate =>
        new Entry(original, target);

    private sealed class Entry : IDetour
    {
        private readonly Delegate _keep;

        internal Entry(nint target, Delegate detour)
        {
            Target = target;
            _keep = detour;
            Detour = Marshal.GetFunctionPointerForDelegate(detour);
            OriginalTrampoline = Original(target);
        }

        public nint Target { get; }
        public nint Detour { get; }
        public nint OriginalTrampoline { get; }

        public void Apply()
        {
            if (_attached.ContainsKey(Target))
                throw new InvalidOperationException("a detour is already attached at this address");
            _attached[Target] = this;
        }

        public T GenerateTrampoline<T>() where T : Delegate => Marshal.GetDelegateForFunctionPointer<T>(OriginalTrampoline);

        public void Dispose()
        {
            if (_attached.TryGetValue(Target, out Entry e) && e == this)
                _attached.Remove(Target);
        }
    }
}
