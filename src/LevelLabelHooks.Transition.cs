/*
 * Attaches the SongSelectScene._dk detour at a fixed offset from the game assembly's base. The
 * song card detour adds the level label after the game's own work.
 */
namespace CustomSong;

internal static partial class LevelLabelHooks
{
    // The detours' delegates, kept alive while their function pointers are attached.
    private static readonly List<Delegate> _kept = new();

    private static bool InstallTransition()
    {
        nint image = GameAssembly.Base;
        // With no loaded base the target stays zero instead of becoming a bare offset.
        nint target = image == IntPtr.Zero ? IntPtr.Zero : image + RvaTransition;
        if (!Attach(ref _transition, "SongSelectScene._dk", target, new TransitionFn(TransitionDetour)))
            return false;
        _transitionTramp = _transition!.Trampoline;
        return true;
    }

    private static void CardDetour(nint self, nint current, nint animation)
    {
        // The original runs first, so the label sees the finished card; a label failure is caught
        // here and never reaches the game.
        _cardTramp!(self, current, animation);
        try
        {
            LevelLabel.Card(self, current);
        }
        catch (Exception e) { Guard("the song card", e); }
    }
}
