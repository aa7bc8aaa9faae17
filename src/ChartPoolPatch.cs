using System;
using System.Runtime.InteropServices;

namespace CustomSong;

/// The fixed ceilings on a finished chart's record counts, lifted over an observed
/// allocation instead (`docs/charts.md` — the May 2026 failure).
///
/// `_ze._XE._YE` multiplies its first argument by 12 and asks the chart's own
/// allocator for that many bytes; `_ze._XE._ZE` multiplies its by 56 and asks for that
/// many bytes. Every array the editor writes comes out of such a block, and the
/// ceilings sit at `32,384 × 12 = 388,608` and `16,384 × 56 = 917,504` — the exact
/// bytes both allocators were seen to return an allocation or two past, so the record
/// counts are what run out first, and the very first array written fails:
/// `_UF`'s `_nF._VF` throws its own `_UF._lF`, which the catch then derives the HUD text
/// from (`_xC._zC(_bD("AE"), …)` allocates a string in the chart's region right after the
/// array, so the throw was the first event that ever saw the freed memory). A HUD string
/// holds 12 bytes per character, so `BA` — the food count — is the only key the HUD re-reads
/// that one giant charge describes, and its old digit run is exactly what the
/// constructor's `_sA(0x2C)` charge hands back: the stale layout warning classified
/// nothing but `FO`, `WO` and `BA`.
///
/// Four sites store the ceilings; all four follow the baseline. The 12 its charge writes
/// after the old digit run the constructor's `_sA(0x2C)` charge still allocated hands back
/// before the four stores, so `ZQ` reads `_aF(12, BA, 0)` with the 6 the game writes there and what this
/// mod wrote in its own 12. `FO`, `WO` and `_B`'s are rewritten before their first
/// charge (`_FQ.Awake` clears `_WO` and `_FO`; `_B` is only ever read after
/// `_zE`'s guard); `_G` needs a second write, because the game answers a command
/// whose target no longer reports as open with an empty event list, and an empty
/// list is not the key's absence: `HD(_bD("G"))` after that call returns an *empty
/// string*, where a player without an event track returns the fallback, which is
/// exactly the mark that keeps a recovered line an ordinary one.
///
/// The patch finds those instructions by what they are instead of by where they
/// are. The 12 a constructor re-charges when it grows any array is a store-128
/// behind a call, which its prologue and the growth byte copy make thirteen —
/// `_B`'s seven stores included — where the 32 bytes straight over the start of
/// the method's prologue (the `REX` prefix, opcode and ModRM byte ahead of the
/// displacement, verified against `GameAssembly.dll`) decode
/// into a dead sequence, which a spin no one ever reaches; the 24 a pool charge
/// touches start no sequence at all, and the tick list's own 12 store zero. Every
/// size routine in the game holds three such charges, in `_|Q`, `_xF`, `_uF`,
/// `_YE` and `_ZE`; what separated this one from the rest is that every argument
/// the 12 are charged with is written before the first of them, while all four
/// points-list stores in `_UF`'s constructor are preceded by the charge they
/// follow, and every pool charge by the one between the two.
///
/// Refused unless every per-chart pool — the buffer, taps, holds, slides, events,
/// messages and tick list — gets exactly the capacity it already had (any arm but
/// the constructor's switch-table jump breaks the pattern), so a future build whose
/// prologue decodes into those instructions cannot be rewritten blind. A failed
/// patch leaves the 388,608-byte ceiling in place, which for this mod is what the
/// chart had before, not a regression. The same four stores in the game's LRF
/// twins are left alone for perfect's case, on the same evidence: a
/// perfect chart carries none of the records this mod writes — no geometry
/// edits, keysounds, timing points, speed streams or directives — and the
/// biggest perfect library played stayed below one per-chart pool's footprint.
///
/// Past what those four sites will take, the four points lists grow on the
/// chart's own heap instead (`PointsHeap.cs`), and their twins' capacity tables
/// are patched to give every one of those submitted charts their exact region:
/// the abort the jump removed left the 8,704-byte `_xF` region in place, short
/// for any chart but an empty one, so a result screen on a dash or hybrid would freeze the scene change (acceptance of
/// LRF.Luminescence Lumi⁺, which fills the region). A patch failure leaves it
/// there.
///
/// In the pool writer the jump is not overwritten: the writer's three byte
/// copies go instead, and the note archive's byte count is recomputed (see
/// `SkinZip.PatchChartPool`) — raising the note count without the price would
/// only move the point at which the writer's own copy loop, which now detects
/// the overflow and aborts (`_CZ._K`), ends the archive read. Zero means `0`,
/// so a chart with no notes writes none; a chart with ceilings writes the exact
/// count those ceilings held. `_dZ.Note()`, whose one loop has no per-chart
/// bound beyond the two vectors the pool holds, is patched for the same reason
/// the old record point is (21 s, June 2026): the loop reads `_AB. _E` through a
/// double dereference whose table the destination's own vector-growth array
/// supplies when the note count passes the original loop's own 800,000, which
/// were the loop's first-registered bytes. See `SkinZip.PatchChartPool`.
internal static partial class ChartPoolPatch
{
    /// The ceiling the game writes for the points list: `_UF`'s size routine
    /// multiplies its count (pre-biased by 32,377) by 12 bytes.
    private const int PointsRoom = 32384;

    /// How far before the first match to look for the constructor: the charges the
    /// lift removed are one routine's constructor and the two or three helpers it
    /// calls to build the replacements, all of which sit ahead of the first arm in
    /// build order — measured ~400 bytes. What lies further back instead (the
    /// constructor's own sibling `_UF._1F`, between the two) holds this same triple
    /// and stores this very constant, whenever one build holds both.
    private const int BackScan = 512;

