using UnityEngine;

namespace CustomSong
{
    // A small ON/OFF button for turning automatic play on and off, drawn with Unity's immediate-mode GUI.
    internal static class AutoOverlay
    {
        private const float Width = 300f;
        private const float Height = 136f;
        private const int TitleSize = 24;
        private const int ButtonSize = 32;

        private static bool _sized;
        private static bool _drawn;                // the panel has been on screen once
        private static bool _failed;

        // Asked every frame rather than remembered.  While the AUTO row is on the page it serves
        // instead, so the panel is drawn only while the page is open and the row is absent.
        internal static void Draw()
        {
            // Called from OnGUI as well as from Update.
            AutoSwitch.NoteOpen("gui");
            if (AutoRow.Present || !AutoSwitch.PageIsOpen || _failed)
                return;
            try { Paint(); }
            catch (System.Exception) { _failed = true; }
        }

        private static void Paint()
        {
            // The panel sits 40 pixels in from the bottom-right corner. At 1920×1080 it starts at
            // x 1580, y 904.
            Rect area = new Rect(Screen.width - Width - 40f,
                                 Screen.height - Height - 40f,
                                 Width, Height);

            Part("panel", () => GUI.Box(area, GUIContent.none));
            Part("title", () => GUI.Label(new Rect(area.x + 18f, area.y + 12f, area.width - 36f, 34f),
                                   new GUIContent("AUTO PLAY")));

            // The tint is restored after the button so other OnGUI drawers keep their colour.
            Color was = GUI.color;
            GUI.color = AutoSwitch.On ? new Color(0.55f, 0.95f, 0.85f) : new Color(0.6f, 0.6f, 0.6f);
            bool pressed = false;
            Part("button", () => pressed = GUI.Button(
                new Rect(area.x + 18f, area.y + 56f, area.width - 36f, 62f),
                new GUIContent(AutoSwitch.On ? "ON" : "OFF")));
            GUI.color = was;

            if (!_drawn) { _drawn = true; }
            // The toggle takes effect after drawing, so the caption changes on the next frame.
            if (pressed)
                AutoSwitch.Toggle();
        }

        // Applied on the first frame the panel is drawn rather than once at start-up.
        private static void Size()
        {
            // GUI.skin can only be used inside OnGUI, which is why this waits for the first drawn
            // frame.
            if (_sized)
                return;
            _sized = true;
            // The skin is shared, so these sizes also hold for every later label and button drawn
            // with it.
            GUI.skin.label.fontSize = TitleSize;
            GUI.skin.button.fontSize = ButtonSize;
        }

        // Each piece of the panel is drawn on its own guarded pass; a failure stops the panel for good.
        private static void Part(string what, System.Action draw)
        {
            if (_failed)
                return;
            try { Size(); draw(); }
            catch (System.Exception)
            {
                // _failed is never reset, so the panel stays off for the rest of the run.
                _failed = true;
            }
        }
    }
}
