// Stand-in for Unity's UnityEngine.Screen: the game window, 1920x1080.
namespace UnityEngine;

public static class Screen
{
    public static int width => 1920;
    public static int height => 1080;
}
