using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace LostCause
{
    // Pluginets start: BepInEx skapar det, och det binder inställningarna.
    [BepInPlugin(Guid, "LostCause", "1.0.0")]
    internal sealed class Plugin : BaseUnityPlugin
    {
        internal const string Guid = "lostcause";

        internal static ManualLogSource Log;
        internal static ConfigEntry<float> GunLength, GunForward, HeadLaunchSpeed;
        internal static ConfigEntry<bool> ThirdPerson;

        private void Awake()
        {
            Log = Logger;
            GunLength = Config.Bind("General", "GunLength", 0.6f, "Vapnets längsta sida i meter.");
            GunForward = Config.Bind("General", "GunForward", 0.1f, "Hur långt framför hakan vapnet hålls, i meter.");
            ThirdPerson = Config.Bind("General", "ThirdPerson", false, "Kameran flyttas ut framför den egna spelaren under scenen.");
            HeadLaunchSpeed = Config.Bind("General", "HeadLaunchSpeed", 6f, "Huvudets fart i m/s när det skjuts iväg.");
        }
    }
}
