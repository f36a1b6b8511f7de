namespace Swing.UnityPort
{
    /// <summary>
    /// How hard each kind of blow moves loose props: multipliers on the shove a punch, kick,
    /// bullet, electric bolt or car gives them, set from the settings menu.
    /// </summary>
    public static class SwingPropForce
    {
        public static float Punch = 1f;
        public static float Kick = 1f;
        public static float Bullet = 1f;
        public static float Bolt = 1f;
        public static float Car = 1f;
    }
}
