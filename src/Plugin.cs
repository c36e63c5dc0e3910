/*
 * BepInEx entry point. It sets up config and sync first, then stands down without patching when
 * DualWielder is loaded. Otherwise it applies every Harmony patch in the assembly, initialises
 * Refs, hooks hand-rule changes and marks itself Active. Update drives StabbySync every frame, and
 * OnDestroy removes this plugin's patches.
 */
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using BepInEx.Logging;

namespace StabbyMcStabface
{
    [BepInEx.BepInPlugin(Guid, Name, Version)]
    [BepInEx.BepInDependency(DualWielderGuid, BepInEx.BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BepInEx.BaseUnityPlugin
    {
        public const string Guid = "weldevex.stabbymcstabface";
        public const string Name = "StabbyMcStabface";
        public const string Version = "0.1.1";
        /// <summary>
        /// As a soft dependency DualWielder loads first when present, so the Chainloader check
        /// below can see it.
        /// </summary>
        internal const string DualWielderGuid = "RustyMods.DualWielder";

        private readonly HarmonyLib.Harmony _harmony = new HarmonyLib.Harmony(Guid);

        internal static ManualLogSource Log;
        internal static bool Active { get; private set; }

        private void Awake()
        {
            Log = Logger;
            StabbyConfig.Init(Config);
            StabbySync.Init(Config);

            if (Chainloader.PluginInfos.ContainsKey(DualWielderGuid))
            {
                Log.LogWarning("StabbyMcStabface stands down: RustyMods DualWielder is installed and both change the same game methods. Remove DualWielder to use StabbyMcStabface.");
                return;
            }

            _harmony.PatchAll(typeof(Plugin).Assembly);
            RuntimeHelpers.RunClassConstructor(typeof(Refs).TypeHandle);
            StabbyConfig.HandRulesChanged += Patches.Hands.MarkRulesChanged;
            // Stays false when standing down.
            Active = true;
            Log.LogInfo(Name + " " + Version + " loaded");
        }

        private void Update()
        {
            StabbySync.Tick();
        }

        private void OnDestroy()
        {
            // Unpatches only by this instance's Id, leaving other plugins' patches on the same
            // methods.
            _harmony.UnpatchAll(_harmony.Id);
        }
    }
}
