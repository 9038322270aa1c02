/*
 * Turns portals whose text matches a configured tag into an eye visual by binding config entries,
 * patching the game's TeleportWorld.UpdatePortal with Harmony, and adding a SauronEyeVisual
 * component on clients. Awake fills the static config entries and Instance that the patch code
 * reads, and those readers check for null in case Awake has not yet run. Each UpdatePortal call
 * goes through Postfix into Apply, which filters by tag, returns early in batch mode, and either
 * adds and initializes a visual or calls MarkSeen on the existing one. Debug output is throttled
 * through the shared nextLogTime field.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace SauronEyePortal
{
    /// <summary>
    /// The same Guid also names the Harmony instance, so UnpatchSelf in OnDestroy removes only the
    /// patches made under this id.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    public sealed class SauronEyePortalPlugin : BaseUnityPlugin
    {
        public const string Guid = "tallavia.valheim.sauroneyeportal";
        public const string Name = "Sauron Eye Portal";
        public const string Version = "1.7.1";

        /// <summary>
        /// Static so the Harmony patch, IsTargetPortal and other classes can read them; they stay
        /// null until Awake binds them.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<string> PortalTag;
        internal static ConfigEntry<bool> DebugLogging;
        internal static ConfigEntry<bool> EyeEnabled;
        internal static ConfigEntry<float> EyeVerticalOffset;
        internal static ConfigEntry<float> EyeWidth;
        internal static ConfigEntry<float> EyeHeight;
        internal static ConfigEntry<float> EyeScale;
        internal static ConfigEntry<float> EyeDepth;
        internal static ConfigEntry<bool> HidePortalGeometry;
        internal static ConfigEntry<bool> HidePortalParticles;
        internal static ConfigEntry<float> BlinkIntervalMin;
        internal static ConfigEntry<float> BlinkIntervalMax;
        internal static ConfigEntry<float> BlinkDuration;
        internal static ConfigEntry<bool> ScanEnabled;
        internal static ConfigEntry<float> ScanSpeed;
        internal static ConfigEntry<float> ScanAmplitude;
        internal static ConfigEntry<float> ScanTiltDegrees;
        internal static ConfigEntry<float> EmberIntensity;
        internal static ConfigEntry<bool> EmberLightEnabled;
        internal static ConfigEntry<float> EmberLightRange;
        internal static ConfigEntry<bool> EyeFlames;
        internal static ConfigEntry<float> FlameDensity;
        internal static ConfigEntry<float> FlameLength;
        internal static ConfigEntry<float> ScleraFlicker;
        internal static ConfigEntry<float> PupilHeightFraction;
        internal static ConfigEntry<float> PupilWidthFraction;
        internal static ConfigEntry<float> PupilInset;
        internal static ConfigEntry<float> PupilVisualWidth;
        internal static ConfigEntry<bool> UseNativePortalFlames;
        internal static SauronEyePortalPlugin Instance;
        /// <summary>
        /// Taken from Application.isBatchMode; when true, Apply stops after the tag check, so no
        /// visuals, lights or particles are created.
        /// </summary>
        internal static bool HeadlessServer;
        private Harmony harmony;
        /// <summary>
        /// Unscaled time before which the detection message is suppressed; it starts at 0, so the
        /// first tagged portal logs immediately.
        /// </summary>
        private float nextLogTime;

        private void Awake()
        {
            Instance = this;
            HeadlessServer = Application.isBatchMode;
            Enabled = Config.Bind("General", "Enabled", true, "Enable the Sauron portal effect logic.");
            PortalTag = Config.Bind("General", "PortalTag", "SAURON", "Exact portal name (case-sensitive) that should become the Eye of Sauron.");
            DebugLogging = Config.Bind("Diagnostics", "DebugLogging", true, "Write occasional diagnostics to BepInEx log.");
            EyeEnabled = Config.Bind("Eye", "EyeEnabled", true, "Create a custom eye visual in the middle of the tagged portal.");
            EyeVerticalOffset = Config.Bind("Eye", "EyeVerticalOffset", 1.35f, "Local Y offset for the eye visual inside the portal ring.");
            EyeWidth = Config.Bind("Eye", "EyeWidth", 1.1f, "Base eye width in local units.");
            EyeHeight = Config.Bind("Eye", "EyeHeight", 0.52f, "Base eye height in local units.");
            EyeScale = Config.Bind("Eye", "EyeScale", 2f, "Scale the whole eye visual. 1=original size, 2=200%, up to 30.");
            EyeDepth = Config.Bind("Eye", "EyeDepth", 0.12f, "Convex depth of the eye surface. 0 = flat, 0.3 = pronounced.");
            PupilHeightFraction = Config.Bind("Eye", "PupilHeightFraction", 0.68f, "Black slit height as fraction of eye height.");
            PupilWidthFraction = Config.Bind("Eye", "PupilWidthFraction", 0.12f, "Black slit width as fraction of eye width.");
            PupilInset = Config.Bind("Eye", "PupilInset", 0.04f, "How far in front of the sclera the pupil sits, to create depth.");
            PupilVisualWidth = Config.Bind("Eye", "PupilVisualWidth", 0.29f, "Width of the pupil visual relative to eye width; 0.29 is the recommended larger slit.");
            HidePortalGeometry = Config.Bind("Portal", "HidePortalGeometry", true, "Hide portal frame and portal-surface mesh while keeping colliders and interaction.");
            HidePortalParticles = Config.Bind("Portal", "HidePortalParticles", true, "Hide original portal fire/smoke particles so only the custom eye flames remain.");
            BlinkIntervalMin = Config.Bind("Animation", "BlinkIntervalMin", 4f, "Minimum seconds between blinks.");
            BlinkIntervalMax = Config.Bind("Animation", "BlinkIntervalMax", 8f, "Maximum seconds between blinks.");
            BlinkDuration = Config.Bind("Animation", "BlinkDuration", 0.18f, "Duration of a full blink in seconds.");
            ScanEnabled = Config.Bind("Animation", "ScanEnabled", true, "Slowly move the pupil and tilt the eye as if scanning the landscape.");
            ScanSpeed = Config.Bind("Animation", "ScanSpeed", 0.24f, "Scanning rate in radians per second.");
            // The config key differs from the field name: this value sits under PupilTravel in the
            // file, as do EyeTiltDegrees, PointLight and LightRange below.
            ScanAmplitude = Config.Bind("Animation", "PupilTravel", 0.16f, "How far the pupil travels, as a fraction of eye width.");
            ScanTiltDegrees = Config.Bind("Animation", "EyeTiltDegrees", 4.5f, "Maximum left/right eye tilt in degrees.");
            EmberIntensity = Config.Bind("Embers", "EmberIntensity", 1.6f, "Brightness multiplier for eye and flames.");
            EmberLightEnabled = Config.Bind("Embers", "PointLight", true, "Attach a small local point light to the eye on clients.");
            EmberLightRange = Config.Bind("Embers", "LightRange", 3.5f, "Eye point-light range in world units.");
            ScleraFlicker = Config.Bind("Embers", "ScleraFlicker", 0.6f, "Animated fiery sclera pulsing. 0 disables flicker, 1 strong flicker.");
            EyeFlames = Config.Bind("Fire", "EyeFlames", true, "Spawn fire directly from the eye outline and sclera.");
            UseNativePortalFlames = Config.Bind("Fire", "UseNativePortalFlames", true, "Reuse the native portal particle material and particle renderer instead of the simple generated flame texture.");
            FlameDensity = Config.Bind("Fire", "FlameDensity", 52f, "Flame particles per second. Range 0-240.");
            FlameLength = Config.Bind("Fire", "FlameLength", 0.36f, "How far fire tongues rise relative to eye height. Range 0.05-2.");

            // Patching runs after every Bind so the postfix never sees unbound entries from this
            // Awake; PatchAll finds the nested UpdatePortalPatch class through its HarmonyPatch
            // attribute.
            harmony = new Harmony(Guid);
            harmony.PatchAll(typeof(SauronEyePortalPlugin).Assembly);
            Logger.LogInfo(Name + " v" + Version + " loaded. Target tag: " + PortalTag.Value + ". Mode: " + (HeadlessServer ? "dedicated server" : "client visual renderer"));
        }

        /// <summary>
        /// Routes messages from other classes to this plugin's instance Logger, so callers go
        /// through the static Instance.
        /// </summary>
        internal void LogFlameInfo(string message)
        {
            Logger.LogInfo(message);
        }

        internal void LogFlameWarning(string message)
        {
            Logger.LogWarning(message);
        }

        private void OnDestroy()
        {
            // harmony is null if Awake threw before creating it, so the check keeps OnDestroy from
            // failing in that case.
            if (harmony != null) harmony.UnpatchSelf();
            Instance = null;
        }

        /// <summary>
        /// The text must match exactly and ordinally: with the default tag, "sauron" or "SAURON "
        /// do not match. It returns false whenever the plugin is disabled or the entries are
        /// unbound.
        /// </summary>
        internal static bool IsTargetPortal(TeleportWorld portal)
        {
            if (portal == null || Enabled == null || !Enabled.Value || PortalTag == null) return false;
            return string.Equals(portal.GetText(), PortalTag.Value, StringComparison.Ordinal);
        }

        /// <summary>
        /// The patched method is named by string, so Harmony resolves it at patch time.
        /// </summary>
        [HarmonyPatch(typeof(TeleportWorld), "UpdatePortal")]
        static class UpdatePortalPatch
        {
            [HarmonyPostfix]
            static void Postfix(TeleportWorld __instance)
            {
                Apply(__instance);
            }
        }

        static void Apply(TeleportWorld portal)
        {
            if (!IsTargetPortal(portal)) return;
            if (HeadlessServer) return;

            // Because the postfix runs after UpdatePortal, this activates m_target_found for
            // tagged portals on every update, whatever state the original method set.
            if (portal.m_target_found != null) portal.m_target_found.SetActive(true);

            if (EyeEnabled != null && EyeEnabled.Value)
            {
                // GetComponent lets later updates reuse the same visual, so a portal carries at
                // most one and Initialize runs only when it is first added.
                var visual = portal.GetComponent<SauronEyeVisual>();
                if (visual == null)
                {
                    visual = portal.gameObject.AddComponent<SauronEyeVisual>();
                    visual.Initialize(portal);
                }
                else visual.MarkSeen();
            }

            // Unscaled time keeps the 15-second throttle unaffected by time scale. Example: a
            // detection at t=3 logs and sets nextLogTime to 18, so later detections stay silent
            // until t reaches 18.
            if (Instance != null && DebugLogging != null && DebugLogging.Value && Time.unscaledTime >= Instance.nextLogTime)
            {
                Instance.nextLogTime = Time.unscaledTime + 15f;
                Instance.Logger.LogInfo("SAURON portal detected; billboard eye ensured.");
            }
        }
    }
}
