namespace MavicDrone.FX
{
    /// <summary>A row of ExplosionProfile.All, in the same order.</summary>
    public enum ExplosionKind
    {
        KVN_PG7V = 0, RPG_PG7VL, Thermobaric_TBG7V, VOG17_Grenade = 3, F1_Grenade = 4, RGD5_Grenade = 5,
        Mortar_82mm, Mortar_120mm, Artillery_152mm, TM62_Mine, C4_Charge, TNT_Block, Fuel_Tank, Ammo_Cookoff,
        Molotov = 14, White_Phosphorus, Smoke_Grenade = 16, Dust_Impact = 17, Lancet_Warhead, Shahed136_Warhead,
        VOG25_Grenade = 20, VOG25_TBG = 21, M433_HEDP = 22, Fireball_Dust_Cloud,
    }

    /// <summary>A row of SmokeProfile.All, in the same order.</summary>
    public enum SmokeKind
    {
        WhiteScreen = 0, GreyBattlefield, BlackOil, RedSignal, GreenSignal, YellowSignal, VioletSignal, OrangeSignal, BlueSignal, TacticalBurst,
    }

    /// <summary>A row of SmokeLook.All, in the same order.</summary>
    public enum SmokeStyle
    {
        WispySheet = 0, WindStreaks, Billowing, FineSpecks, PlumeRibbon, CurlSwirls, SunLit, SoftVolume, DustAndVeil, Mix = 9,
    }
}
