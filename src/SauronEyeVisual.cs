/*
 * Builds a procedural eye visual under this component's transform for one portal, animates it
 * every frame, and can hide the portal's own mesh and particle renderers while the eye is shown.
 * MakeVisual, called from Initialize, MarkSeen or Update, creates a root raised by a vertical
 * offset, a billboard node that copies the main camera's rotation, and an eye node holding a halo
 * quad, a curved sclera mesh, a pupil quad, a flame particle system and a point light. Update
 * checks that the portal still qualifies and that the eye is enabled, re-applies hiding once a
 * second, then runs billboard, blink, animation and flame emission. UpdateBlink runs before the
 * other two, so AnimateEye and EmitEyeFlames read the same blinkAmount. Renderers the component
 * disables are recorded with their prior state, and OnDestroy restores them before destroying the
 * materials, textures and meshes it created.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SauronEyePortal
{
    // One visual per target portal: a billboarded flaming eye with a curved
    // sclera, a moving slit pupil, blinking and flames along its rim.
    public sealed class SauronEyeVisual : MonoBehaviour
    {
        /// <summary>
        /// Update restores the portal's renderers and hides the eye whenever this is null or no
        /// longer passes IsTargetPortal.
        /// </summary>
        TeleportWorld portal;
        /// <summary>
        /// Renderers and particle systems below this root are skipped when hiding portal renderers
        /// and when choosing a flame template, so the eye never hides or clones itself.
        /// </summary>
        GameObject visualRoot;
        /// <summary>
        /// Rotated every frame by UpdateBillboard to match the camera.
        /// </summary>
        Transform billboardRoot;
        /// <summary>
        /// Rolled by the scan tilt in AnimateEye and parent of every eye part.
        /// </summary>
        Transform eyeRoot;
        /// <summary>
        /// AnimateEye rescales these three each frame and returns early if any of them is null.
        /// </summary>
        Transform iris;
        Transform pupil;
        Transform halo;
        /// <summary>
        /// Tinted each frame in AnimateEye; each material is multiplied with its generated texture.
        /// </summary>
        Material irisMaterial;
        Material pupilMaterial;
        Material haloMaterial;
        /// <summary>
        /// Assigned only to the procedural fallback system; a cloned native system keeps its own
        /// material.
        /// </summary>
        Material flameMaterial;
        /// <summary>
        /// Either a cloned portal system or the procedural one; its built-in emission is off, so
        /// only EmitEyeFlames adds particles.
        /// </summary>
        ParticleSystem flames;
        /// <summary>
        /// Selects plain white or a random red-to-yellow start colour for each emitted particle.
        /// </summary>
        bool usingNativeFlames;
        string nativeFlameSource;
        Light emberLight;
        /// <summary>
        /// Maps each disabled renderer to its enabled state before hiding. Only the first value is
        /// stored, so repeated hide passes never record false as the original.
        /// </summary>
        readonly Dictionary<Renderer, bool> hiddenMeshRenderers = new Dictionary<Renderer, bool>();
        readonly Dictionary<ParticleSystemRenderer, bool> hiddenParticleRenderers = new Dictionary<ParticleSystemRenderer, bool>();
        readonly List<Material> ownedMaterials = new List<Material>();
        readonly List<Texture2D> ownedTextures = new List<Texture2D>();
        readonly List<Mesh> ownedMeshes = new List<Mesh>();
        float nextBlink;
        /// <summary>
        /// A negative value means no blink is running.
        /// </summary>
        float blinkStart = -1f;
        /// <summary>
        /// 0 while open, rising to 1 at the middle of a blink and back to 0.
        /// </summary>
        float blinkAmount;
        /// <summary>
        /// Random phase in 0–100 that makes this eye's gaze and flicker differ from other eyes.
        /// </summary>
        float scanSeed;
        float nextHideRefresh;
        /// <summary>
        /// Fractional particle count carried from frame to frame so low rates still emit.
        /// </summary>
        float flameRemainder;
        bool initialized;

        /// <summary>
        /// Picks the scan phase, builds the visual and schedules the first blink 0.7–1.5 s ahead.
        /// </summary>
        public void Initialize(TeleportWorld owningPortal)
        {
            portal = owningPortal;
            scanSeed = UnityEngine.Random.Range(0f, 100f);
            MakeVisual();
            ScheduleBlink(true);
            initialized = true;
        }

        /// <summary>
        /// Builds the visual only when Initialize has not run. No blink is scheduled, so nextBlink
        /// stays 0 and UpdateBlink starts a blink on the first frame.
        /// </summary>
        public void MarkSeen()
        {
            if (!initialized && portal != null)
            {
                MakeVisual();
                initialized = true;
            }
        }

        /// <summary>
        /// Restores hidden renderers first, so the portal is visible again. The owned materials,
        /// textures and meshes are then destroyed explicitly, because destroying GameObjects does
        /// not free them.
        /// </summary>
        void OnDestroy()
        {
            RestoreOriginalMesh();
            RestorePortalParticleRenderers();
            if (visualRoot != null) Destroy(visualRoot);
            foreach (Material material in ownedMaterials) if (material != null) Destroy(material);
            foreach (Texture2D texture in ownedTextures) if (texture != null) Destroy(texture);
            foreach (Mesh mesh in ownedMeshes) if (mesh != null) Destroy(mesh);
        }

        void Update()
        {
            if (portal == null || !SauronEyePortalPlugin.IsTargetPortal(portal))
            {
                // Never leave a portal permanently hidden.
                RestoreOriginalMesh();
                RestorePortalParticleRenderers();
                if (visualRoot != null) visualRoot.SetActive(false);
                return;
            }

            // Builds on demand when no root exists, for example if it was destroyed from outside;
            // each build adds new textures, materials and meshes to the owned lists.
            if (visualRoot == null) MakeVisual();
            // The root stays active only while EyeEnabled is set.
            if (visualRoot != null) visualRoot.SetActive(SauronEyePortalPlugin.EyeEnabled.Value);
            if (!SauronEyePortalPlugin.EyeEnabled.Value)
            {
                // The hidden eye leaves the portal as it was.
                RestoreOriginalMesh();
                RestorePortalParticleRenderers();
                return;
            }

            // Refresh the hide state once a second rather than walking the
            // portal hierarchy every frame.
            if (Time.time >= nextHideRefresh)
            {
                // Each pass re-walks the portal, so renderers added later are also hidden; the
                // dictionaries keep the states recorded first.
                nextHideRefresh = Time.time + 1f;
                if (SauronEyePortalPlugin.HidePortalGeometry.Value) HideOriginalMesh();
                else RestoreOriginalMesh();
                if (SauronEyePortalPlugin.HidePortalParticles.Value) HidePortalParticleRenderers();
                else RestorePortalParticleRenderers();
            }

            UpdateBillboard();
            UpdateBlink();
            AnimateEye();
            EmitEyeFlames();
        }

        /// <summary>
        /// Builds the hierarchy root, then billboard node, then eye node. The halo, sclera, pupil,
        /// flames and light all hang off the eye node, so the tilt in AnimateEye moves them
        /// together.
        /// </summary>
        void MakeVisual()
        {
            visualRoot = new GameObject("SauronEye_BillboardRoot");
            visualRoot.transform.SetParent(transform, false);
            // UpdateBillboard re-applies this offset every frame, so later config changes still
            // take effect.
            visualRoot.transform.localPosition = new Vector3(0f, SauronEyePortalPlugin.EyeVerticalOffset.Value, 0f);
            // New objects copy this object's layer, so the eye is on the same layer as its owner.
            visualRoot.layer = gameObject.layer;

            billboardRoot = new GameObject("Billboard").transform;
            billboardRoot.SetParent(visualRoot.transform, false);
            eyeRoot = new GameObject("EyeRoot").transform;
            eyeRoot.SetParent(billboardRoot, false);

            // Textures are generated once per build. Their sizes set the resolution only, because
            // AnimateEye sets the on-screen size through scale.
            Texture2D scleraTexture = CreateScleraTexture(512, 256);
            Texture2D slitTexture = CreateSlitTexture(128, 256);
            Texture2D haloTexture = CreateHaloTexture(256, 128);
            Texture2D flameTexture = CreateFlameTexture(48, 96);
            ownedTextures.Add(scleraTexture);
            ownedTextures.Add(slitTexture);
            ownedTextures.Add(haloTexture);
            ownedTextures.Add(flameTexture);

            // Tries transparent-capable shaders in order and keeps the first one Shader.Find
            // returns; it returns null for shaders not available in the build.
            Shader baseShader = Shader.Find("Unlit/Transparent");
            if (baseShader == null) baseShader = Shader.Find("Sprites/Default");
            if (baseShader == null) baseShader = Shader.Find("Legacy Shaders/Transparent/Diffuse");
            if (baseShader == null) baseShader = Shader.Find("Standard");
            Shader flameShader = Shader.Find("Particles/Standard Unlit");
            if (flameShader == null) flameShader = Shader.Find("Legacy Shaders/Particles/Additive");
            if (flameShader == null) flameShader = Shader.Find("Sprites/Default");
            // When no particle shader is found, the flames use the same shader as the eye quads.
            if (flameShader == null) flameShader = baseShader;

            // Render queues 3000 for the halo, 3010 for the sclera, 3015 for the flames and 3020
            // for the pupil make transparent parts draw back to front in that order.
            halo = MakeQuad("EmberHalo", eyeRoot, baseShader, haloTexture, new Color(1f, 0.23f, 0.03f, 0.35f), 3000, -0.04f, out haloMaterial);
            iris = MakeCurvedIris("FlameSclera", eyeRoot, baseShader, scleraTexture, Color.white, 3010, 0f, out irisMaterial);
            pupil = MakeQuad("SinglePupil", eyeRoot, baseShader, slitTexture, Color.white, 3020, SauronEyePortalPlugin.PupilInset.Value, out pupilMaterial);

            flameMaterial = new Material(flameShader);
            flameMaterial.mainTexture = flameTexture;
            flameMaterial.renderQueue = 3015;
            ownedMaterials.Add(flameMaterial);

            // The native clone is tried only when enabled. A null result, whether the setting is
            // off or no candidate was found, falls through to the procedural system.
            if (SauronEyePortalPlugin.UseNativePortalFlames.Value)
                flames = TryCreateNativePortalFlames(eyeRoot);
            if (flames == null)
            {
                flames = CreateEyeFlameSystem(eyeRoot, flameMaterial);
                usingNativeFlames = false;
                nativeFlameSource = "procedural fallback";
            }
            // Logs which source was chosen: the template name and material for a native clone, or
            // the fallback label.
            if (SauronEyePortalPlugin.Instance != null)
                SauronEyePortalPlugin.Instance.LogFlameInfo("SAURON flame system: " + nativeFlameSource);

            GameObject lightObject = new GameObject("SauronEmberLight");
            lightObject.transform.SetParent(eyeRoot, false);
            // The billboard points local +z along the camera's forward axis, so the light sits
            // slightly behind the eye as seen by the viewer.
            lightObject.transform.localPosition = new Vector3(0f, 0f, 0.09f);
            emberLight = lightObject.AddComponent<Light>();
            emberLight.type = LightType.Point;
            emberLight.color = new Color(1f, 0.17f, 0.018f);
            // Intensity, range and enabled state are set every frame in AnimateEye.
            emberLight.shadows = LightShadows.None;
        }

        /// <summary>
        /// Creates Unity's unit quad at depth z under the parent. Size comes later from
        /// AnimateEye's localScale, and the new material goes into ownedMaterials for OnDestroy.
        /// </summary>
        Transform MakeQuad(string name, Transform parent, Shader shader, Texture texture, Color color, int queue, float z, out Material material)
        {
            GameObject quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
            quad.name = name;
            quad.layer = gameObject.layer;
            quad.transform.SetParent(parent, false);
            quad.transform.localPosition = new Vector3(0f, 0f, z);

            material = new Material(shader);
            material.mainTexture = texture;
            material.color = color;
            material.renderQueue = queue;
            ownedMaterials.Add(material);
            quad.GetComponent<MeshRenderer>().material = material;

            // The primitive comes with a collider, which is removed so the eye takes no part in
            // physics or raycasts.
            Collider c = quad.GetComponent<Collider>();
            if (c != null) Destroy(c);
            return quad.transform;
        }

        /// <summary>
        /// Builds a unit-square grid mesh centred on the origin whose middle bulges toward negative
        /// z, giving the sclera a domed look. AnimateEye scales it to the eye's width and height.
        /// </summary>
        Transform MakeCurvedIris(string name, Transform parent, Shader shader, Texture texture, Color color, int queue, float z, out Material material)
        {
            GameObject root = new GameObject(name);
            root.layer = gameObject.layer;
            root.transform.SetParent(parent, false);
            root.transform.localPosition = new Vector3(0f, 0f, z);

            MeshFilter filter = root.AddComponent<MeshFilter>();
            MeshRenderer renderer = root.AddComponent<MeshRenderer>();
            material = new Material(shader);
            material.mainTexture = texture;
            material.color = color;
            material.renderQueue = queue;
            ownedMaterials.Add(material);
            renderer.material = material;

            // 24 by 12 cells give 25 × 13 = 325 vertices and 24 × 12 × 6 = 1728 triangle indices.
            const int segments = 24;
            const int rings = 12;
            Vector3[] vertices = new Vector3[(segments + 1) * (rings + 1)];
            Vector2[] uv = new Vector2[vertices.Length];
            int[] triangles = new int[segments * rings * 6];
            for (int y = 0; y <= rings; y++)
            {
                for (int x = 0; x <= segments; x++)
                {
                    float u = x / (float)segments;
                    float v = y / (float)rings;
                    float px = u - 0.5f;
                    float py = v - 0.5f;
                    // The falloff is 1 at the centre and 0 at the borders. For example, px = 0.25
                    // gives 1 − 0.5^1.7 ≈ 0.69.
                    float rx = 1f - Mathf.Pow(Mathf.Abs(px * 2f), 1.7f);
                    float ry = 1f - Mathf.Pow(Mathf.Abs(py * 2f), 1.7f);
                    // The product of both falloffs keeps the whole border flat at z = 0. EyeDepth
                    // is clamped to 0–0.30 and read only here, so changing it reshapes the mesh
                    // only on a rebuild.
                    float depth = Mathf.Max(0f, rx * ry) * Mathf.Clamp(SauronEyePortalPlugin.EyeDepth.Value, 0f, 0.30f);
                    // Vertices are stored row by row, so vertex (x, y) is at y × 25 + x.
                    vertices[y * (segments + 1) + x] = new Vector3(px, py, -depth);
                    uv[y * (segments + 1) + x] = new Vector2(u, v);
                }
            }
            int t = 0;
            for (int y = 0; y < rings; y++)
            {
                for (int x = 0; x < segments; x++)
                {
                    // Each cell is split into two triangles that share the right and up corners,
                    // both wound the same way so they face the same side.
                    int i = y * (segments + 1) + x;
                    int right = i + 1;
                    int up = i + segments + 1;
                    int upRight = up + 1;
                    triangles[t++] = i;
                    triangles[t++] = up;
                    triangles[t++] = right;
                    triangles[t++] = right;
                    triangles[t++] = up;
                    triangles[t++] = upRight;
                }
            }

            Mesh mesh = new Mesh();
            mesh.name = "SauronEyeCurvedSclera";
            mesh.vertices = vertices;
            mesh.uv = uv;
            mesh.triangles = triangles;
            mesh.RecalculateNormals();
            // sharedMesh attaches this mesh without an instance copy, and ownedMeshes frees it in
            // OnDestroy.
            filter.sharedMesh = mesh;
            ownedMeshes.Add(mesh);
            return root.transform;
        }

        /// <summary>
        /// Copies the camera's rotation instead of aiming at its position, so the eye stays
        /// parallel to the screen. When there is no main camera, the last rotation is kept.
        /// </summary>
        void UpdateBillboard()
        {
            if (visualRoot == null || billboardRoot == null) return;
            visualRoot.transform.localPosition = new Vector3(0f, SauronEyePortalPlugin.EyeVerticalOffset.Value, 0f);
            Camera camera = Camera.main;
            if (camera == null) return;
            billboardRoot.rotation = Quaternion.LookRotation(camera.transform.forward, camera.transform.up);
        }

        /// <summary>
        /// Includes inactive children, so renderers that are switched on later are also recorded
        /// and disabled.
        /// </summary>
        void HideOriginalMesh()
        {
            if (portal == null) return;
            foreach (Renderer renderer in portal.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null) continue;
                if (visualRoot != null && renderer.transform.IsChildOf(visualRoot.transform)) continue;
                // Particle renderers are handled separately.
                if (renderer is ParticleSystemRenderer) continue;
                // Hide only portal meshes, not particle systems or lights.
                if (renderer is MeshRenderer || renderer is SkinnedMeshRenderer)
                {
                    // Stores the current state only on first sight, so restoring returns the value
                    // from before this component touched it.
                    if (!hiddenMeshRenderers.ContainsKey(renderer)) hiddenMeshRenderers[renderer] = renderer.enabled;
                    renderer.enabled = false;
                }
            }
        }

        /// <summary>
        /// Restores every recorded renderer that still exists (a destroyed Unity object compares
        /// equal to null), then clears the map so the next hide records fresh states.
        /// </summary>
        void RestoreOriginalMesh()
        {
            foreach (KeyValuePair<Renderer, bool> pair in hiddenMeshRenderers)
                if (pair.Key != null) pair.Key.enabled = pair.Value;
            hiddenMeshRenderers.Clear();
        }

        /// <summary>
        /// Works the same way as HideOriginalMesh, but for ParticleSystemRenderer, which that
        /// method skips.
        /// </summary>
        void HidePortalParticleRenderers()
        {
            if (portal == null) return;
            foreach (ParticleSystemRenderer renderer in portal.GetComponentsInChildren<ParticleSystemRenderer>(true))
            {
                if (renderer == null) continue;
                if (visualRoot != null && renderer.transform.IsChildOf(visualRoot.transform)) continue;
                if (!hiddenParticleRenderers.ContainsKey(renderer)) hiddenParticleRenderers[renderer] = renderer.enabled;
                renderer.enabled = false;
            }
        }

        void RestorePortalParticleRenderers()
        {
            foreach (KeyValuePair<ParticleSystemRenderer, bool> pair in hiddenParticleRenderers)
                if (pair.Key != null) pair.Key.enabled = pair.Value;
            hiddenParticleRenderers.Clear();
        }

        // Clone the portal's best-scoring fire particle system. It keeps the
        // game's fire look and material, while its own emission and shape
        // are disabled. We then emit particles only along the eye perimeter.
        ParticleSystem TryCreateNativePortalFlames(Transform parent)
        {
            if (portal == null) return null;
            ParticleSystem[] candidates = portal.GetComponentsInChildren<ParticleSystem>(true);
            ParticleSystem best = null;
            // The minimum start value lets any candidate become best. The later check for
            // bestScore <= 0 still rejects systems with no fire-like name.
            int bestScore = int.MinValue;
            foreach (ParticleSystem candidate in candidates)
            {
                if (candidate == null || candidate.GetComponent<ParticleSystemRenderer>() == null) continue;
                if (visualRoot != null && candidate.transform.IsChildOf(visualRoot.transform)) continue;
                ParticleSystemRenderer renderer = candidate.GetComponent<ParticleSystemRenderer>();
                if (renderer.sharedMaterial == null) continue;
                string name = candidate.name.ToLowerInvariant();
                string materialName = renderer.sharedMaterial.name.ToLowerInvariant();
                string combined = name + " " + materialName;
                int score = 0;
                // Prefer fire layers; avoid smoke, sparks and embers.
                if (combined.Contains("flame")) score += 100;
                if (combined.Contains("fire")) score += 90;
                if (combined.Contains("burn")) score += 50;
                if (combined.Contains("portal")) score += 15;
                if (combined.Contains("smoke")) score -= 100;
                if (combined.Contains("spark")) score -= 50;
                if (combined.Contains("ember")) score -= 20;
                if (score > bestScore) { bestScore = score; best = candidate; }
            }

            if (best == null || bestScore <= 0) return null;
            try
            {
                // Clones the whole template object under the eye node without keeping its world
                // position.
                GameObject cloned = Instantiate(best.gameObject, parent, false);
                cloned.name = "SauronNativePortalFlameTemplate";
                cloned.transform.localPosition = new Vector3(0f, 0f, 0.015f);
                cloned.transform.localRotation = Quaternion.identity;
                cloned.transform.localScale = Vector3.one;
                // Keeps only the chosen system by removing the clone's child objects. Its copied
                // scripts are disabled and its colliders removed.
                foreach (Transform child in cloned.transform) Destroy(child.gameObject);
                foreach (MonoBehaviour behaviour in cloned.GetComponents<MonoBehaviour>()) behaviour.enabled = false;
                foreach (Collider collider in cloned.GetComponents<Collider>()) Destroy(collider);

                ParticleSystem particles = cloned.GetComponent<ParticleSystem>();
                ParticleSystemRenderer renderer = cloned.GetComponent<ParticleSystemRenderer>();
                if (particles == null || renderer == null) { Destroy(cloned); return null; }
                // Clears any particles copied from the live template before reconfiguring it.
                particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                ParticleSystem.MainModule main = particles.main;
                main.loop = true;
                main.playOnAwake = false;
                // Local simulation makes emitted flames follow the eye's billboard and tilt.
                main.simulationSpace = ParticleSystemSimulationSpace.Local;
                main.startSpeed = 0f;
                main.maxParticles = 800;
                ParticleSystem.EmissionModule emission = particles.emission;
                emission.enabled = false;
                ParticleSystem.ShapeModule shape = particles.shape;
                shape.enabled = false;
                // Keep the native particle renderer as our flame system; do
                // not replace the texture with the procedural sprite.
                renderer.enabled = true;
                particles.Play();
                usingNativeFlames = true;
                // Label reported through LogFlameInfo in MakeVisual.
                nativeFlameSource = best.name + " / " + best.GetComponent<ParticleSystemRenderer>().sharedMaterial.name;
                return particles;
            }
            catch (Exception exception)
            {
                if (SauronEyePortalPlugin.Instance != null)
                    SauronEyePortalPlugin.Instance.LogFlameWarning("Could not clone native portal flames: " + exception.Message);
                return null;
            }
        }

        /// <summary>
        /// AddComponent&lt;ParticleSystem&gt; also adds a ParticleSystemRenderer, which is fetched
        /// and set to billboard sprites with the procedural flame material.
        /// </summary>
        ParticleSystem CreateEyeFlameSystem(Transform parent, Material material)
        {
            GameObject flameObject = new GameObject("EyeScleraFlames");
            flameObject.transform.SetParent(parent, false);
            flameObject.transform.localPosition = new Vector3(0f, 0f, 0.01f);
            ParticleSystem flame = flameObject.AddComponent<ParticleSystem>();

            ParticleSystem.MainModule main = flame.main;
            main.loop = true;
            main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.startSpeed = 0f;
            // Defaults only; EmitEyeFlames sets lifetime, size and colour per particle.
            main.startLifetime = 0.55f;
            main.startSize = 0.10f;
            main.maxParticles = 900;

            // All particles are explicitly emitted below; built-in Emission
            // and Shape remain disabled to prevent random emission.
            ParticleSystem.EmissionModule emission = flame.emission;
            emission.enabled = false;
            ParticleSystem.ShapeModule shape = flame.shape;
            shape.enabled = false;

            ParticleSystemRenderer renderer = flameObject.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.material = material;
            // Play is needed because playOnAwake is off.
            flame.Play();
            return flame;
        }

        /// <summary>
        /// Turns FlameDensity, in particles per second, into whole particles each frame and places
        /// them near the almond outline in normalized coordinates. The positions are then scaled to
        /// the current eye size and blink squash.
        /// </summary>
        void EmitEyeFlames()
        {
            if (flames == null || !SauronEyePortalPlugin.EyeFlames.Value) return;
            float scale = Mathf.Clamp(SauronEyePortalPlugin.EyeScale.Value, 0.1f, 30f);
            float eyeWidth = Mathf.Max(0.05f, SauronEyePortalPlugin.EyeWidth.Value) * scale;
            float eyeHeight = Mathf.Max(0.05f, SauronEyePortalPlugin.EyeHeight.Value) * scale;
            float density = Mathf.Clamp(SauronEyePortalPlugin.FlameDensity.Value, 0f, 240f);
            float flameLength = Mathf.Clamp(SauronEyePortalPlugin.FlameLength.Value, 0.05f, 2f) * eyeHeight;
            float visibility = Mathf.Lerp(1f, 0.05f, blinkAmount);
            // Capping deltaTime at 0.1 s limits a hitch to one tenth of a second's worth. For
            // example, density 60 at 0.016 s adds 0.96, so about one particle is emitted per
            // frame.
            flameRemainder += density * Mathf.Min(Time.deltaTime, 0.1f);
            // With density at most 240 and the 0.1 s cap, one frame adds at most 24, so the 32
            // limit sits above that. Particles skipped further down still use up their slot.
            int count = Mathf.Min(32, Mathf.FloorToInt(flameRemainder));
            flameRemainder -= count;
            for (int wave = 0; wave < count; wave++)
            {
                // x is in normalized half-widths, where ±1 is the eye's corners.
                float x = UnityEngine.Random.Range(-0.96f, 0.96f);
                float rim = AlmondRim(x);
                // 72% of tongues go on the upper lid and the rest on the lower lid.
                bool upper = UnityEngine.Random.value < 0.72f;
                // Place the tongue close to the outer almond edge.
                float edgeRatio = 0.90f + 0.10f * UnityEngine.Random.value;
                // Example: x = 0.5 gives rim ≈ 0.607, and an edge ratio of 0.95 puts y at about
                // ±0.58.
                float y = (upper ? 1f : -1f) * rim * edgeRatio;
                // Occasionally put a tongue against the side edge.
                if (UnityEngine.Random.value < 0.16f)
                {
                    // Side tongues go 0.72–0.98 out toward either corner, at a height between −30%
                    // and +42% of the rim.
                    x = Mathf.Sign(UnityEngine.Random.Range(-1f, 1f)) * UnityEngine.Random.Range(0.72f, 0.98f);
                    rim = AlmondRim(x);
                    y = UnityEngine.Random.Range(-0.30f, 0.42f) * rim;
                }

                // Keep fire off the central slit.
                if (Mathf.Abs(x) < 0.28f && Mathf.Abs(y) < rim * 0.74f)
                    continue;

                ParticleSystem.EmitParams emit = new ParticleSystem.EmitParams();
                // Emit at the current iris edge so closed eyelids hide them.
                emit.position = new Vector3(x * eyeWidth * 0.48f, y * eyeHeight * 0.46f * visibility, 0f);
                // Gentle outward push keeps sustained flames visible beyond
                // the iris.
                emit.velocity = new Vector3(x * flameLength * 0.05f, flameLength * UnityEngine.Random.Range(0.75f, 1.35f), 0f);
                emit.startLifetime = UnityEngine.Random.Range(0.45f, 0.95f);
                emit.startSize = Mathf.Max(0.025f, eyeHeight * UnityEngine.Random.Range(0.13f, 0.25f));
                // Native sprites already carry fire tints; the fallback gets
                // a random red-to-yellow tint.
                emit.startColor = usingNativeFlames
                    ? Color.white
                    : Color.Lerp(new Color(1f, 0.10f, 0.01f, 0.88f), new Color(1f, 0.82f, 0.16f, 0.95f), UnityEngine.Random.value);
                flames.Emit(emit, 1);
            }
        }

        /// <summary>
        /// Produces a triangular blink curve. For example, with duration 0.2 s, 0.05 s in gives t =
        /// 0.25 and amount 0.5, 0.1 s gives 1, and t ≥ 1 ends the blink and schedules the next.
        /// </summary>
        void UpdateBlink()
        {
            if (blinkStart < 0f)
            {
                // The start is recorded here, but the amount stays 0 until the next frame.
                if (Time.time >= nextBlink) blinkStart = Time.time;
                blinkAmount = 0f;
                return;
            }

            // A floor of 0.05 s avoids division by zero or near zero.
            float duration = Mathf.Max(0.05f, SauronEyePortalPlugin.BlinkDuration.Value);
            float t = (Time.time - blinkStart) / duration;
            if (t >= 1f) { blinkStart = -1f; blinkAmount = 0f; ScheduleBlink(false); return; }
            blinkAmount = t < 0.5f ? t * 2f : (1f - t) * 2f;
        }

        /// <summary>
        /// Keeps the minimum at 0.5 s or more and the maximum no lower than the minimum. The first
        /// blink after Initialize uses a short 0.7–1.5 s delay instead.
        /// </summary>
        void ScheduleBlink(bool initial)
        {
            float min = Mathf.Max(0.5f, SauronEyePortalPlugin.BlinkIntervalMin.Value);
            float max = Mathf.Max(min, SauronEyePortalPlugin.BlinkIntervalMax.Value);
            nextBlink = Time.time + (initial ? UnityEngine.Random.Range(0.7f, 1.5f) : UnityEngine.Random.Range(min, max));
        }

        void AnimateEye()
        {
            if (iris == null || pupil == null || halo == null) return;
            float scale = Mathf.Clamp(SauronEyePortalPlugin.EyeScale.Value, 0.1f, 30f);
            float eyeWidth = Mathf.Max(0.05f, SauronEyePortalPlugin.EyeWidth.Value) * scale;
            float eyeHeight = Mathf.Max(0.05f, SauronEyePortalPlugin.EyeHeight.Value) * scale;
            // The eye shrinks vertically to 5% of its height at the peak of a blink.
            float vertical = Mathf.Lerp(1f, 0.05f, blinkAmount);

            // Wandering gaze, not a clock. Each eye has its own phase and
            // two asymmetrical frequencies.
            float phase = Time.time * Mathf.Max(0.01f, SauronEyePortalPlugin.ScanSpeed.Value) + scanSeed;
            // The weights 0.77 and 0.23 sum to 1, so scan stays within −1 to 1.
            float scan = SauronEyePortalPlugin.ScanEnabled.Value
                ? 0.77f * Mathf.Sin(phase) + 0.23f * Mathf.Sin(phase * 0.39f + 1.3f)
                : 0f;
            float tilt = Mathf.Clamp(SauronEyePortalPlugin.ScanTiltDegrees.Value, 0f, 20f);
            // The same scan value rolls the eye and moves the pupil, so roll and gaze stay in
            // step. For example, a tilt of 10° with scan 0.5 rolls by −5°.
            eyeRoot.localRotation = Quaternion.Euler(0f, 0f, -tilt * scan);

            iris.localScale = new Vector3(eyeWidth, eyeHeight * vertical, 1f);
            // The halo is 18% wider and 22% taller than the sclera and squashes with it during
            // blinks.
            halo.localScale = new Vector3(eyeWidth * 1.18f, eyeHeight * 1.22f * vertical, 1f);
            float pupilWidth = Mathf.Clamp(SauronEyePortalPlugin.PupilVisualWidth.Value, 0.08f, 0.40f);
            float pupilHeight = Mathf.Clamp(SauronEyePortalPlugin.PupilHeightFraction.Value, 0.18f, 0.86f);
            pupil.localScale = new Vector3(eyeWidth * pupilWidth, eyeHeight * pupilHeight * vertical, 1f);
            float eyeHalf = eyeWidth * 0.50f;
            float pupilHalf = eyeWidth * pupilWidth * 0.5f;
            // The pupil's travel is the smaller of the amplitude limit and the space that keeps it
            // inside the eye with a margin of 8% of the width. For example, width 2, pupil
            // fraction 0.2 and amplitude 0.3 give min(0.6, 1 − 0.2 − 0.16 = 0.64) = 0.6.
            float maxOffset = Mathf.Min(eyeWidth * Mathf.Clamp(SauronEyePortalPlugin.ScanAmplitude.Value, 0f, 0.30f), Mathf.Max(0f, eyeHalf - pupilHalf - eyeWidth * 0.08f));
            pupil.localPosition = new Vector3(scan * maxOffset, 0f, SauronEyePortalPlugin.PupilInset.Value);

            float intensity = Mathf.Clamp(SauronEyePortalPlugin.EmberIntensity.Value, 0.2f, 4f);
            // Slow pulse between 0.66 and 1.0 with a period of about 3 s, driving halo colour and
            // alpha.
            float heat = 0.83f + 0.17f * Mathf.Sin(Time.time * 2.1f);
            float flicker = Mathf.Clamp01(SauronEyePortalPlugin.ScleraFlicker.Value);
            // Two desynchronized fast waves make the sclera flicker.
            float lick = 0.65f + 0.16f * Mathf.Sin(Time.time * 10.7f + scanSeed) + 0.11f * Mathf.Sin(Time.time * 15.4f + scanSeed * 1.8f);
            if (irisMaterial != null)
            {
                // With lick between 0.38 and 0.92, the green channel rises to about 0.89 at full
                // flicker. Because the tint multiplies the texture, this brightens it toward
                // yellow.
                irisMaterial.color = new Color(1f, Mathf.Clamp01(0.72f + lick * 0.18f * flicker), Mathf.Clamp01(0.14f + lick * 0.10f), 1f);
            }
            if (haloMaterial != null)
            {
                // Halo alpha grows with intensity and is clamped, so intensity 4 at peak heat
                // gives 1.04 and is held at 1.
                haloMaterial.color = new Color(1f, 0.20f + 0.05f * heat, 0.02f, Mathf.Clamp01(0.26f * intensity * heat));
            }
            if (pupilMaterial != null) pupilMaterial.color = Color.white;
            if (emberLight != null)
            {
                emberLight.enabled = SauronEyePortalPlugin.EmberLightEnabled.Value;
                // For example, intensity 1 makes the light swing between 0.51 and 0.79.
                emberLight.intensity = Mathf.Clamp(intensity * (0.65f + 0.14f * Mathf.Sin(Time.time * 2f)), 0f, 6f);
                emberLight.range = Mathf.Max(0f, SauronEyePortalPlugin.EmberLightRange.Value);
            }
        }

        /// <summary>
        /// Gives the eye outline's half-height at normalized x: 1 at the centre and 0 at ±1. An
        /// exponent below 1 rounds the sides, so x = 0.5 gives about 0.607.
        /// </summary>
        float AlmondRim(float x)
        {
            return Mathf.Pow(Mathf.Max(0f, 1f - Mathf.Abs(x)), 0.72f);
        }

        /// <summary>
        /// Pixels map to u and v in about −1 to 1, and those outside the almond outline are
        /// transparent. Inside, radial bands give a dark outer rim, an orange ring and a warm
        /// centre, and the centre column is darkened slightly.
        /// </summary>
        Texture2D CreateScleraTexture(int width, int height)
        {
            Texture2D texture = NewTexture(width, height);
            for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                float u = (x - (width - 1) * 0.5f) / (width * 0.5f);
                float v = (y - (height - 1) * 0.5f) / (height * 0.5f);
                float rim = AlmondRim(u);
                // Radial is 1 on the outline at any x. The Max avoids division by zero near the
                // corners, where rim approaches 0.
                float radial = Mathf.Abs(v) / Mathf.Max(0.001f, rim);
                if (radial > 1f) { texture.SetPixel(x, y, Color.clear); continue; }

                float edge = Smooth01(0.7f, 0.98f, radial);
                // Brighten toward the center of the eye.
                float nearCorner = Mathf.Clamp01(1f - Mathf.Abs(u) * 1.25f - radial * 0.55f);
                float licks = 0.5f + 0.5f * Mathf.Sin(u * 14f + v * 5f + Mathf.Sin(u * 23f) * 0.7f);
                float rolling = 0.5f + 0.5f * Mathf.Sin(u * 9f + 0.8f * licks);
                Color c;
                if (radial > 0.90f)
                {
                    c = new Color(0.10f, 0.01f, 0.005f, 0.96f);
                }
                else if (radial > 0.72f)
                {
                    c = Color.Lerp(new Color(0.78f, 0.07f, 0.01f, 1f), new Color(1f, 0.35f, 0.04f, 1f), rolling);
                }
                else
                {
                    float whiteness = 0.25f + 0.75f * nearCorner;
                    c = Color.Lerp(new Color(0.92f, 0.22f, 0.03f, 1f), new Color(1f, 0.72f, 0.1f, 1f), whiteness * (0.65f + 0.35f * licks));
                }

                // Darker vertical band through the center.
                float middleLine = 1f - 0.22f * Mathf.Exp(-(u * u) * 11f);
                c.r *= middleLine; c.g *= middleLine; c.b *= middleLine;
                // Alpha stays full while edge is at or below 0.75 and falls to 0 as radial nears
                // 0.98, so the dark outer band fades out softly.
                c.a *= Mathf.Clamp01((1f - edge) * 4f);
                texture.SetPixel(x, y, c);
            }
            texture.Apply();
            return texture;
        }

        /// <summary>
        /// Draws a vertical slit that tapers to points at the top and bottom, with an opaque dark
        /// core and an orange fringe 2 pixels wide whose alpha fades outward.
        /// </summary>
        Texture2D CreateSlitTexture(int width, int height)
        {
            Texture2D texture = NewTexture(width, height);
            float center = (width - 1) * 0.5f;
            float v0 = (height - 1) * 0.5f;
            for (int y = 0; y < height; y++)
            {
                float radial = Mathf.Abs((y - v0) / (height * 0.5f));
                float taper = Mathf.Pow(Mathf.Max(0f, 1f - radial), 0.62f);
                // At the middle row the core half-width is 128 × 0.33 ≈ 42 px. It never drops
                // below 0.4 px, so thin rows near the tips still get a core pixel.
                float coreHalf = Mathf.Max(0.4f, width * 0.33f * taper);
                float featherHalf = coreHalf + 2f;
                for (int x = 0; x < width; x++)
                {
                    float d = Mathf.Abs(x - center);
                    if (radial >= 1f || d > featherHalf) { texture.SetPixel(x, y, Color.clear); continue; }
                    if (d <= coreHalf) { texture.SetPixel(x, y, new Color(0.01f, 0f, 0.004f, 0.99f)); continue; }
                    float feather = 1f - (d - coreHalf) / Mathf.Max(0.001f, featherHalf - coreHalf);
                    texture.SetPixel(x, y, new Color(1f, 0.20f, 0.02f, 0.55f * feather));
                }
            }
            texture.Apply();
            return texture;
        }

        /// <summary>
        /// Radial glow with alpha 0.34 at the centre, falling quadratically to 0 at normalized
        /// radius 1. The corners of the texture stay transparent.
        /// </summary>
        Texture2D CreateHaloTexture(int width, int height)
        {
            Texture2D texture = NewTexture(width, height);
            for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                float u = (x - (width - 1) * 0.5f) / (width * 0.5f);
                float v = (y - (height - 1) * 0.5f) / (height * 0.5f);
                float radial = Mathf.Sqrt(u * u + v * v);
                float alpha = Mathf.Pow(Mathf.Clamp01(1f - radial), 2f) * 0.34f;
                texture.SetPixel(x, y, new Color(1f, 0.20f, 0.015f, alpha));
            }
            texture.Apply();
            return texture;
        }

        /// <summary>
        /// Draws a teardrop flame sprite with its wide base in the bottom row. Rows are indexed so
        /// height01 runs from 0 at the bottom to 1 at the top.
        /// </summary>
        Texture2D CreateFlameTexture(int width, int height)
        {
            Texture2D texture = NewTexture(width, height);
            for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                float u = (x - (width - 1) * 0.5f) / (width * 0.5f);
                float height01 = (float)y / (height - 1);
                // The flame half-width shrinks from 0.74 at the base to 0.04 at the top, and the
                // factor 7 softens its sides over a short distance.
                float side = Mathf.Clamp01((0.7f * Mathf.Pow(Mathf.Max(0f, 1f - height01), 0.82f) + 0.04f - Mathf.Abs(u)) * 7f);
                float tip = Mathf.Pow(1f - height01, 0.66f);
                float alpha = side * tip;
                // Thick yellow base, thinning to red at the tip.
                Color c = Color.Lerp(new Color(1f, 0.11f, 0.01f, 0f), new Color(1f, 0.85f, 0.22f, 1f), 1f - height01);
                // Overwrites the lerped alpha, so transparency comes only from shape and tip fade,
                // capped at 0.78.
                c.a = alpha * 0.78f;
                texture.SetPixel(x, y, c);
            }
            texture.Apply();
            return texture;
        }

        /// <summary>
        /// RGBA32 without mipmaps, with clamping so bilinear filtering does not blend in pixels
        /// from the opposite edge.
        /// </summary>
        Texture2D NewTexture(int width, int height)
        {
            Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, false);
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;
            return texture;
        }

        /// <summary>
        /// Smoothstep between two edges. The Max guards against equal edges causing division by
        /// zero.
        /// </summary>
        float Smooth01(float edge0, float edge1, float x)
        {
            x = Mathf.Clamp01((x - edge0) / Mathf.Max(0.0001f, edge1 - edge0));
            return x * x * (3f - 2f * x);
        }
    }
}
