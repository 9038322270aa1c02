/*
 * Checks the Sauron eye plug-in against the stub engine through what it leaves behind. Settings
 * are read and changed through the same ConfigEntry objects the plug-in bound. Its log lines are
 * caught by redirecting the console that the stub logger writes to. Time moves only through
 * EngineLoop.RunFrame, in fixed 0.02 s frames. Results are found by child names in the portal's
 * hierarchy, renderer flags, particle counts and Harmony's patch owners. Load must come before any
 * Setting call, because Setting goes through the plug-in's own Config.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Xunit;

// The engine's state is static, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SauronEyePortal.Tests
{
    // Each test loads the plug-in as the loader does, places the player's camera and portals, and
    // drives the game's frames; what it made is destroyed afterwards.
    public sealed class PluginTests : IDisposable
    {
        /// <summary>
        /// Length of every simulated frame, so Run(1f) is 50 frames.
        /// </summary>
        const float Step = 0.02f;
        /// <summary>
        /// Same path the plug-in base builds from the GUID, so deleting or writing it here controls
        /// what the plug-in reads when it loads.
        /// </summary>
        static readonly string ConfigPath = Path.Combine("BepInEx", "config", SauronEyePortalPlugin.Guid + ".cfg");
        /// <summary>
        /// The game method the plug-in patches; its Harmony patch info shows who owns the installed
        /// postfixes.
        /// </summary>
        static readonly MethodInfo UpdatePortal = AccessTools.Method(typeof(TeleportWorld), "UpdatePortal");
        /// <summary>
        /// Console writer in place before the test, put back in Dispose.
        /// </summary>
        readonly TextWriter console = Console.Out;
        /// <summary>
        /// Collects everything written to the console, which is where the stub logger prints, so
        /// log lines can be asserted.
        /// </summary>
        readonly StringWriter log = new StringWriter();
        /// <summary>
        /// Host the plug-in is added to; destroying it in Dispose destroys its components and so
        /// sends the plug-in OnDestroy.
        /// </summary>
        readonly GameObject loader = new GameObject("BepInEx_Manager");
        /// <summary>
        /// Gets a Camera component in the constructor; one test turns its transform to check the
        /// billboard against it.
        /// </summary>
        readonly GameObject camera = new GameObject("Main Camera");
        /// <summary>
        /// Every portal made through Portal, so Dispose can destroy each one.
        /// </summary>
        readonly List<TeleportWorld> portals = new List<TeleportWorld>();
        /// <summary>
        /// Null until Load runs; Setting needs it.
        /// </summary>
        SauronEyePortalPlugin plugin;

        /// <summary>
        /// Deleting the file means defaults apply unless a test writes one. Batch mode is reset
        /// because it is static and one test turns it on.
        /// </summary>
        public PluginTests()
        {
            if (File.Exists(ConfigPath)) File.Delete(ConfigPath);
            Application.isBatchMode = false;
            Console.SetOut(log);
            camera.AddComponent<Camera>();
        }

        public void Dispose()
        {
            foreach (TeleportWorld portal in portals) UnityEngine.Object.Destroy(portal.gameObject);
            UnityEngine.Object.Destroy(loader);
            UnityEngine.Object.Destroy(camera);
            Console.SetOut(console);
        }

        /// <summary>
        /// The stub's AddComponent sends Awake at once, so by return the plug-in has bound its
        /// settings and logged its load line.
        /// </summary>
        void Load()
        {
            plugin = loader.AddComponent<SauronEyePortalPlugin>();
        }

        // The entry the plug-in bound, so a change here is a change to the running plug-in.
        ConfigEntry<T> Setting<T>(string section, string key) => plugin.Config.Bind(section, key, default(T), "");

        /// <summary>
        /// Makes a portal whose tag text is the given string and records it for Dispose.
        /// </summary>
        TeleportWorld Portal(string tag)
        {
            TeleportWorld portal = TeleportWorld.Create(tag);
            portals.Add(portal);
            return portal;
        }

        /// <summary>
        /// Starting half a frame in keeps float drift from adding or dropping a frame: Run(2f)
        /// steps t = 0.01, 0.03 … 1.99, exactly 100 frames, and Run(1.1f) gives 55.
        /// </summary>
        static void Run(float seconds)
        {
            for (float t = Step / 2f; t < seconds; t += Step) EngineLoop.RunFrame(Step);
        }

        /// <summary>
        /// First transform anywhere under root, inactive ones included, with exactly that name;
        /// null when there is none, which tests use to check that a part is gone.
        /// </summary>
        static Transform Part(Component root, string name) => root.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name);

        /// <summary>
        /// Empty postfix, so a second Harmony id owns a patch on UpdatePortal.
        /// </summary>
        static void OtherPostfix() { }

        /// <summary>
        /// A saved PupilTravel must beat its default, unsaved keys must get defaults and be written
        /// back, and destroying the plug-in must remove only its own postfix and leave the foreign
        /// one.
        /// </summary>
        [Fact]
        public void LoadBindsTheSettingsFileAndPatchesTheGameUnderItsGuid()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            File.WriteAllText(ConfigPath, "[Animation]\nPupilTravel = 0.3\n");
            Harmony other = new Harmony("tests.other");
            other.Patch(UpdatePortal, postfix: new HarmonyMethod(typeof(PluginTests), nameof(OtherPostfix)));
            Load();

            Assert.Contains("Sauron Eye Portal v1.7.1 loaded. Target tag: SAURON. Mode: client visual renderer", log.ToString());
            Assert.Equal(0.3f, Setting<float>("Animation", "PupilTravel").Value);
            Assert.Equal(4.5f, Setting<float>("Animation", "EyeTiltDegrees").Value);
            Assert.Equal("SAURON", Setting<string>("General", "PortalTag").Value);
            Assert.Contains("EyeTiltDegrees = 4.5", File.ReadAllText(ConfigPath));
            Assert.Contains(SauronEyePortalPlugin.Guid, Harmony.GetPatchInfo(UpdatePortal).Postfixes.Select(p => p.owner));

            // The stub's Destroy acts at once, so OnDestroy has already run before the patch list
            // is read.
            UnityEngine.Object.Destroy(plugin);
            Assert.Equal(new[] { "tests.other" }, Harmony.GetPatchInfo(UpdatePortal).Postfixes.Select(p => p.owner));
            // Harmony's patches are static, so the foreign patch is removed for later tests.
            other.UnpatchAll(other.Id);
        }

        /// <summary>
        /// Tag matching is exact: a case difference or a trailing space disqualifies, and portals
        /// that don't match keep their target indicator off and renderers on. A portal made after
        /// Enabled goes false gets no eye without a reload.
        /// </summary>
        [Fact]
        public void OnlyAPortalTaggedExactlyGetsTheEye()
        {
            Load();
            TeleportWorld target = Portal("SAURON");
            TeleportWorld[] others = { Portal("sauron"), Portal("SAURON "), Portal("gate") };
            Run(2f);

            Assert.NotNull(target.GetComponent<SauronEyeVisual>());
            foreach (TeleportWorld other in others)
            {
                Assert.Null(other.GetComponent<SauronEyeVisual>());
                Assert.False(other.m_target_found.activeSelf);
                Assert.All(other.GetComponentsInChildren<Renderer>(true), r => Assert.True(r.enabled));
            }

            Setting<bool>("General", "Enabled").Value = false;
            TeleportWorld disabled = Portal("SAURON");
            Run(2f);
            Assert.Null(disabled.GetComponent<SauronEyeVisual>());
        }

        /// <summary>
        /// Sixteen seconds hold about 32 updates of one portal; the eye component and its root must
        /// still be single, and the flame-system line is logged once.
        /// </summary>
        [Fact]
        public void EachUpdateOfATargetPortalShowsItsTargetAndKeepsOneEye()
        {
            Load();
            TeleportWorld portal = Portal("SAURON");
            Run(16f);

            Assert.True(portal.m_target_found.activeSelf);
            Assert.Single(portal.gameObject.GetComponents<SauronEyeVisual>());
            Assert.Single(portal.GetComponentsInChildren<Transform>(true), t => t.name == "SauronEye_BillboardRoot");
            // Splitting into lines lets EndsWith test each whole log line.
            string[] lines = log.ToString().Split(Environment.NewLine);
            Assert.Single(lines, l => l.Contains("SAURON flame system:"));
            // Updates come every 0.5 s, the diagnostic at most every 15 s.
            Assert.Equal(2, lines.Count(l => l.EndsWith("SAURON portal detected; billboard eye ensured.")));
        }

        /// <summary>
        /// In batch mode the load line names server mode, and the portal gets no eye, keeps its
        /// target indicator off and keeps every renderer on.
        /// </summary>
        [Fact]
        public void ADedicatedServerLeavesThePortalAsTheGameMadeIt()
        {
            Application.isBatchMode = true;
            Load();
            TeleportWorld portal = Portal("SAURON");
            Run(2f);

            Assert.Contains("Mode: dedicated server", log.ToString());
            Assert.Null(portal.GetComponent<SauronEyeVisual>());
            Assert.False(portal.m_target_found.activeSelf);
            Assert.All(portal.GetComponentsInChildren<Renderer>(true), r => Assert.True(r.enabled));
        }

        /// <summary>
        /// Checks the built hierarchy: the root's height, Billboard between the root and EyeRoot,
        /// EyeRoot's children in this order, and the sclera mesh's counts and depth.
        /// </summary>
        [Fact]
        public void TheEyeIsBuiltInsideTheTargetPortal()
        {
            Load();
            TeleportWorld portal = Portal("SAURON");
            Run(1f);

            Transform root = Part(portal, "SauronEye_BillboardRoot");
            Transform eye = Part(portal, "EyeRoot");
            Assert.Equal(1.35f, root.localPosition.y);
            Assert.Same(root, eye.parent.parent);
            Assert.Equal("Billboard", eye.parent.name);
            Assert.Equal(new[] { "EmberHalo", "FlameSclera", "SinglePupil", "SauronNativePortalFlameTemplate", "SauronEmberLight" }, eye.Cast<Transform>().Select(t => t.name));
            Mesh sclera = Part(portal, "FlameSclera").GetComponent<MeshFilter>().sharedMesh;
            Assert.Equal(325, sclera.vertices.Length);
            Assert.Equal(1728, sclera.triangles.Length);
            // Compared to four decimal places.
            Assert.Equal(-0.12f, sclera.vertices.Min(v => v.z), 4);
            Assert.Contains("SAURON flame system: Fire / portal_fire", log.ToString());
        }

        /// <summary>
        /// Each row renames the portal's first two particle systems and their materials and sets
        /// whether native flames may be used. It then expects the chosen source in the log and the
        /// flame object that goes with it.
        /// </summary>
        [Theory]
        // Fire beats smoke wherever it stands.
        [InlineData("Smoke", "portal_smoke", "Fire", "portal_fire", true, "Fire / portal_fire")]
        // A bare "portal" match qualifies.
        [InlineData("Glow", "portal_glow", "Smoke", "smoke", true, "Glow / portal_glow")]
        // Fire with smoke does not.
        [InlineData("Fire", "smoke", "Smoke", "smoke", true, "procedural fallback")]
        [InlineData("Fire", "portal_fire", "Smoke", "portal_smoke", false, "procedural fallback")]
        public void TheFlamesCloneTheBestScoringFireElseFallBack(string first, string firstMaterial, string second, string secondMaterial, bool native, string source)
        {
            Load();
            Setting<bool>("Fire", "UseNativePortalFlames").Value = native;
            TeleportWorld portal = Portal("SAURON");
            // The portal's own two systems in hierarchy order, renamed before the first update, so
            // the plug-in scores the new names.
            ParticleSystem[] systems = portal.GetComponentsInChildren<ParticleSystem>(true);
            systems[0].name = first;
            systems[0].GetComponent<ParticleSystemRenderer>().sharedMaterial.name = firstMaterial;
            systems[1].name = second;
            systems[1].GetComponent<ParticleSystemRenderer>().sharedMaterial.name = secondMaterial;
            Run(1f);

            // The newline makes the source the end of its log line, so a longer source text cannot
            // also match.
            Assert.Contains("SAURON flame system: " + source + Environment.NewLine, log.ToString());
            Assert.NotNull(Part(portal, source == "procedural fallback" ? "EyeScleraFlames" : "SauronNativePortalFlameTemplate"));
        }

        /// <summary>
        /// Hidden renderers come back within about a second when both hide settings are cleared and
        /// hide again when they are set. Turning the eye off or retagging the portal restores them
        /// within 0.1 s and deactivates the eye root, and tagging it back turns the root on again.
        /// </summary>
        [Fact]
        public void PortalRenderersAreHiddenAndComeBackWhenNoLongerWanted()
        {
            Load();
            TeleportWorld portal = Portal("SAURON");
            Renderer[] own = portal.GetComponentsInChildren<Renderer>(true);
            Run(1.6f);
            Assert.All(own, r => Assert.False(r.enabled));
            // Hiding turns renderers off only; the surface keeps its collider.
            Assert.NotNull(Part(portal, "Surface").GetComponent<Collider>());

            Setting<bool>("Portal", "HidePortalGeometry").Value = false;
            Setting<bool>("Portal", "HidePortalParticles").Value = false;
            Run(1.1f);
            Assert.All(own, r => Assert.True(r.enabled));

            Setting<bool>("Portal", "HidePortalGeometry").Value = true;
            Setting<bool>("Portal", "HidePortalParticles").Value = true;
            Run(1.1f);
            Assert.All(own, r => Assert.False(r.enabled));

            Transform root = Part(portal, "SauronEye_BillboardRoot");
            Setting<bool>("Eye", "EyeEnabled").Value = false;
            Run(0.1f);
            Assert.All(own, r => Assert.True(r.enabled));
            Assert.False(root.gameObject.activeSelf);
            Setting<bool>("Eye", "EyeEnabled").Value = true;
            Run(1.1f);
            Assert.All(own, r => Assert.False(r.enabled));

            portal.SetText("gate");
            Run(0.1f);
            Assert.All(own, r => Assert.True(r.enabled));
            Assert.False(root.gameObject.activeSelf);

            portal.SetText("SAURON");
            Run(1.1f);
            Assert.True(root.gameObject.activeSelf);
            Assert.All(own, r => Assert.False(r.enabled));
        }

        /// <summary>
        /// Renderers that were off before the plug-in hid anything must stay off after the restore,
        /// even after several hides. Those the plug-in turned off must come back on.
        /// </summary>
        [Fact]
        public void RestoreKeepsARendererThatWasAlreadyOff()
        {
            Load();
            TeleportWorld portal = Portal("SAURON");
            Renderer frame = Part(portal, "Frame").GetComponent<Renderer>();
            Renderer smoke = Part(portal, "Smoke").GetComponent<Renderer>();
            frame.enabled = false;
            smoke.enabled = false;
            // Several once-a-second hides pass before the restore.
            Run(3f);
            Setting<bool>("Portal", "HidePortalGeometry").Value = false;
            Setting<bool>("Portal", "HidePortalParticles").Value = false;
            Run(1.1f);

            Assert.False(frame.enabled);
            Assert.False(smoke.enabled);
            Assert.True(Part(portal, "Surface").GetComponent<Renderer>().enabled);
            Assert.True(Part(portal, "Fire").GetComponent<Renderer>().enabled);
        }

        /// <summary>
        /// With the portal yawed 40°, a billboard that only copied the portal's facing would fail.
        /// The camera then sweeps a full turn in 6° steps of 0.25 s each, 15 s in all.
        /// </summary>
        [Fact]
        public void TheEyeFacesTheCameraScansFlickersAndGlows()
        {
            Load();
            Setting<float>("Embers", "LightRange").Value = 5f;
            TeleportWorld portal = Portal("SAURON");
            portal.transform.localRotation = Quaternion.Euler(0f, 40f, 0f);
            Run(1f);
            Transform billboard = Part(portal, "Billboard");
            Transform eye = Part(portal, "EyeRoot");
            Transform pupil = Part(portal, "SinglePupil");
            Material sclera = Part(portal, "FlameSclera").GetComponent<Renderer>().sharedMaterial;
            Material halo = Part(portal, "EmberHalo").GetComponent<Renderer>().sharedMaterial;
            Light light = Part(portal, "SauronEmberLight").GetComponent<Light>();
            List<float> pupilX = new List<float>(), tilt = new List<float>(), scleraGreen = new List<float>(), haloAlpha = new List<float>();
            for (int turn = 0; turn < 60; turn++)
            {
                // Pitched 10° down while the yaw steps through 0° to 354°.
                camera.transform.rotation = Quaternion.Euler(10f, 6f * turn, 0f);
                Run(0.25f);
                Vector3 seen = camera.transform.forward, facing = billboard.forward;
                Assert.Equal(seen.x, facing.x, 3);
                Assert.Equal(seen.y, facing.y, 3);
                Assert.Equal(seen.z, facing.z, 3);
                Vector3 across = eye.localRotation * new Vector3(1f, 0f, 0f);
                // Angle of the eye's local x axis from horizontal, in degrees, whichever way it
                // leans.
                tilt.Add(Math.Abs(MathF.Atan2(across.y, across.x)) / Mathf.Deg2Rad);
                pupilX.Add(pupil.localPosition.x);
                scleraGreen.Add(sclera.color.g);
                haloAlpha.Add(halo.color.a);
            }

            // Eye width 2.2 and PupilTravel 0.16 allow the pupil 0.352 either way.
            Assert.All(pupilX, x => Assert.InRange(x, -0.3521f, 0.3521f));
            Assert.True(pupilX.Max() - pupilX.Min() > 0.1f);
            Assert.All(tilt, t => Assert.InRange(t, 0f, 4.501f));
            Assert.True(tilt.Max() > 1f);
            // More than 10 distinct values over 60 samples show that the sclera color and halo
            // alpha keep changing.
            Assert.True(scleraGreen.Distinct().Count() > 10 && haloAlpha.Distinct().Count() > 10);
            Assert.True(light.enabled && light.intensity > 0f);
            Assert.Equal(5f, light.range);

            // With scanning and the light off, the pupil recentres, the tilt returns to identity
            // and the light is disabled within 0.1 s.
            Setting<bool>("Animation", "ScanEnabled").Value = false;
            Setting<bool>("Embers", "PointLight").Value = false;
            Run(0.1f);
            Assert.Equal(0f, pupil.localPosition.x);
            Assert.Equal(1f, eye.localRotation.w);
            Assert.False(light.enabled);
        }

        /// <summary>
        /// Both blink bounds are 2 s, so every interval after the first is fixed.
        /// </summary>
        [Fact]
        public void TheEyeBlinksSoonAfterItIsMadeThenAtTheSetInterval()
        {
            Load();
            Setting<float>("Animation", "BlinkIntervalMin").Value = 2f;
            Setting<float>("Animation", "BlinkIntervalMax").Value = 2f;
            TeleportWorld portal = Portal("SAURON");
            while (portal.GetComponent<SauronEyeVisual>() == null) EngineLoop.RunFrame(Step);
            float made = Time.time;
            Transform sclera = Part(portal, "FlameSclera");
            List<float> closing = new List<float>();
            bool closed = false;
            while (Time.time < made + 6f)
            {
                EngineLoop.RunFrame(Step);
                // The full height is 0.52 × EyeScale 2.
                if (sclera.localScale.y < 1.03f && !closed) closing.Add(Time.time);
                closed = sclera.localScale.y < 1.03f;
            }

            // A blink shows one frame after it starts; each lasts BlinkDuration 0.18 s before the
            // next interval is drawn.
            Assert.InRange(closing[0] - made, 0.7f + Step, 1.5f + 2f * Step + 0.001f);
            // Worked: a 2 s interval plus 0.18 s gives 2.18 s between blink starts, with up to two
            // frames late allowed.
            Assert.InRange(closing[1] - closing[0], 2.18f - 0.001f, 2.18f + 2f * Step + 0.001f);
        }

        [Fact]
        public void FlamesRiseAlongTheRimAtTheSetDensity()
        {
            Load();
            TeleportWorld portal = Portal("SAURON");
            // The eye is made at 0.5 s and does not blink before 1.2 s, so every tongue sits where
            // it was emitted on the open eye.
            Run(1.1f);
            // The 1000-slot buffer matches the stub's default maxParticles, so GetParticles can
            // return every live tongue.
            ParticleSystem flames = Part(portal, "SauronNativePortalFlameTemplate").GetComponent<ParticleSystem>();
            ParticleSystem.Particle[] particles = new ParticleSystem.Particle[1000];
            int emitted = flames.GetParticles(particles);
            Assert.True(emitted > 10);
            foreach (ParticleSystem.Particle particle in particles.Take(emitted))
            {
                // Positions span 0.48 of the eye width 2.2 and 0.46 of its height 1.04.
                float x = particle.position.x / (2.2f * 0.48f), y = particle.position.y / (1.04f * 0.46f);
                // Example: at x = 0 the rim is 1, so a tongue fails when |y| < 0.74; at |x| = 0.2
                // the rim is 0.8^0.72 ≈ 0.85 and the limit is ≈ 0.63. Beyond |x| 0.28 any y
                // passes.
                float rim = Mathf.Pow(1f - Math.Abs(x), 0.72f);
                Assert.False(Math.Abs(x) < 0.28f && Math.Abs(y) < rim * 0.74f, "a tongue on the central slit");
            }

            // 52 tongues a second that live 0.45 to 0.95 s keep about 36 alive.
            Run(2f);
            // The range 25 to 48 allows spread around the expected 36.
            Assert.InRange(flames.particleCount, 25, 48);
            // At density 0 nothing new is emitted, and every tongue, living at most 0.95 s, is
            // gone within the 1 s run.
            Setting<float>("Fire", "FlameDensity").Value = 0f;
            Run(1f);
            Assert.Equal(0, flames.particleCount);
            Setting<float>("Fire", "FlameDensity").Value = 52f;
            // Density goes back to 52, so only EyeFlames being off can explain an empty system a
            // second later.
            Setting<bool>("Fire", "EyeFlames").Value = false;
            Run(1f);
            Assert.Equal(0, flames.particleCount);
        }

        /// <summary>
        /// With the eye off the plug-in still shows the target indicator but adds no eye component.
        /// </summary>
        [Fact]
        public void WithTheEyeOffNoEyeIsMade()
        {
            Load();
            Setting<bool>("Eye", "EyeEnabled").Value = false;
            TeleportWorld portal = Portal("SAURON");
            Run(2f);

            Assert.Null(portal.GetComponent<SauronEyeVisual>());
            Assert.True(portal.m_target_found.activeSelf);
        }

        /// <summary>
        /// Destroying the eye component alone must turn the portal's renderers back on, destroy the
        /// material, texture and mesh it made, and remove its root. In the stub, Destroy is
        /// immediate and a destroyed object equals null, so the checks can follow directly.
        /// </summary>
        [Fact]
        public void DestroyingTheEyeRestoresThePortalAndFreesWhatItMade()
        {
            Load();
            TeleportWorld portal = Portal("SAURON");
            Renderer[] own = portal.GetComponentsInChildren<Renderer>(true);
            Run(2f);
            Material material = Part(portal, "FlameSclera").GetComponent<Renderer>().sharedMaterial;
            Texture texture = material.mainTexture;
            Mesh mesh = Part(portal, "FlameSclera").GetComponent<MeshFilter>().sharedMesh;
            UnityEngine.Object.Destroy(portal.GetComponent<SauronEyeVisual>());

            Assert.All(own, r => Assert.True(r.enabled));
            Assert.True(material == null && texture == null && mesh == null);
            Assert.Null(Part(portal, "SauronEye_BillboardRoot"));
        }
    }
}
