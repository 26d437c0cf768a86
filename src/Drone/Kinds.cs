namespace MavicDrone.Drone
{
    /// <summary>What the drone carries. Sent over the network as a byte; 9 to 11 are the mod grenade slots (barcodes).</summary>
    public enum GrenadeKind : byte
    {
        F1 = 0, RGD5, VOG25, VOG25_TBG, M433, VOG17, Smoke, Molotov, Training = 8,
        Custom1 = 9, Custom2 = 10, Custom3 = 11,
    }

    public enum DroneStatus { Flying, ReturningHome, Landing, SignalLost, BatteryDead }
}
