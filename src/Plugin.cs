/*
 * Replaces the artwork on in-game upgrade boxes with images listed in a bundled textures.json, and
 * writes an optional diagnostics report. Awake loads the catalog, checks every listed image and
 * installs a Harmony postfix on Start of ItemUpgrade and, if present, ItemAttributes. That
 * postfix, plus a scan after each scene load, queues upgrade components by instance ID. A
 * one-frame-deferred coroutine then identifies each upgrade, finds its single box renderer and
 * swaps in a cached material. The material uses a baked texture, and each swap is recorded so
 * PruneUnusedMaterials and OnDestroy can free unused materials or restore the originals.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using AlreZa.Core;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace AlreZa
{
    [BepInPlugin(Guid, "AlreZa", Version)]
    [BepInDependency("bulletbot.moreupgrades", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "quatavio.upgrades";
        public const string Version = "0.1.0";

        /// <summary>
        /// Static handle used by the static Harmony postfix to reach this plugin; set first in
        /// Awake and cleared in OnDestroy only if it still points here.
        /// </summary>
        private static Plugin? _instance;
        private Harmony? _harmony;
        private Type? _itemUpgradeType;
        private string _textureDirectory = "";
        private string _diagnosticPath = "";
        private readonly Dictionary<string, Texture2D> _textures = new Dictionary<string, Texture2D>(StringComparer.Ordinal);
        private readonly HashSet<string> _failedTextures = new HashSet<string>(StringComparer.Ordinal);
        private readonly Dictionary<string, Material> _materials = new Dictionary<string, Material>(StringComparer.Ordinal);
        /// <summary>
        /// Instance IDs of upgrades with a pending apply coroutine; an ID leaves the set in that
        /// coroutine's finally block, so a later Start or scan can queue it again.
        /// </summary>
        private readonly HashSet<int> _queued = new HashSet<int>();
        /// <summary>
        /// Keys already written by ReportOnce, plus "console:" keys that limit the per-artwork log
        /// line to once per key.
        /// </summary>
        private readonly HashSet<string> _reported = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// One record per swap, kept so originals can be restored and live replacements told apart
        /// from stale cached materials.
        /// </summary>
        private readonly List<AppliedMaterial> _applied = new List<AppliedMaterial>();
        private readonly List<QuatavioBoxMarker> _markers = new List<QuatavioBoxMarker>();
        private TextureCatalog? _catalog;
        private UpgradeMatcher? _matcher;
        private ConfigEntry<bool> _enabled = null!;
        private ConfigEntry<int> _textureSize = null!;
        private ConfigEntry<bool> _atlasConversion = null!;
        private ConfigEntry<bool> _diagnostics = null!;
        private bool _ready;

        /// <summary>
        /// Links a renderer to the material it had and the one put in its place, so OnDestroy
        /// restores only renderers still showing the replacement.
        /// </summary>
        private sealed class AppliedMaterial
        {
            public MeshRenderer Renderer { get; }
            public Material Original { get; }
            public Material Replacement { get; }
            public AppliedMaterial(MeshRenderer renderer, Material original, Material replacement)
            {
                Renderer = renderer;
                Original = original;
                Replacement = replacement;
            }
        }

        /// <summary>
        /// Config is bound and the report path set before InitializeReport, which reads both; any
        /// throw in the try block leaves _ready false and removes patches, so no box is touched.
        /// </summary>
        private void Awake()
        {
            // Set before any hook is installed so OnItemStarted can find this instance.
            _instance = this;
            _enabled = Config.Bind("General", "Enabled", true, "Enable Quatavio box artwork. Restart the game after changing settings.");
            _textureSize = Config.Bind("Graphics", "TextureSize", 1024, new ConfigDescription("Baked atlas size. 2048 improves close-up detail and uses about four times the texture memory.", new AcceptableValueList<int>(1024, 2048)));
            _atlasConversion = Config.Bind("Graphics", "ConvertAtlasLayout", true, "Fit the supplied art panels to the actual Upgrade Pack UV layout. Keep enabled for the included images.");
            _diagnostics = Config.Bind("Diagnostics", "WriteReport", true, "Write observed upgrade identities and renderer details to BepInEx/AlreZa-diagnostics.txt. No network upload.");
            _diagnosticPath = Path.Combine(Paths.BepInExRootPath, "AlreZa-diagnostics.txt");
            InitializeReport();
            if (!_enabled.Value) { Logger.LogInfo("Quatavio artwork is disabled in config."); return; }
            try
            {
                var pluginDir = Path.GetDirectoryName(Info.Location) ?? throw new InvalidOperationException("Plugin location is unavailable.");
                _textureDirectory = Path.Combine(pluginDir, "Textures");
                _catalog = TextureCatalog.FromJson(File.ReadAllText(Path.Combine(pluginDir, "textures.json"), Encoding.UTF8));
                _matcher = new UpgradeMatcher(_catalog);
                foreach (var entry in _catalog.Entries)
                {
                    string texturePath = Path.Combine(_textureDirectory, entry.File);
                    // Every catalog entry must have its file, but only enabled entries get the PNG
                    // header check.
                    if (!File.Exists(texturePath)) throw new FileNotFoundException("Missing selected artwork: " + entry.File, texturePath);
                    // Fail fast if an image was accidentally replaced or truncated.
                    if (entry.Enabled) ValidatePngFile(texturePath);
                }
                _itemUpgradeType = AccessTools.TypeByName("ItemUpgrade");
                if (_itemUpgradeType == null || !typeof(Component).IsAssignableFrom(_itemUpgradeType))
                    throw new InvalidOperationException("The R.E.P.O. ItemUpgrade component was not found. This is a R.E.P.O. plugin.");
                _harmony = new Harmony(Guid);
                int patchCount = InstallStartHook(_itemUpgradeType);
                var attrType = AccessTools.TypeByName("ItemAttributes");
                // The ItemAttributes hook is optional; a failure there only logs a warning, while
                // ItemUpgrade must patch or patchCount stays 0 and setup aborts.
                if (attrType != null && typeof(Component).IsAssignableFrom(attrType)) patchCount += InstallStartHook(attrType);
                if (patchCount == 0) throw new InvalidOperationException("No supported upgrade initialization hook was found.");
                _ready = true;
                SceneManager.sceneLoaded += OnSceneLoaded;
                Logger.LogInfo("Loaded " + _catalog.Entries.Length + " selected images; " + _catalog.Entries.Count(x => x.Enabled) + " supported upgrade mappings. Atlas conversion: " + _atlasConversion.Value + ".");
                Report("CATALOG: 12 vanilla + 9 MoreUpgrades mappings; Fall Damage Reduction artwork is included but unassigned.");
                foreach (var assignment in _catalog.Entries) Report("ART: " + assignment.Key + " -> " + assignment.File + (assignment.Enabled ? " [enabled]" : " [unassigned]"));
            }
            catch (Exception ex)
            {
                _ready = false;
                _harmony?.UnpatchSelf();
                Logger.LogError("AlreZa could not initialize; original boxes remain active. " + ex);
                Report("INITIALIZATION ERROR: " + ex);
            }
        }

        private void Start()
        {
            // Awake runs before Start, so this first scan finds upgrades that already existed
            // before the hooks could see them.
            if (_ready) StartCoroutine(ScanAfterSceneLoad());
        }

        /// <summary>
        /// Returns 1 when a postfix was attached to the type's own parameterless Start, else 0, so
        /// Awake can count working hooks; errors are reported, not thrown.
        /// </summary>
        private int InstallStartHook(Type type)
        {
            try
            {
                var target = AccessTools.DeclaredMethod(type, "Start", Type.EmptyTypes);
                if (target == null) { Report("HOOK MISSING: " + type.FullName + ".Start"); return 0; }
                // GetMethod looks for a non-public static method, so OnItemStarted must stay
                // private static; priority Last runs it after other postfixes on the same Start.
                var postfix = new HarmonyMethod(typeof(Plugin).GetMethod(nameof(OnItemStarted), BindingFlags.Static | BindingFlags.NonPublic)) { priority = Priority.Last };
                _harmony!.Patch(target, postfix: postfix);
                Report("HOOK: " + type.FullName + ".Start postfix");
                return 1;
            }
            catch (Exception ex)
            {
                Report("HOOK ERROR: " + type.FullName + ".Start " + ex.Message);
                Logger.LogWarning("Optional initialization hook unavailable: " + type.FullName + ".Start. " + ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Harmony fills __instance with the component whose Start just ran; it may be an
        /// ItemAttributes, which Queue resolves to the ItemUpgrade on the same GameObject.
        /// </summary>
        private static void OnItemStarted(Component __instance)
        {
            try
            {
                // Never replace a material directly inside the patched method. Defer until initialization is complete.
                if (_instance != null && _instance._ready) _instance.Queue(__instance);
            }
            catch (Exception ex) { _instance?.Logger.LogWarning("Could not queue an upgrade texture: " + ex.Message); }
        }

        private void OnSceneLoaded(Scene _scene, LoadSceneMode _mode)
        {
            if (_ready) StartCoroutine(ScanAfterSceneLoad());
        }

        /// <summary>
        /// Waits two frames after Start or a scene load before scanning, then queues every
        /// ItemUpgrade, including inactive ones, and prunes materials no live swap uses.
        /// </summary>
        private IEnumerator ScanAfterSceneLoad()
        {
            yield return null;
            yield return null;
            if (!_ready || _itemUpgradeType == null) yield break;
            Component[] found;
            try { found = FindObjectsOfType(_itemUpgradeType, true).OfType<Component>().ToArray(); }
            catch (Exception ex) { Logger.LogWarning("Upgrade scan failed: " + ex.Message); yield break; }
            foreach (var upgrade in found) Queue(upgrade);
            PruneUnusedMaterials();
        }

        /// <summary>
        /// Skips objects with no ItemUpgrade on the same GameObject, boxes already marked applied,
        /// and IDs already queued, so Start hooks and scans firing together start only one
        /// coroutine.
        /// </summary>
        private void Queue(Component component)
        {
            if (!_ready || component == null || _itemUpgradeType == null) return;
            var upgrade = component.GetComponent(_itemUpgradeType);
            if (upgrade == null) return;
            var existing = upgrade.GetComponent<QuatavioBoxMarker>();
            if (existing != null && existing.Applied) return;
            int id = upgrade.GetInstanceID();
            if (!_queued.Add(id)) return;
            StartCoroutine(ApplyAfterInitialization(upgrade, id));
        }

        /// <summary>
        /// The one-frame delay keeps the swap out of the patched Start; errors are logged once per
        /// object name and the finally lets the ID be queued again.
        /// </summary>
        private IEnumerator ApplyAfterInitialization(Component upgrade, int instanceId)
        {
            yield return null;
            try { if (upgrade != null && _ready) ApplyToUpgrade(upgrade); }
            catch (Exception ex) { Logger.LogWarning("A box could not be reskinned; its original material remains available. " + ex.Message); ReportOnce("error:" + (upgrade != null ? upgrade.name : "destroyed"), "BOX ERROR: " + ex); }
            finally { _queued.Remove(instanceId); }
        }

        /// <summary>
        /// Rejections happen in order: no catalog match, no unique box renderer, not exactly one
        /// non-null material, then no known colour texture property; each is reported once per
        /// identity and the box is left as is.
        /// </summary>
        private void ApplyToUpgrade(Component upgrade)
        {
            if (_matcher == null) return;
            var marker = upgrade.GetComponent<QuatavioBoxMarker>();
            if (marker != null && marker.Applied) return;

            var identity = ReadIdentity(upgrade);
            var result = _matcher.Match(identity);
            // Identity key for report dedupe: components ["A","B"], no IDs and object "X" give
            // "A|B::X".
            string tokenKey = string.Join("|", identity.ComponentNames) + ":" + string.Join("|", identity.UpgradeIds) + ":" + string.Join("|", identity.ObjectNames);
            if (result.Entry == null)
            {
                ReportOnce("unmapped:" + tokenKey, "UNMAPPED: " + DescribeIdentity(identity) + "\nReason: " + result.Reason + "\n" + DescribeRenderers(upgrade.transform));
                return;
            }
            var assignment = result.Entry;
            var renderer = FindBoxRenderer(upgrade.transform);
            if (renderer == null) { ReportOnce("missing-renderer:" + tokenKey, "NO SAFE BOX RENDERER: " + assignment.Title + "\n" + DescribeIdentity(identity) + "\n" + DescribeRenderers(upgrade.transform)); Logger.LogWarning("Matched " + assignment.Title + " but did not find its expected Upgrade Pack/Mesh renderer. See diagnostics."); return; }
            var materials = renderer.sharedMaterials;
            if (materials.Length != 1 || materials[0] == null) { ReportOnce("materials:" + tokenKey, "UNSUPPORTED BOX MATERIAL SLOTS: " + assignment.Title + "\n" + DescribeRenderers(upgrade.transform)); return; }
            var original = materials[0];
            // _MainTex is preferred; _BaseMap is the fallback when the shader lacks _MainTex.
            string? colorProperty = original.HasProperty("_MainTex") ? "_MainTex" : original.HasProperty("_BaseMap") ? "_BaseMap" : null;
            if (colorProperty == null) { ReportOnce("shader:" + tokenKey, "UNSUPPORTED BOX SHADER: " + assignment.Title + " " + original.shader.name); return; }
            ReportOnce("before:" + tokenKey, "MATCH: " + assignment.Title + " <- " + DescribeIdentity(identity) + "\n" + DescribeRenderers(upgrade.transform));

            var texture = GetTexture(assignment);
            if (texture == null) return;
            // Boxes sharing one original material and one assignment share one replacement, e.g.
            // material ID 5120 with key "speed" gives "5120:speed".
            string cacheKey = original.GetInstanceID() + ":" + assignment.Key;
            if (!_materials.TryGetValue(cacheKey, out var replacement) || replacement == null)
            {
                replacement = new Material(original) { name = "AlreZa/" + assignment.Key };
                replacement.SetTexture(colorProperty, texture);
                // Scale and offset are reset so the baked texture maps straight onto the mesh UVs,
                // whatever tiling the copied original used.
                replacement.SetTextureScale(colorProperty, Vector2.one);
                replacement.SetTextureOffset(colorProperty, Vector2.zero);
                _materials[cacheKey] = replacement;
            }
            // sharedMaterial swaps the slot without making a per-renderer copy, so the cached
            // replacement stays the single instance.
            renderer.sharedMaterial = replacement;
            _applied.Add(new AppliedMaterial(renderer, original, replacement));
            // A marker left from a restored swap is reused rather than a second one added.
            marker = marker ?? upgrade.gameObject.AddComponent<QuatavioBoxMarker>();
            marker.Applied = true;
            _markers.Add(marker);
            // _applied can shrink during pruning, so this runs whenever the count after adding
            // lands on a multiple of 64.
            if (_applied.Count % 64 == 0) PruneUnusedMaterials();
            ReportOnce("applied:" + assignment.Key, "APPLIED: " + assignment.Title + " | " + texture.width + "x" + texture.height + " | original shader retained | runtime atlas converted=" + _atlasConversion.Value);
            if (_reported.Add("console:" + assignment.Key)) Logger.LogInfo("Applied Quatavio artwork: " + assignment.Title);
        }

        /// <summary>
        /// Tries the direct child "Mesh" first; otherwise accepts a descendant box only if exactly
        /// one passes IsExpectedBox, so two candidates give null rather than a guess.
        /// </summary>
        private static MeshRenderer? FindBoxRenderer(Transform root)
        {
            // Never go upward to a shared parent and replace its artwork.
            var mesh = root.Find("Mesh");
            if (mesh != null)
            {
                var r = mesh.GetComponent<MeshRenderer>();
                if (IsExpectedBox(r)) return r;
            }
            var candidates = root.GetComponentsInChildren<MeshRenderer>(true).Where(IsExpectedBox).ToArray();
            return candidates.Length == 1 ? candidates[0] : null;
        }

        /// <summary>
        /// A box must have a mesh with exactly 24 vertices and one submesh, named "Upgrade Pack"
        /// after stripping " (Instance)" and "(Clone)", e.g. "Upgrade Pack (Instance)" passes; case
        /// is ignored.
        /// </summary>
        private static bool IsExpectedBox(MeshRenderer? renderer)
        {
            if (renderer == null) return false;
            var filter = renderer.GetComponent<MeshFilter>();
            var mesh = filter != null ? filter.sharedMesh : null;
            if (mesh == null || mesh.vertexCount != 24 || mesh.subMeshCount != 1) return false;
            return string.Equals(mesh.name.Replace(" (Instance)", "").Replace("(Clone)", "").Trim(), "Upgrade Pack", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Each key is loaded once: later calls return the cached texture, and a key that failed is
        /// never retried.
        /// </summary>
        private Texture2D? GetTexture(TextureEntry entry)
        {
            if (_textures.TryGetValue(entry.Key, out var existing) && existing != null) return existing;
            if (_failedTextures.Contains(entry.Key) || _catalog == null) return null;
            Texture2D? source = null;
            Texture2D? mapped = null;
            try
            {
                byte[] png = File.ReadAllBytes(Path.Combine(_textureDirectory, entry.File));
                // The 2x2 size is a placeholder; LoadImage resizes the texture to the PNG's
                // dimensions.
                source = new Texture2D(2, 2, TextureFormat.RGBA32, false, false);
                if (!ImageConversion.LoadImage(source, png, false)) throw new InvalidDataException("Unity could not decode " + entry.File);
                if (_atlasConversion.Value)
                {
                    var sourcePixels = source.GetPixels32();
                    var packed = new uint[sourcePixels.Length];
                    // Packs each pixel with red in the low byte and alpha in the high byte, e.g.
                    // r=255,g=0,b=0,a=255 becomes 0xFF0000FF; the loop at 263 unpacks in the same
                    // order.
                    for (int i = 0; i < sourcePixels.Length; i++) packed[i] = (uint)sourcePixels[i].r | ((uint)sourcePixels[i].g << 8) | ((uint)sourcePixels[i].b << 16) | ((uint)sourcePixels[i].a << 24);
                    // The baked target is square at the configured size, 1024 or 2048.
                    int size = _textureSize.Value;
                    var baked = AtlasMapper.Bake(packed, source.width, source.height, size, size, entry.SourceRegions, _catalog.TargetRegions);
                    var outPixels = new Color32[baked.Length];
                    for (int i = 0; i < baked.Length; i++) outPixels[i] = new Color32((byte)baked[i], (byte)(baked[i] >> 8), (byte)(baked[i] >> 16), (byte)(baked[i] >> 24));
                    // Apply(true, true) builds mipmaps and drops the CPU copy, so the pixels
                    // cannot be read back later.
                    mapped = new Texture2D(size, size, TextureFormat.RGBA32, true, false);
                    mapped.SetPixels32(outPixels);
                    mapped.Apply(true, true);
                    Destroy(source);
                    // Nulling each variable once ownership moves keeps the catch block from
                    // destroying a texture twice or one already handed on.
                    source = null;
                }
                else
                {
                    mapped = source;
                    source = null;
                    mapped.Apply(false, true);
                }
                mapped.name = "AlreZa/" + entry.Key;
                mapped.wrapMode = TextureWrapMode.Clamp;
                mapped.filterMode = FilterMode.Bilinear;
                mapped.anisoLevel = 2;
                _textures[entry.Key] = mapped;
                return mapped;
            }
            catch (Exception ex)
            {
                if (source != null) Destroy(source);
                if (mapped != null) Destroy(mapped);
                _failedTextures.Add(entry.Key);
                Logger.LogError("Cannot load " + entry.File + ": " + ex.Message);
                Report("TEXTURE ERROR: " + entry.Key + " " + ex);
                return null;
            }
        }

        private static UpgradeIdentity ReadIdentity(Component upgrade)
        {
            // Null entries are dropped before GetType is called on them; inactive children are
            // included.
            var behaviours = upgrade.GetComponentsInChildren<MonoBehaviour>(true).Where(x => x != null).ToArray();
            // Both sets ignore case, so "Speed" and "speed" count as one value.
            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var objectNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { upgrade.gameObject.name };
            foreach (var behaviour in behaviours)
            {
                if (behaviour.GetType().Name == "REPOLibItemUpgrade")
                {
                    // A type named REPOLibItemUpgrade is read by member name, first UpgradeId,
                    // then _upgradeId; only non-blank strings are kept.
                    var id = ReadMember(behaviour, "UpgradeId") ?? ReadMember(behaviour, "_upgradeId");
                    if (id is string text && !string.IsNullOrWhiteSpace(text)) ids.Add(text);
                }
                if (behaviour.GetType().Name == "ItemAttributes")
                {
                    var item = ReadMember(behaviour, "item") as UnityEngine.Object;
                    if (item != null) objectNames.Add(item.name);
                }
            }
            // All three arrays are sorted ordinally, so the same upgrade always yields the same
            // matcher input and report key.
            return new UpgradeIdentity
            {
                ComponentNames = behaviours.Select(x => x.GetType().Name).Distinct().OrderBy(x => x, StringComparer.Ordinal).ToArray(),
                UpgradeIds = ids.OrderBy(x => x, StringComparer.Ordinal).ToArray(),
                ObjectNames = objectNames.OrderBy(x => x, StringComparer.Ordinal).ToArray()
            };
        }

        /// <summary>
        /// Tries a field first, then a property that takes no index; any reflection error gives
        /// null.
        /// </summary>
        private static object? ReadMember(object instance, string name)
        {
            try
            {
                var field = AccessTools.Field(instance.GetType(), name);
                if (field != null) return field.GetValue(instance);
                var prop = AccessTools.Property(instance.GetType(), name);
                if (prop != null && prop.GetIndexParameters().Length == 0) return prop.GetValue(instance, null);
            }
            catch { }
            return null;
        }

        private static string DescribeIdentity(UpgradeIdentity identity) =>
            "objects=[" + string.Join(", ", identity.ObjectNames) + "] upgradeIds=[" + string.Join(", ", identity.UpgradeIds) + "] components=[" + string.Join(", ", identity.ComponentNames) + "]";

        private static string DescribeRenderers(Transform root)
        {
            var builder = new StringBuilder();
            foreach (var r in root.GetComponentsInChildren<MeshRenderer>(true))
            {
                var filter = r.GetComponent<MeshFilter>();
                var mesh = filter != null ? filter.sharedMesh : null;
                string path = r.name;
                // Builds a path relative to root by walking parents until root, e.g. "Mesh/Lid".
                for (var p = r.transform.parent; p != null && p != root; p = p.parent) path = p.name + "/" + path;
                builder.Append("  RENDERER ").Append(path).Append(" mesh=").Append(mesh != null ? mesh.name : "none");
                if (mesh != null) builder.Append(" vertices=").Append(mesh.vertexCount).Append(" readable=").Append(mesh.isReadable);
                builder.AppendLine();
                foreach (var material in r.sharedMaterials)
                {
                    if (material == null) continue;
                    builder.Append("    MATERIAL ").Append(material.name).Append(" shader=").Append(material.shader != null ? material.shader.name : "none");
                    foreach (var prop in new[] { "_MainTex", "_BaseMap" })
                    {
                        if (!material.HasProperty(prop)) continue;
                        var tex = material.GetTexture(prop);
                        builder.Append(' ').Append(prop).Append('=').Append(tex != null ? tex.name + "(" + tex.width + "x" + tex.height + ")" : "none");
                    }
                    builder.AppendLine();
                }
            }
            return builder.ToString().TrimEnd();
        }

        /// <summary>
        /// Checks only the start of the file: size from 24 bytes to 50 MiB, the PNG signature, and
        /// width and height read big-endian from the IHDR bytes 16 to 23, each within 32 to 4096.
        /// </summary>
        private static void ValidatePngFile(string path)
        {
            var info = new FileInfo(path);
            if (info.Length < 24 || info.Length > 50 * 1024 * 1024) throw new InvalidDataException("Unexpected PNG size: " + info.Name);
            var header = new byte[24];
            // A single read that returns fewer than 24 bytes counts as truncated.
            using (var stream = File.OpenRead(path)) if (stream.Read(header, 0, header.Length) != header.Length) throw new InvalidDataException("Truncated PNG: " + info.Name);
            byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
            for (int i = 0; i < signature.Length; i++) if (header[i] != signature[i]) throw new InvalidDataException("Invalid PNG: " + info.Name);
            uint width = ((uint)header[16] << 24) | ((uint)header[17] << 16) | ((uint)header[18] << 8) | header[19];
            uint height = ((uint)header[20] << 24) | ((uint)header[21] << 16) | ((uint)header[22] << 8) | header[23];
            if (width < 32 || height < 32 || width > 4096 || height > 4096) throw new InvalidDataException("Unsupported PNG dimensions: " + info.Name);
        }

        private void InitializeReport()
        {
            if (!_diagnostics.Value) return;
            try
            {
                // WriteAllText starts a fresh report each launch; every later Report call appends.
                File.WriteAllText(_diagnosticPath, "AlreZa " + Version + " diagnostic report\nUTC: " + DateTime.UtcNow.ToString("O") + "\nGame version: " + Application.version + "\nUnity: " + Application.unityVersion + "\nOnly observed items are recorded. An upgrade absent from the shop is not necessarily a failure.\n\n", Encoding.UTF8);
                // Installed plugins are listed sorted by GUID so reports from different runs line
                // up.
                foreach (var plugin in Chainloader.PluginInfos.Values.OrderBy(x => x.Metadata.GUID, StringComparer.Ordinal))
                    Report("PLUGIN: " + plugin.Metadata.GUID + " " + plugin.Metadata.Version);
            }
            catch (Exception ex) { Logger.LogWarning("Could not create diagnostic report: " + ex.Message); }
        }

        private void ReportOnce(string key, string text) { if (_reported.Add(key)) Report(text); }

        /// <summary>
        /// Does nothing when diagnostics are off, and write errors are ignored so reporting never
        /// stops a swap.
        /// </summary>
        private void Report(string text)
        {
            if (!_diagnostics.Value) return;
            try { File.AppendAllText(_diagnosticPath, text + Environment.NewLine, Encoding.UTF8); }
            catch { }
        }

        /// <summary>
        /// First drops records whose renderer is gone or no longer shows its replacement, then
        /// destroys each cached material no remaining record uses; a later swap rebuilds one if
        /// needed.
        /// </summary>
        private void PruneUnusedMaterials()
        {
            _applied.RemoveAll(x => x.Renderer == null || x.Renderer.sharedMaterial != x.Replacement);
            _markers.RemoveAll(x => x == null);
            var active = new HashSet<Material>(_applied.Select(x => x.Replacement));
            foreach (var key in _materials.Keys.ToArray())
            {
                var material = _materials[key];
                if (material == null || !active.Contains(material))
                {
                    if (material != null) Destroy(material);
                    _materials.Remove(key);
                }
            }
        }

        /// <summary>
        /// _ready is cleared and coroutines stopped before cleanup so no new swap lands after its
        /// material is destroyed; renderers whose replacement was since changed by something else
        /// keep their current material.
        /// </summary>
        private void OnDestroy()
        {
            _ready = false;
            SceneManager.sceneLoaded -= OnSceneLoaded;
            StopAllCoroutines();
            _harmony?.UnpatchSelf();
            foreach (var record in _applied) if (record.Renderer != null && record.Renderer.sharedMaterial == record.Replacement) record.Renderer.sharedMaterial = record.Original;
            foreach (var material in _materials.Values) if (material != null) Destroy(material);
            foreach (var texture in _textures.Values) if (texture != null) Destroy(texture);
            // Markers are cleared before destruction so any code still holding one sees Applied as
            // false.
            foreach (var marker in _markers) if (marker != null) { marker.Applied = false; Destroy(marker); }
            if (_instance == this) _instance = null;
        }
    }
}
