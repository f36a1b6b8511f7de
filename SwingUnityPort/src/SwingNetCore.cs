namespace Swing.UnityPort
{
    /// <summary>
    /// The vehicle kinds a player's state line carries, shared by the sender and the puppets.
    /// The numbers are the ones SwingNet writes (VehNone .. VehSub in SwingNet.cs): 0 on foot,
    /// 1 car, 2 open truck or van, 3 plane, 4 boat, 5 helicopter, 6 sub.
    /// </summary>
    public static class SwingNetCore
    {
        public const int VEH_NONE = 0;
        public const int VEH_CAR = 1;
        public const int VEH_OPEN = 2;
        public const int VEH_PLANE = 3;
        public const int VEH_BOAT = 4;
        public const int VEH_HELI = 5;
        public const int VEH_SUB = 6;
    }
}
