/*
 * Declares the enum types offered as setting choices, each with implicit values counting up from 0
 * in the order listed.
 */
namespace MavicDrone.Settings
{
    // The choices behind the enum settings in S. They are stored in MelonPreferences.cfg by name,
    // so a member keeps its name once released.

    public enum FlightMode { Normal, Sport, Cine }
    public enum InputMode { Auto, QuestControllers, Gamepad, Both }
    public enum DropMode { Single, Pair, Salvo }
    public enum DropBlastLook { FireballAndDust, QuickPuff }
    public enum CloseBlastSound { Off, Recording1, Recording2, KVN, Mix }
    public enum SignalLossAction { ReturnHome, Land, Hover }
    public enum DroneColor { Black, White, Olive, Tan, Red, Grey }
    public enum VrAnchor { FirstPerson, HeadLocked, LeftWrist, World, WatchFace }
    /// <summary>
    /// These members carry no pixel sizes: Low480p is 0 and Ultra1440p is 3.
    /// </summary>
    public enum FeedResolution { Low480p, Medium720p, High1080p, Ultra1440p }
    public enum FeedAspect { Wide16x9, Classic4x3, Square1x1 }
    /// <summary>
    /// The values are 0, 1 and 2, so casting X4 to int gives 2, not a sample count.
    /// </summary>
    public enum FeedMsaa { Off, X2, X4 }
    public enum DesktopMode { Off, PictureInPicture, Fullscreen }
    public enum ScreenCorner { TopLeft, TopRight, BottomLeft, BottomRight }
    public enum CrosshairStyle { FullLines, Cross, Box, Brackets, Dot }
    public enum Units { Metric, Imperial }
    public enum FeedTint { None, NightGreen, Amber, Cold, Dim }
    public enum DiscordOnMenu { Never, OncePerSession, FirstTimeOnly, EveryTime }
}
