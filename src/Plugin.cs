/*
 * Binds the plugin's settings once at load; then, every frame, it checks the two bound keys and
 * hands a press to GiveUpSequence. Awake fills the static fields that Update and other classes
 * read, so nothing may read them before BepInEx has created the plugin.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace LostCause
{
    // Pluginets start: BepInEx skapar det; det binder inställningarna och lyssnar på tangenterna.
    [BepInPlugin(Guid, "LostCause", "1.0.0")]
    internal sealed class Plugin : BaseUnityPlugin
    {
        internal const string Guid = "lostcause";

        internal static ManualLogSource Log;
        internal static ConfigEntry<float> GunLength, GunForward, HeadLaunchSpeed;
        internal static ConfigEntry<bool> ThirdPerson;
        /// <summary>
        /// Program reads GiveUpKey and SelfDestructKey by field name through reflection, so
        /// renaming them breaks it.
        /// </summary>
        internal static ConfigEntry<KeyboardShortcut> GiveUpKey, SelfDestructKey;

        private void Awake()
        {
            Log = Logger;
            GunLength = Config.Bind("General", "GunLength", 0.6f, "Vapnets längsta sida i meter.");
            GunForward = Config.Bind("General", "GunForward", 0.1f, "Hur långt framför hakan vapnet hålls, i meter.");
            ThirdPerson = Config.Bind("General", "ThirdPerson", false, "Kameran flyttas ut framför den egna spelaren under scenen.");
            HeadLaunchSpeed = Config.Bind("General", "HeadLaunchSpeed", 6f, "Huvudets fart i m/s när det skjuts iväg.");
            GiveUpKey = Config.Bind("Keys", "GiveUpKey", new KeyboardShortcut(KeyCode.F9), "Hela besättningen ger upp.");
            SelfDestructKey = Config.Bind("Keys", "SelfDestructKey", new KeyboardShortcut(KeyCode.F10), "Den egna spelaren ger upp ensam.");
        }

        private void Update()
        {
            GiveUpSequence.EnsureRegistered();
            // The keys are checked independently, so pressing both in one frame runs both
            // sequences, give-up first.
            if (GiveUpKey.Value.IsDown()) GiveUpSequence.GiveUpLocal();
            if (SelfDestructKey.Value.IsDown()) GiveUpSequence.SelfDestructLocal();
        }
    }
}
