namespace CustomSong;

/// <summary>
/// Reads where a method's first instruction jumps, as a detour leaves it.
/// </summary>
internal static unsafe class NativeEntry
{
    /// <summary>
    /// The destination of a `jmp rel32`, a `jmp [rip+0]` with its absolute address, or a
    /// `mov rax, imm64; jmp rax` at the entry; zero for anything else.
    /// </summary>
    internal static nint JumpTarget(nint entry)
    {
        if (entry == IntPtr.Zero) return IntPtr.Zero;
        byte* code = (byte*)entry;
        if (code[0] == 0xE9)
            return entry + 5 + *(int*)(code + 1);
        if (code[0] == 0xFF && code[1] == 0x25 && *(int*)(code + 2) == 0)
            return *(nint*)(code + 6);
        if (code[0] == 0x48 && code[1] == 0xB8 && code[10] == 0xFF && code[11] == 0xE0)
            return *(nint*)(code + 2);
        return IntPtr.Zero;
    }
}
