using UnityEngine;

namespace CustomSong
{
    // The main-thread pump: Unity calls Update and OnGUI on the game's main thread.
    public sealed class CustomSongTick : MonoBehaviour
    {
        private void Update()
        {
            // CustomSongCore.Update captures the main thread on the first call, so it must run
            // here.
            CustomSongCore.Update();
        }

        private void OnGUI()
        {
            AutoOverlay.Draw();
            OverlayText.Draw();
        }
    }
}