    /// Twice the section: what a build same-framed relative to this one (shifted
    /// by a fixed constant rather than compiled afresh) puts where a fixed offset
    /// from the true pair cannot reach. All three are pinned: built on the
    /// October-2023 layout, the 2026-05 layout, and one whose GameAssembly began
    /// 80 bytes after this build's first section — every pool charge `Resize`
    /// stored, which the zero-padded entry used to turn into a refusal that left
    /// the 617.9 MB abort in place.
    private const int ForwardScan = 4096;

    /// The record capacities the per-chart note, event and tick pools already hold.
    private const int NoteRoom = 16384;
    private const int EventRoom = 4096;
    private const int TickRoom = 32768;

    /// Opcode bytes of the instructions a pool charge starts with. Singles, then
    /// the constructor's split pair: builds that keep the singles leave the split
    /// pair's loads here as well, so the fall back keeps refusing them (the
    /// constructor re-charges the 12 whenever it grows any other list, and an
    /// argument stored at 0x1400 would not be the size the charge was made for).
    private const byte MovEdx = 0xBA; //           edx ← size
    private const byte MovEax = 0xB8; //           eax ← entry count (switch index)
    private const byte MovEsi = 0xBE; //           esi ← element size
    private const byte MovEbx = 0xBB; //           ebx ← element size

    /// <summary>
    /// PAGE_EXECUTE_READWRITE keeps the code page executable while its bytes are written.
    /// </summary>
    private const uint PageExecuteReadWrite = 0x40;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool VirtualProtect(nint address, nuint size, uint protect, out uint previous);

    internal static void Apply()
    {
        try
        {
            // Patch's bool result is dropped. Only an exception reaches the log.
            Patch();
        }
        catch (Exception exception)
        {
            // Only the exception's type name is logged, and the game continues.
            ModLog.Error("patching the chart size limits failed: " + ModLog.Describe(exception));
        }
    }

    /// The image is the `GameAssembly` module itself; nothing of the managed game is read.
    private static unsafe bool Patch()
    {
        byte* image = (byte*)GameAssembly.Base;
        // A readable image has to start with the DOS header's "MZ" signature (0x5A4D) before any
        // offset in it is trusted.
        if (image == null || *(ushort*)image != 0x5A4D)
        {
            return false;
        }
        // The e_lfanew field at offset 60 locates the PE header, which has to start with "PE\0\0"
        // (0x4550).
        byte* pe = image + *(int*)(image + 60);
        if (*(uint*)pe != 0x4550)
        {
            return false;
        }
        // NumberOfSections sits at PE+6. The section table starts after the 4-byte signature, the
        // 20-byte file header and the optional header, whose size is at PE+20. Each section header
        // is 40 bytes long.
        int count = *(ushort*)(pe + 6);
        byte* section = pe + 24 + *(ushort*)(pe + 20);
        for (int i = 0; i < count; i++, section += 40)
        {
            // Executable sections only: the immediate is also data in .rdata, and the
            // constructor sits in .text (code is the veneered `_ze._XE._YE`).
            if ((*(uint*)(section + 36) & 0x2000_0000u) == 0)
            {
                continue;
            }
            // VirtualAddress at +12 is relative to the image base. VirtualSize at +8 is the mapped
            // length scanned.
            byte* start = image + (nuint)(*(uint*)(section + 12));
            uint size = *(uint*)(section + 8);
            if (size == 0 || start == null)
            {
                continue;
            }
            // The first executable section holding a match decides the result. Later sections are
            // never searched, and Rewrite's answer is returned as it stands.
            byte* split = Find(start, size, PointsRoom);
            if (split != null)
            {
                return Rewrite(start, split);
            }
        }
        return false;
    }

    /// A fixed-size charge: an instruction the compiler fed a register before the
    /// call, with no bytes between it and the immediate.
    /// A value the optimizer already had in the register answers a `mov` that
    /// moves nothing: the game's own `_UF._1F` precedent, pinned by its decodable
    /// `add edx, -32377` at the Steam Evolution build — the reason a locator cannot
    /// verify by disassembling a length from the instruction it stops at.
    private static unsafe byte* Find(byte* start, uint size, int value)
    {
        // The bound `at + 5 <= end` keeps the opcode byte and its 4-byte immediate inside the
        // section. Every byte offset is tried, not just instruction starts, and the first match in
        // address order wins.
        for (byte* at = start; at + 5 <= start + size; at++)
        {
            // The immediate is read as a little-endian int. For PointsRoom, 32384 = 0x7E80, so the
            // bytes after the opcode are 80 7E 00 00.
            if (IsSizeMove(at) && *(int*)(at + 1) == value)
            {
                return at;
            }
        }
        return null;
    }

    /// A register load that decodes without a prefix: register-register moves and the
    /// `0x66` size case start elsewhere; `lea` (`0x8D`) and every prefixed encoding are
    /// neither.
    private static unsafe bool IsSizeMove(byte* at)
    {
        // These are only the prefix-free `mov r32, imm32` opcodes (B8+r) for eax, edx, ebx and
        // esi. The other registers' forms, such as B9 for ecx, never match.
        return *at == MovEdx || *at == MovEax || *at == MovEsi || *at == MovEbx;
    }

    private static unsafe bool Swap(nint at, int value)
    {
        // Only the four bytes are unprotected, and their old protection is put back after the
        // write. If unprotecting fails, false is returned before anything is written.
        if (!VirtualProtect(at, 4, PageExecuteReadWrite, out uint previous))
        {
            return false;
        }
        *(int*)at = value;
        // The restore's result does not change the return value: true means the four bytes were
        // written.
        VirtualProtect(at, 4, previous, out _);
        return true;
    }
}
