/*
 * Builds an animated fox model from embedded resources and drives its pose each frame. Build reads
 * one binary rig stream in order: the bone hierarchy and bind poses, the skinned mesh, and then
 * the sampled clips. A second file splits the triangles into a coat submesh and an eye submesh.
 * The clips go into a process-wide cache that only the first instance fills. At run time, Select
 * snapshots the current pose and picks a clip, Tick samples it, cross-fades from the snapshot and
 * pins the IK paws, and ApplyDamage may then layer a hit reaction over the pose Tick produced.
 * SetColors swaps coat and eye textures, and Dispose destroys every Unity object the rig created.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Object = UnityEngine.Object;

namespace AskaWolfPrototype;

// Loads the authored bind data and time-sampled poses from fox.rig. The clips
// are read once and shared across all instances.
internal sealed class FoxRig : IDisposable
{
    /// <summary>
    /// Maps bone names to indexes in _bones, which are also the bone indexes used by the mesh
    /// weights and by every clip frame.
    /// </summary>
    readonly Dictionary<string, int> _boneIndices = new();
    internal GameObject Root;
    internal Transform Mouth, WorkingPaw, CameraHead, ShieldSide;
    /// <summary>
    /// Looks up the bone by name on every access, so it throws if the rig has no bone named Torso2.
    /// </summary>
    internal Transform CombatFocus => _bones[_boneIndices["Torso2"]];
    Transform[] _bones;
    /// <summary>
    /// _transition holds each bone's pose at the moment the clip last changed, so a new clip can
    /// fade in from it. _basePose holds the pose Tick last computed, and ApplyDamage layers on top
    /// of it.
    /// </summary>
    Pose[] _transition, _basePose;
    /// <summary>
    /// There is one entry per leg: the lower-leg bone index, its IK paw bone index, and the paw
    /// position in the lower leg's local space at bind time.
    /// </summary>
    readonly List<(int Source, int IK, Vector3 Local)> _pawAttachments = new();
    /// <summary>
    /// Set by Select when either the outgoing or the incoming clip needs pinned paws, so the
    /// pinning continues until the blend finishes.
    /// </summary>
    bool _constrainPawsForBlend;
    Mesh _mesh;
    Material _material;
    Texture2D _coat, _variantCoat, _eyeTexture;
    readonly List<Texture2D> _solidTextures = new();
    Material _eyeMaterial;
    FoxPalette _colors;
    bool _hasColors;
    /// <summary>
    /// Filled once under ClipCacheLock by the first successful Build. Later instances share the
    /// same Clip objects, which is why clip identity comparisons work across instances.
    /// </summary>
    static Dictionary<string, Clip> SharedClips;
    static readonly object ClipCacheLock = new();
    readonly Dictionary<string, Clip> _clips = new();
    /// <summary>
    /// Holds the clips whose "fox_" name FoxCoverageAnimation reports as coverage clips; these get
    /// short blends and pinned paws.
    /// </summary>
    readonly HashSet<Clip> _coverageClips = new();
    Clip _selected;
    /// <summary>
    /// _blend runs from 0 to 1 over _blendDuration seconds, weighting the new clip against the
    /// _transition snapshot.
    /// </summary>
    float _time, _blend = 1f, _blendDuration = 0.14f;
    /// <summary>
    /// _networkTime and _nativePhase are one-shot overrides consumed by the next Tick. A network
    /// time takes priority over a native phase.
    /// </summary>
    float? _networkTime;
    float? _nativePhase;

    /// <summary>
    /// If Build throws partway through, Dispose destroys any GameObjects, meshes and textures
    /// already created before the exception is rethrown.
    /// </summary>
    internal static FoxRig Create(Transform parent)
    {
        var rig = new FoxRig();
        try { rig.Build(parent); return rig; }
        catch { rig.Dispose(); throw; }
    }

    /// <summary>
    /// Resources are embedded under the assembly's namespace prefix. A missing name throws instead
    /// of returning null.
    /// </summary>
    static Stream Resource(string name) =>
        typeof(FoxRig).Assembly.GetManifestResourceStream("AskaWolfPrototype." + name)
        ?? throw new InvalidDataException("Missing fox resource: " + name);

    static Vector3 Vector(BinaryReader r) =>
        new(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());

    /// <summary>
    /// The on-disk pose layout is position xyz, rotation xyzw, then scale xyz: ten floats per bone.
    /// </summary>
    static Pose ReadPose(BinaryReader r) => new()
    {
        P = Vector(r),
        Q = new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle()),
        S = Vector(r)
    };

    /// <summary>
    /// Strings are stored as an Int32 byte length followed by that many UTF-8 bytes.
    /// </summary>
    static string ReadName(BinaryReader r) =>
        Encoding.UTF8.GetString(r.ReadBytes(r.ReadInt32()));

    void Build(Transform parent)
    {
        using var stream = Resource("fox.rig");
        using var r = new BinaryReader(stream);
        // The stream must start with an eight-byte ASCII tag. Every later read relies on the fixed
        // layout that this tag identifies.
        if (Encoding.ASCII.GetString(r.ReadBytes(8)) != "AFXRIG01")
            throw new InvalidDataException("Unsupported fox rig.");
        Root = new GameObject("AskaFox_Visual");
        // The root stays inactive until the renderer and the first pose are set up at the end of
        // Build.
        Root.SetActive(false);
        Root.layer = parent.gameObject.layer;
        // Passing false keeps the root's local transform at identity, so root space and parent
        // space coincide while the bind matrices and sockets are computed.
        Root.transform.SetParent(parent, false);
        int boneCount = r.ReadInt32();
        if (boneCount is < 1 or > 256) throw new InvalidDataException("Invalid fox bone count.");
        _bones = new Transform[boneCount];
        _transition = new Pose[boneCount];
        _basePose = new Pose[boneCount];
        var bind = new Matrix4x4[boneCount];
        for (int index = 0; index < boneCount; index++)
        {
            string name = ReadName(r);
            int parentIndex = r.ReadInt32();
            // Add throws on a duplicate bone name, so names are unique and every later name lookup
            // resolves to one bone.
            _boneIndices.Add(name, index);
            // A parent index must be -1 (meaning the root) or an earlier bone. This guarantees
            // _bones[parentIndex] already exists and that index order runs parents before
            // children, which Tick relies on when it writes world positions.
            if (parentIndex >= index || parentIndex < -1)
                throw new InvalidDataException("Invalid fox bone parent.");
            var bone = new GameObject(name).transform;
            bone.gameObject.layer = Root.layer;
            bone.SetParent(parentIndex < 0 ? Root.transform : _bones[parentIndex], false);
            _bones[index] = bone;
            // Each bone starts at its authored bind pose, which also serves as the first
            // transition source.
            Apply(bone, ReadPose(r));
            // This is the inverse of the bone's transform relative to the root, so skinning maps a
            // root-space vertex into that bone's space.
            bind[index] = bone.worldToLocalMatrix * Root.transform.localToWorldMatrix;
        }
        // The sockets are placed at fixed root-space offsets while the rig is in bind pose, then
        // parented to bones so that they follow the animation.
        Mouth = new GameObject("FoxMouthItemSocket").transform;
        Mouth.SetParent(_bones[_boneIndices["Head"]], false);
        Mouth.position = Root.transform.TransformPoint(new Vector3(0f, 0.462f, 0.605f));
        Mouth.rotation = Root.transform.rotation;
        ShieldSide = new GameObject("FoxShieldSideSocket").transform;
        ShieldSide.SetParent(_bones[_boneIndices["Torso2"]], false);
        ShieldSide.position = Root.transform.TransformPoint(new Vector3(-0.17f, 0.44f, 0.17f));
        ShieldSide.rotation = Root.transform.rotation;
        CameraHead = new GameObject("FoxFirstPersonHead").transform;
        CameraHead.SetParent(_bones[_boneIndices["Head"]], false);
        CameraHead.position = Root.transform.TransformPoint(new Vector3(0f, 0.555f, 0.505f));
        CameraHead.rotation = Root.transform.rotation;
        // Work item socket rides with the right front IK paw, slightly above it.
        WorkingPaw = new GameObject("FoxWorkItemSocket").transform;
        WorkingPaw.SetParent(_bones[_boneIndices["IKFrontLeg.R"]], false);
        WorkingPaw.position = _bones[_boneIndices["IKFrontLeg.R"]].position + Root.transform.up * 0.045f;
        WorkingPaw.rotation = Root.transform.rotation;
        // The two loops produce four attachments: front and back legs on the L and R sides.
        foreach (string side in new[] { "Front", "Back" })
        foreach (string lr in new[] { "L", "R" })
        {
            int limb = _boneIndices[side + "LowerLeg." + lr], ik = _boneIndices["IK" + side + "Leg." + lr];
            // Preserve the bind offset of each IK paw relative to its lower leg.
            _pawAttachments.Add((limb, ik, _bones[limb].InverseTransformPoint(_bones[ik].position)));
        }

        int vertexCount = r.ReadInt32();
        // The cap of 65000 keeps vertex indexes within the 16-bit index range that a Mesh uses by
        // default.
        if (vertexCount is < 3 or > 65000)
            throw new InvalidDataException("Invalid fox mesh size.");
        var positions = new Vector3[vertexCount];
        var normals = new Vector3[vertexCount];
        var uvs = new Vector2[vertexCount];
        var weights = new BoneWeight[vertexCount];
        for (int index = 0; index < vertexCount; index++)
        {
            positions[index] = Vector(r);
            normals[index] = Vector(r);
            uvs[index] = new Vector2(r.ReadSingle(), r.ReadSingle());
            // Each vertex stores up to four bone influences. The indexes refer to _bones order and
            // match the bindposes array.
            weights[index] = new BoneWeight
            {
                boneIndex0 = r.ReadInt32(), boneIndex1 = r.ReadInt32(),
                boneIndex2 = r.ReadInt32(), boneIndex3 = r.ReadInt32(),
                weight0 = r.ReadSingle(), weight1 = r.ReadSingle(),
                weight2 = r.ReadSingle(), weight3 = r.ReadSingle()
            };
        }
        int triangleCount = r.ReadInt32();
        var triangles = new int[triangleCount];
        for (int index = 0; index < triangleCount; index++) triangles[index] = r.ReadInt32();
        _mesh = new Mesh
        {
            name = "AskaFox_Mesh",
            vertices = new Il2CppStructArray<Vector3>(positions),
            normals = new Il2CppStructArray<Vector3>(normals),
            uv = new Il2CppStructArray<Vector2>(uvs),
            boneWeights = new Il2CppStructArray<BoneWeight>(weights),
            bindposes = new Il2CppStructArray<Matrix4x4>(bind),
            triangles = new Il2CppStructArray<int>(triangles)
        };

        // Split the triangles into the coat submesh and the eye submesh.
        using (var colorStream = Resource("colors.iris-triangles.bin"))
        using (var colors = new BinaryReader(colorStream))
        {
            // The partition file stores a triangle count followed by one byte per triangle: 0 for
            // the coat and 1 for the eyes. The count must equal the mesh's triangle count.
            int colorTriangles = colors.ReadInt32();
            if (colorTriangles * 3 != triangles.Length)
                throw new InvalidDataException("Fox eye partition does not match mesh.");
            var body = new List<int>();
            var eyes = new List<int>();
            for (int i = 0; i < colorTriangles; i++)
            {
                byte kind = colors.ReadByte();
                if (kind > 1) throw new InvalidDataException("Unknown Fox color region.");
                var destination = kind == 1 ? eyes : body;
                for (int corner = 0; corner < 3; corner++) destination.Add(triangles[i * 3 + corner]);
            }
            // The whole file must be consumed and at least one eye triangle must exist, otherwise
            // the eye material slot would have nothing to draw.
            if (colorStream.Position != colorStream.Length || eyes.Count == 0)
                throw new InvalidDataException("Invalid Fox eye partition.");
            // Submesh order matters: index 0 pairs with the coat material and index 1 with the eye
            // material in sharedMaterials.
            _mesh.subMeshCount = 2;
            _mesh.SetTriangles(new Il2CppStructArray<int>(body.ToArray()), 0);
            _mesh.SetTriangles(new Il2CppStructArray<int>(eyes.ToArray()), 1);
        }
        _mesh.RecalculateBounds();
        // Tangents are computed after the triangles are final because they are derived from the
        // triangles and UVs.
        _mesh.RecalculateTangents();

        // SharedClips is assigned after the complete cache is read so failures
        // cannot leave a partially initialised global animation set.
        lock (ClipCacheLock)
        {
            // Later instances skip the clip section entirely. They never read the rest of the rig
            // stream, so the end-of-stream check runs only on the first load.
            if (SharedClips == null)
            {
                var clips = new Dictionary<string, Clip>();
                int clipCount = r.ReadInt32();
                if (clipCount is < 1 or > 256)
                    throw new InvalidDataException("Invalid fox clip count.");
                for (int clipIndex = 0; clipIndex < clipCount; clipIndex++)
                {
                    string name = ReadName(r);
                    var clip = new Clip { Duration = r.ReadSingle(), Loop = r.ReadInt32() != 0 };
                    int frameCount = r.ReadInt32();
                    // At least two frames are required so every sample has a neighbouring frame to
                    // interpolate toward. A positive finite duration keeps the divisions in Tick
                    // and ApplyDamage well defined.
                    if (!float.IsFinite(clip.Duration) || clip.Duration <= 0f || frameCount is < 2 or > 10000)
                        throw new InvalidDataException("Invalid fox clip data.");
                    clip.Frames = new Pose[frameCount][];
                    for (int frame = 0; frame < frameCount; frame++)
                    {
                        // Every frame holds a pose for each bone of this rig, in _bones order.
                        clip.Frames[frame] = new Pose[boneCount];
                        for (int bone = 0; bone < boneCount; bone++) clip.Frames[frame][bone] = ReadPose(r);
                    }
                    clips.Add(name, clip);
                }
                if (stream.Position != stream.Length)
                    throw new InvalidDataException("Unexpected fox rig data.");
                SharedClips = clips;
            }
            foreach (var pair in SharedClips)
            {
                // Each instance keeps its own name-to-clip map over the shared Clip objects.
                _clips.Add(pair.Key, pair.Value);
                if (FoxCoverageAnimation.IsCoverageClip("fox_" + pair.Key)) _coverageClips.Add(pair.Value);
            }
        }
        // The 2x2 texture is only a placeholder; LoadImage resizes it to the decoded PNG. Passing
        // false for the last argument keeps the pixels readable.
        using var coatStream = Resource("FoxCoat.png");
        using var memory = new MemoryStream();
        coatStream.CopyTo(memory);
        _coat = new Texture2D(2, 2, TextureFormat.RGBA32, true);
        if (!ImageConversion.LoadImage(_coat, new Il2CppStructArray<byte>(memory.ToArray()), false))
            throw new InvalidDataException("Cannot decode fox coat.");
        _coat.wrapMode = TextureWrapMode.Clamp;
        _coat.filterMode = FilterMode.Trilinear;
        _coat.anisoLevel = 4;
        // The native wolf's skinned renderer supplies the animal material template.
        var template = Resources.Load<SandSailorStudio.Inventory.ItemInfo>("item_population_wolf")?.spawnObject
            ?.GetComponentInChildren<SkinnedMeshRenderer>(true);
        // Without the native wolf's renderer there is no material to copy, so the build fails
        // rather than showing an untextured model.
        if (template?.sharedMaterial == null)
            throw new InvalidOperationException("Native animal material unavailable.");
        // The coat texture is written into every diffuse slot name the copied shader exposes.
        // Slots the shader lacks are skipped.
        _material = new Material(template.sharedMaterial) { name = "AskaFox_Coat" };
        foreach (string property in new[] { "_BaseDiffuse", "_BaseColorMap", "_BaseMap", "_MainTex" })
            if (_material.HasProperty(property)) _material.SetTexture(property, _coat);
        SetSolid("_BaseEmmision", Color.black);
        // The colour (0.5, 0.5, 1) is the flat tangent-space normal, so the shader's normal maps
        // leave the surface unchanged.
        SetSolid("_BaseNormal", new Color(0.5f, 0.5f, 1f, 1f));
        SetSolid("_DetailNormalMap", new Color(0.5f, 0.5f, 1f, 1f));
        SetSolid("_BaseMask", new Color(0f, 1f, 0f, 0.12f));
        // Neutralise the native anisotropy and normal-strength inputs.
        foreach (string property in new[] { "_Anisotropy", "_AnisoSpecular", "_AnisoNormalContribution",
            "_NormalStrength", "_DetailNormalStrength", "_DetailSmoothnessStrength" })
            if (_material.HasProperty(property)) _material.SetFloat(property, 0f);
        // White tint and black emission let the coat texture's own colours show unchanged.
        foreach (string color in new[] { "_Color", "_BaseColor" })
            if (_material.HasProperty(color)) _material.SetColor(color, Color.white);
        if (_material.HasProperty("_EmissiveColor")) _material.SetColor("_EmissiveColor", Color.black);
        // The eye material is cloned after all the coat settings are applied, so it shares them
        // until SetColors replaces its texture.
        _eyeMaterial = new Material(_material) { name = "AskaFox_Eyes" };
        var skinned = Root.AddComponent<SkinnedMeshRenderer>();
        skinned.sharedMesh = _mesh;
        // Material 0: the coat. Material 1: the eye submesh.
        skinned.sharedMaterials = new Il2CppReferenceArray<Material>(new[] { _material, _eyeMaterial });
        // The bones array order must match the bone indexes in the vertex weights and the
        // bindposes.
        skinned.bones = new Il2CppReferenceArray<Transform>(_bones);
        skinned.rootBone = _bones[0];
        skinned.quality = SkinQuality.Bone4;
        // Bounds are kept fixed at a 4-unit cube, and updateWhenOffscreen keeps skinning active
        // while the model is off screen.
        skinned.updateWhenOffscreen = true;
        skinned.localBounds = new Bounds(Vector3.zero, new Vector3(4f, 4f, 4f));
        skinned.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
        skinned.receiveShadows = true;
        // The first Select snapshots the bind pose because _selected is still null. Forcing _blend
        // to 1 then makes the zero-length Tick show idle frame 0 outright.
        Select("wolf_idle", true);
        _blend = 1f;
        Tick(0f, 1f);
        Root.SetActive(true);
        Plugin.Logger.LogInfo(
            $"Fox visuals ready: {vertexCount} vertices, {boneCount} bones, {_clips.Count} sampled animations.");
    }

    internal void SetColors(FoxPalette colors)
    {
        // Calling again with an unchanged palette does nothing, so this can be called every frame.
        if (_hasColors && _colors == colors) return;
        if (!_hasColors || _colors.Coat != colors.Coat)
        {
            Texture2D variant = null;
            // Coat 0 reuses the base coat texture. Any other value loads "colors.<lowercased coat
            // name>.png" from FoxPalette.Coats.
            if (colors.Coat != 0)
            {
                using var stream = Resource("colors." + FoxPalette.Coats[colors.Coat].ToLowerInvariant() + ".png");
                using var memory = new MemoryStream();
                stream.CopyTo(memory);
                variant = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                if (!ImageConversion.LoadImage(variant, new Il2CppStructArray<byte>(memory.ToArray()), false))
                { Object.Destroy(variant); throw new InvalidDataException("Cannot decode Fox coat color."); }
                variant.wrapMode = TextureWrapMode.Clamp;
                variant.filterMode = FilterMode.Trilinear;
                variant.anisoLevel = 4;
            }
            // The material switches to the new texture before the old variant is destroyed, so it
            // never points at a destroyed texture.
            SetCoatTexture(_material, variant ?? _coat);
            if (_variantCoat != null) Object.Destroy(_variantCoat);
            _variantCoat = variant;
        }
        if (!_hasColors || _colors.Eye != colors.Eye)
        {
            // colors.Eye indexes this six-entry table directly, so a value outside 0 to 5 throws.
            var eyeColor = new[]
            {
                new Color(0.120f, 0.780f, 0.250f), new Color(0.940f, 0.570f, 0.120f),
                new Color(0.270f, 0.640f, 0.900f), new Color(0.360f, 0.180f, 0.080f),
                new Color(0.650f, 0.710f, 0.750f), new Color(0.660f, 0.400f, 0.820f)
            }[colors.Eye];
            // A single 1x1 texture is created once and recoloured in place on later changes.
            _eyeTexture ??= new Texture2D(1, 1, TextureFormat.RGBA32, false);
            _eyeTexture.SetPixel(0, 0, eyeColor);
            _eyeTexture.Apply();
            SetCoatTexture(_eyeMaterial, _eyeTexture);
        }
        // The palette is recorded only after both updates succeed, so a failed coat load leaves
        // the previous state to be compared on the next call.
        _colors = colors; _hasColors = true;
    }

    static void SetCoatTexture(Material material, Texture texture)
    {
        foreach (var property in new[] { "_BaseDiffuse", "_BaseColorMap", "_BaseMap", "_MainTex" })
            if (material.HasProperty(property)) material.SetTexture(property, texture);
    }

    // Replaces a material texture slot with a 1x1 solid linear texture.
    void SetSolid(string property, Color color)
    {
        // Slots the copied shader lacks are skipped, so no texture is created for them.
        if (!_material.HasProperty(property)) return;
        // The final true argument makes the texture linear, so the shader reads the stored values
        // without a colour-space conversion.
        var solid = new Texture2D(1, 1, TextureFormat.RGBA32, false, true);
        _solidTextures.Add(solid);
        solid.SetPixel(0, 0, color);
        solid.Apply();
        _material.SetTexture(property, solid);
    }

    // Map animation state names onto our sampled clips. Unknown names fall
    // back to idle so an unexpected state can never freeze the visual.
    static string Map(string name)
    {
        // Names that FoxCoverageAnimation.IsClip accepts map to the clip named by dropping their
        // first four characters.
        if (FoxCoverageAnimation.IsClip(name)) return name[4..];
        return name switch
        {
            "wolf_walk" => "walk",
            "wolf_trot" => "trot",
            "wolf_sprint" => "run",
            "wolf_attack1" => "bite",
            "wolf_death" or "wolf_death_idle" => "death",
            "wolf_dodge" => "jump",
            "fox_scurry" => "scurry",
            "fox_jump_takeoff" => "jump_takeoff", "fox_jump_air" => "jump_air",
            "fox_jump_fall" => "jump_fall", "fox_jump_land" => "jump_land",
            "fox_hit" => "hit", "fox_chop_side" => "chop_side", "fox_chop_down" => "chop_down",
            "fox_soil_rake" => "soil_rake", "fox_build_strike" => "build_strike", "fox_skin_pull" => "skin_pull",
            "fox_gather_low" => "gather_low", "fox_gather_tug" => "gather_tug",
            "fox_gather_raised" => "gather_raised", "fox_gather_high" => "gather_high",
            "fox_gather_care" => "gather_care",
            "fox_craft_work" => "craft_work", "fox_anvil_tap" => "anvil_tap",
            "fox_anvil_idle" => "anvil_idle", "fox_bellows_up" => "bellows_up",
            "fox_bellows_down" => "bellows_down", "fox_bellows_push" => "bellows_push",
            "fox_bellows_return" => "bellows_return",
            "fox_ritual_channel" => "ritual_channel", "fox_ritual_boon" => "ritual_boon",
            "fox_research" => "research",
            "fox_light_fire" => "light_fire",
            "fox_dig" => "dig", "fox_pickup" => "pickup",
            "fox_sit_eat" => "sit_eat", "fox_sit_drink" => "sit_drink",
            "fox_drink" => "drink", "fox_eat" => "eat",
            // Resting poses.
            "fox_lie_down" => "lie_down", "fox_sleep" => "sleep", "fox_wake" => "wake",
            "fox_sit_down" => "sit_down", "fox_sit" => "sit", "fox_sit_up" => "sit_up",
            // Emotes.
            "fox_emote_wave" => "emote_wave", "fox_emote_cheer" => "emote_cheer",
            "fox_emote_wave_seated" => "emote_wave_seated", "fox_emote_cheer_seated" => "emote_cheer_seated",
            _ => "idle"
        };
    }

    internal void Select(string name, bool restart = false)
    {
        // The mapped clip must exist in the rig, otherwise the dictionary lookup throws.
        var clip = _clips[Map(name)];
        // Re-selecting the playing clip without restart keeps its time and blend running.
        if (clip == _selected && !restart) return;
        // Keep the paw constraints through the blend when either clip needs them.
        _constrainPawsForBlend = NeedsPawConstraint(_selected) || NeedsPawConstraint(clip);
        // The fade source is the last computed pose, including any pinned paws. On the first
        // selection it is the bones' current local transforms.
        for (int index = 0; index < _bones.Length; index++)
            _transition[index] = _selected == null
                ? new Pose { P = _bones[index].localPosition, Q = _bones[index].localRotation, S = _bones[index].localScale }
                : _basePose[index];
        // Predicates on the requested name are checked first, then on the resolved clip. For
        // example, "wolf_attack1" resolves to bite and gets 0.055 s unless an earlier name
        // predicate matches. Every result is positive, which keeps the division in Tick finite.
        _blendDuration = FoxCoverageAnimation.IsCoverageClip(name) ? 0.07f
            : FoxFireAnimation.IsFire(name) ? 0.18f
            : name == "fox_research" ? 0.45f
            : FoxRitualAnimation.IsRitual(name) ? 0.12f
            : FoxSmithAnimation.IsSmith(name) ? 0.1f
            : clip == _clips["gather_low"] || clip == _clips["gather_tug"] || clip == _clips["gather_raised"] ||
              clip == _clips["gather_high"] || clip == _clips["gather_care"] ||
              clip == _clips["craft_work"] ? 0.05f
            : clip == _clips["skin_pull"] ? 0.055f : clip == _clips["build_strike"] ? 0.035f
            : clip == _clips["chop_side"] || clip == _clips["chop_down"] || clip == _clips["soil_rake"] ? 0.07f
            : clip == _clips["hit"] ? 0.025f
            : clip == _clips["bite"] ? 0.055f
            : clip == _clips["scurry"] || clip == _clips["jump_takeoff"] || clip == _clips["jump_land"] ? 0.035f
            : 0.14f;
        // Restarting at time 0 with blend 0 makes the next Tick begin exactly at the snapshot
        // pose.
        _selected = clip;
        _time = 0f;
        _blend = 0f;
    }

    /// <summary>
    /// Looping clips wrap and other clips hold their last frame. With Duration 2 and _time 5, a
    /// looping clip reports 1 and a one-shot clip reports 2.
    /// </summary>
    internal float PlaybackTime => _selected == null ? 0f
        : _selected.Loop ? _time % _selected.Duration : Math.Min(_time, _selected.Duration);

    /// <summary>
    /// Negative times are clamped to 0. The value replaces the locally advanced time for one Tick
    /// only.
    /// </summary>
    internal void FollowNetworkTime(float time) =>
        _networkTime = Math.Max(0f, time);

    internal float Length(string name) => _clips[Map(name)].Duration;
    /// <summary>
    /// A phase in 0 to 1 is mapped to phase × Duration on the next Tick, which keeps the clip in
    /// step with an external normalised phase.
    /// </summary>
    internal void FollowNativePhase(float phase) => _nativePhase = Mathf.Clamp01(phase);

    /// <summary>
    /// A null clip never needs constraints, which covers the first Select when nothing is playing
    /// yet.
    /// </summary>
    bool NeedsPawConstraint(Clip clip) =>
        clip != null && (_coverageClips.Contains(clip)
            || clip == _clips["light_fire"] || clip == _clips["ritual_channel"]
            || clip == _clips["ritual_boon"] || clip == _clips["research"]
            || clip == _clips["anvil_tap"] || clip == _clips["anvil_idle"]
            || clip == _clips["bellows_up"] || clip == _clips["bellows_down"]
            || clip == _clips["bellows_push"] || clip == _clips["bellows_return"]
            || clip == _clips["craft_work"] || clip == _clips["gather_care"]
            || clip == _clips["gather_raised"] || clip == _clips["gather_high"]
            || clip == _clips["gather_low"] || clip == _clips["gather_tug"]
            || clip == _clips["chop_side"] || clip == _clips["chop_down"]
            || clip == _clips["soil_rake"] || clip == _clips["build_strike"]
            || clip == _clips["skin_pull"] || clip == _clips["sit_eat"]
            || clip == _clips["sit_drink"]
            || clip == _clips["emote_wave"] || clip == _clips["emote_cheer"]
            || clip == _clips["emote_wave_seated"] || clip == _clips["emote_cheer_seated"]
            || clip == _clips["scurry"]
            || clip == _clips["jump_takeoff"] || clip == _clips["jump_air"] ||
               clip == _clips["jump_fall"] || clip == _clips["jump_land"]
            || clip == _clips["dig"] || clip == _clips["pickup"]
            || clip == _clips["sit_down"] || clip == _clips["sit"] || clip == _clips["sit_up"]);

    /// <summary>
    /// Position and scale are interpolated linearly and rotation is slerped; t is 0 at a and 1 at
    /// b.
    /// </summary>
    static Pose Lerp(Pose a, Pose b, float t) => new()
    {
        P = Vector3.Lerp(a.P, b.P, t),
        Q = Quaternion.Slerp(a.Q, b.Q, t),
        S = Vector3.Lerp(a.S, b.S, t)
    };

    static void Apply(Transform bone, Pose pose)
    {
        bone.localPosition = pose.P;
        bone.localRotation = pose.Q;
        bone.localScale = pose.S;
    }

    internal void Tick(float delta, float speed)
    {
        // Without overrides, time advances by delta × speed; a network time or native phase
        // replaces it instead. Both overrides are cleared afterwards, so each applies to one
        // frame.
        _time = _networkTime ??
            (_nativePhase.HasValue ? _nativePhase.Value * _selected.Duration : _time + delta * speed);
        _networkTime = null;
        _nativePhase = null;
        // With the default 0.14 s blend, a 0.07 s frame moves _blend from 0 to 0.5.
        _blend = Math.Min(1f, _blend + delta / _blendDuration);
        var clip = _selected;
        // Time is mapped onto evenly spaced frames. With Duration 2 and 21 frames, time 0.55 gives
        // 0.55 / 2 × 20 = 5.5: frames 5 and 6 at a 0.5 mix.
        float sampled = (clip.Loop ? _time % clip.Duration : Math.Min(_time, clip.Duration))
            / clip.Duration * (clip.Frames.Length - 1);
        // At the end of a one-shot clip, sampled equals the last index, so from and to are the
        // same frame.
        int from = (int)sampled, to = Math.Min(from + 1, clip.Frames.Length - 1);
        for (int index = 0; index < _bones.Length; index++)
        {
            // The clip sample is computed first, then cross-faded from the transition snapshot by
            // _blend.
            _basePose[index] = Lerp(_transition[index], Lerp(clip.Frames[from][index], clip.Frames[to][index],
                sampled - from), _blend);
            Apply(_bones[index], _basePose[index]);
        }
        // Pin every IK paw target to its bind offset in its lower leg bone.
        if (NeedsPawConstraint(clip) || (_blend < 1f && _constrainPawsForBlend))
        {
            // This runs after all bones are posed, so each lower leg's world transform is current
            // when its paw is placed.
            foreach (var (source, ik, local) in _pawAttachments)
            {
                _bones[ik].position = _bones[source].TransformPoint(local);
                // The pinned local position is written back so that ApplyDamage and the next
                // transition snapshot see the constrained paw.
                _basePose[ik].P = _bones[ik].localPosition;
            }
        }
        // Apply the configured height offset, turn offset and scale.
        Root.transform.localPosition = new Vector3(0f, Plugin.HeightOffset.Value, 0f);
        // The root offsets are reapplied from configuration on every Tick, so changed settings
        // take effect on the next frame.
        Root.transform.localRotation = Quaternion.Euler(0f, Plugin.TurnOffset.Value, 0f);
        Root.transform.localScale = Vector3.one * Plugin.Scale.Value;
    }

    // Hit-reaction overlay added on top of the current base pose.
    internal void ApplyDamage(float elapsed, float strength)
    {
        // Only the change of each frame relative to the hit clip's first frame is applied, so the
        // clip's rest pose does not replace the current base pose.
        var clip = _clips["hit"];
        // elapsed is clamped into the clip's length, so the reaction holds its last frame after
        // the clip ends.
        float sampled = Mathf.Clamp01(elapsed / clip.Duration) * (clip.Frames.Length - 1);
        int from = (int)sampled, to = Math.Min(from + 1, clip.Frames.Length - 1);
        for (int index = 0; index < _bones.Length; index++)
        {
            var rot = Quaternion.Slerp(clip.Frames[from][index].Q, clip.Frames[to][index].Q, sampled - from);
            // delta is the bone's rotation change since the first frame. Applying it after the
            // base rotation adds it in the bone's local frame.
            var delta = Quaternion.Inverse(clip.Frames[0][index].Q) * rot;
            // A strength of 0 leaves the base pose and 1 applies the full reaction; values in
            // between slerp toward it.
            _bones[index].localRotation = _basePose[index].Q * Quaternion.Slerp(Quaternion.identity, delta, strength);
            var dp = Vector3.Lerp(clip.Frames[from][index].P, clip.Frames[to][index].P, sampled - from)
                - clip.Frames[0][index].P;
            // _basePose is not updated here, so the next Tick overwrites the overlay and restarts
            // from the pure base pose.
            _bones[index].localPosition = _basePose[index].P + dp * strength;
        }
    }

    public void Dispose()
    {
        // Destroying the root also removes the bones, sockets and renderer under it. The shared
        // clips are managed data and stay cached for later instances.
        if (Root != null) Object.Destroy(Root);
        Root = null;
        if (_mesh != null) Object.Destroy(_mesh);
        if (_material != null) Object.Destroy(_material);
        if (_coat != null) Object.Destroy(_coat);
        foreach (var solid in _solidTextures) if (solid != null) Object.Destroy(solid);
        _solidTextures.Clear();
        if (_eyeMaterial != null) Object.Destroy(_eyeMaterial);
        if (_variantCoat != null) Object.Destroy(_variantCoat);
        if (_eyeTexture != null) Object.Destroy(_eyeTexture);
    }

    /// <summary>
    /// These are local-space transform values for one bone: position P, rotation Q and scale S.
    /// </summary>
    struct Pose
    {
        internal Vector3 P, S;
        internal Quaternion Q;
    }

    /// <summary>
    /// Frames are indexed first by frame and then by bone index. They are spaced evenly over
    /// Duration, with the first frame at 0 and the last at Duration.
    /// </summary>
    sealed class Clip
    {
        internal float Duration;
        internal bool Loop;
        internal Pose[][] Frames;
    }
}
