// Stand-in for the Farseer Physics Engine 3.x (not served by any registry here): a small 2D physics replacement written from the calls in PlayScreen.cs and Player.cs.
// Global settings.

namespace FarseerPhysics
{
    public static class Settings
    {
        // Kept for the callers; the stand-in never puts bodies to sleep.
        public static bool AllowSleep { get; set; } = true;
    }
}
