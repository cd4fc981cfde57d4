/*
 * Before the game rebuilds a character's base model, a Harmony prefix on
 * VisEquipment.UpdateBaseModel swaps the female player model's mesh for a reshaped copy made for
 * that character's face, and swaps its skin material for a copy with a softened texture. Copies
 * are made the first time a vanilla mesh or material is met. They are cached in reference-keyed
 * dictionaries, some keyed by the vanilla asset and some by the copy, so a model already holding a
 * copy finds its entry and can be moved to another face or back to vanilla. Set stores the
 * settings and reshapes existing copies in place. The first exception in the prefix stops all
 * further swapping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace FeminineFigure
{
    /// <summary>Puts the reshaped body mesh on every character.</summary>
    internal static class BodyMeshSwap
    {
        // The female model among the player models.
        internal const int ModelIndex = 1;

        /// <summary>
        /// When false, the prefix asks for the vanilla face and no shape, so a model holding a copy
        /// is handed back its vanilla mesh and material on its next rebuild.
        /// </summary>
        private static bool _enabled;
        /// <summary>
        /// Has effect only while _enabled is set and the character's face is not the vanilla one.
        /// </summary>
        private static bool _softerPaint;
        private static ArmShape _body = new ArmShape();
        /// <summary>
        /// Set only by the catch in the prefix and never cleared here, so after one error no
        /// character is changed again.
        /// </summary>
        private static bool _broken;

        private static readonly int MainTex = Shader.PropertyToID("_MainTex");

        // Keyed by reference: the vanilla assets and the copies made from them.
        private static readonly Dictionary<Mesh, Entry> ByVanilla = new Dictionary<Mesh, Entry>();
        /// <summary>
        /// Maps each copy back to its entry, so a model whose m_mesh is already a copy is still
        /// recognised.
        /// </summary>
        private static readonly Dictionary<Mesh, Entry> ByShaped = new Dictionary<Mesh, Entry>();
        /// <summary>
        /// Same pairing for materials: SkinByVanilla holds every tracked skin, and SkinBySoft holds
        /// only those whose soft copy was made.
        /// </summary>
        private static readonly Dictionary<Material, Skin> SkinByVanilla = new Dictionary<Material, Skin>();
        private static readonly Dictionary<Material, Skin> SkinBySoft = new Dictionary<Material, Skin>();

        // One reshaped copy per vanilla mesh and face, from the bone list the
        // renderer had when the mesh was first met.
        private sealed class Entry
        {
            public Mesh Vanilla;
            /// <summary>
            /// Keyed by face name; every copy stored here is also a key of ByShaped.
            /// </summary>
            public readonly Dictionary<string, Mesh> Shaped = new Dictionary<string, Mesh>();
            /// <summary>
            /// A bone that was null on the renderer is kept as an empty name, so indices still line
            /// up with the mesh's bind poses.
            /// </summary>
            public string[] BoneNames = Array.Empty<string>();
            public Quaternion Rotation = Quaternion.identity;
            /// <summary>
            /// Only the x scales are used; for example, localScale.x 0.01 under a parent of 1 gives
            /// 0.01.
            /// </summary>
            public float MetresPerUnit = 1f;
            /// <summary>
            /// Once set, SwapMesh makes and uses no copy for this mesh and Set skips it, so the
            /// model keeps or returns to Vanilla.
            /// </summary>
            public bool Failed;
        }

        // One softer copy per vanilla skin material.
        private sealed class Skin
        {
            public Material Vanilla;
            public Material Soft;
            /// <summary>
            /// Once set, SwapSkin hands out Vanilla only.
            /// </summary>
            public bool Failed;
        }

        /// <summary>
        /// Puts the shape in the game — once, at plugin start.
        /// </summary>
        /// <remarks>
        /// Returns whether the game has the method, i.e. whether anything could change.
        /// </remarks>
        internal static bool Install(Harmony harmony)
        {
            // Returning false without patching leaves every body as the game draws it.
            var target = AccessTools.Method(typeof(VisEquipment), nameof(VisEquipment.UpdateBaseModel));
            if (target == null)
            {
                FeminineFigurePlugin.Log.LogError("VisEquipment.UpdateBaseModel was not found in this game version, so the body is left as it is.");
                return false;
            }
            harmony.Patch(target, prefix: new HarmonyMethod(typeof(BodyMeshSwap), nameof(BeforeUpdateBaseModel)));
            return true;
        }

        /// <summary>Takes the settings and reshapes the copies that were already made.</summary>
        internal static void Set(bool enabled, ArmShape body, bool softerPaint)
        {
            // The settings are stored even when disabled; existing copies are then left alone, and
            // models drop them on their next rebuild.
            _enabled = enabled;
            _body = body;
            _softerPaint = softerPaint;
            if (!enabled)
            {
                return;
            }
            // The body pass reads positions from the vanilla mesh, so a new shape replaces the old
            // one on the copy instead of adding to it.
            foreach (var entry in ByVanilla.Values)
            {
                if (entry.Failed || !entry.Vanilla)
                {
                    continue;
                }
                foreach (var shaped in entry.Shaped.ToList())
                {
                    // Copies Unity has destroyed are skipped; CopyFor makes a replacement the next
                    // time one is asked for.
                    if (shaped.Value)
                    {
                        Reshape(entry, shaped.Value, Faces.Find(shaped.Key), true);
                    }
                }
            }
        }

        // Runs before the game rebuilds the base model, so the mesh and the
        // material it picks up are already the ones wanted.
        private static void BeforeUpdateBaseModel(VisEquipment __instance, ZNetView ___m_nview)
        {
            if (_broken)
            {
                return;
            }
            try
            {
                var models = __instance.m_models;
                // Only the player model at ModelIndex is handled, and only when the character has
                // a body renderer.
                if (models == null || models.Length <= ModelIndex || models[ModelIndex] == null || !__instance.m_bodyModel)
                {
                    return;
                }
                var model = models[ModelIndex];
                // ___m_nview is the instance's private m_nview field, injected by Harmony by name.
                var face = _enabled ? FaceChoice.For(__instance, ___m_nview) : Faces.VanillaFace;
                var swapped = SwapMesh(model, __instance.m_bodyModel, face);
                // With softening off or a vanilla face, soften is false, and a model holding the
                // soft material is handed the vanilla one back.
                SwapSkin(model, __instance.m_bodyModel, swapped, _enabled && _softerPaint && !face.IsVanilla);
            }
            catch (Exception e)
            {
                _broken = true;
                FeminineFigurePlugin.Log.LogError($"Stopped reshaping bodies after an error: {e}");
            }
        }

        /// <summary>Swaps the mesh in the model this character is drawn with.</summary>
        /// <returns>Whether a different mesh was used, which is when the skin has to be told.</returns>
        private static bool SwapMesh(VisEquipment.PlayerModel model, SkinnedMeshRenderer body, FaceShape face)
        {
            var vanilla = model.m_mesh;
            // Only a true null stops here; a destroyed mesh still goes on to the lookup, so its
            // entry can be found.
            if (ReferenceEquals(vanilla, null))
            {
                return false;
            }
            // ByShaped is checked first, so a model holding a copy resolves to the entry of the
            // vanilla mesh it came from.
            var known = ByShaped.TryGetValue(vanilla, out var entry) || ByVanilla.TryGetValue(vanilla, out entry);
            // A copy is wanted when the mod is on and either the body or the face differs from
            // vanilla.
            var wanted = _enabled && (!_body.IsVanilla || !face.IsVanilla);
            if (!known)
            {
                if (!wanted || !vanilla)
                {
                    // Not a mesh this mod made, and nothing to change about it.
                    return false;
                }
                entry = Make(vanilla, body);
            }
            // The default is the vanilla mesh, so a failed entry or an unwanted shape turns a copy
            // back into the original.
            var target = entry.Vanilla;
            if (wanted && !entry.Failed)
            {
                var shaped = CopyFor(entry, face);
                if (shaped)
                {
                    target = shaped;
                }
            }
            // No swap when the target is destroyed or already in place, for example when the model
            // holds this face's copy from an earlier rebuild.
            if (!target || target == vanilla)
            {
                return false;
            }
            model.m_mesh = target;
            return true;
        }

        /// <summary>Swaps the skin material for its softened copy, or back.</summary>
        private static void SwapSkin(VisEquipment.PlayerModel model, SkinnedMeshRenderer body,
            bool meshChanged, bool soften)
        {
            var vanilla = model.m_baseMaterial;
            if (ReferenceEquals(vanilla, null))
            {
                return;
            }
            // The same two-way lookup as for meshes, so a model holding the soft material still
            // finds its Skin.
            if (!SkinBySoft.TryGetValue(vanilla, out var skin) && !SkinByVanilla.TryGetValue(vanilla, out skin))
            {
                if (!soften || !vanilla)
                {
                    return;
                }
                skin = MakeSkin(vanilla);
            }
            // The soft copy is used only when softening is asked for, the skin has not failed and
            // the copy is still alive.
            var target = soften && !skin.Failed && skin.Soft ? skin.Soft : skin.Vanilla;
            if (!target || target == vanilla)
            {
                return;
            }
            model.m_baseMaterial = target;
            // When the mesh stays, the renderer's own material is given the new paint here.
            if (!meshChanged && body.sharedMesh == model.m_mesh)
            {
                // Accessing body.material gives the renderer its own material instance; only the
                // _MainTex texture is moved across, and this happens only while the renderer
                // already draws this model's mesh.
                body.material.SetTexture(MainTex, target.GetTexture(MainTex));
            }
        }

        // ---- meshes ------------------------------------------------------------

        /// <summary>Starts tracking a vanilla mesh.</summary>
        private static Entry Make(Mesh vanilla, SkinnedMeshRenderer body)
        {
            // Destroyed assets are swept here, so the sweep runs only when a new mesh starts being
            // tracked, and it covers skins too.
            Forget();
            var entry = new Entry { Vanilla = vanilla };
            // Written down before the reads below: a mesh whose bones or pivot
            // cannot be gathered is remembered as vanilla rather than retried.
            ByVanilla[vanilla] = entry;
            try
            {
                // An unreadable mesh fails here, and the catch marks the entry so it stays
                // vanilla.
                if (!vanilla.isReadable)
                {
                    throw new InvalidOperationException("the game does not let scripts read this mesh");
                }
                entry.BoneNames = body.bones.Select(bone => bone ? bone.name : "").ToArray();

                var parent = body.transform.parent;
                entry.Rotation = body.transform.localRotation;
                entry.MetresPerUnit = body.transform.localScale.x * (parent ? parent.localScale.x : 1f);
            }
            catch (Exception e)
            {
                entry.Failed = true;
                FeminineFigurePlugin.Log.LogError($"Body mesh '{vanilla.name}' could not be reshaped, so it stays vanilla: {e}");
            }
            return entry;
        }

        /// <summary>The shaped copy for this face, made on demand.</summary>
        private static Mesh CopyFor(Entry entry, FaceShape face)
        {
            // A cached copy is reused unless Unity destroyed it, in which case a new one replaces
            // it under the same face name.
            if (entry.Shaped.TryGetValue(face.Name, out var made) && made)
            {
                return made;
            }
            Mesh copy = null;
            try
            {
                copy = UnityEngine.Object.Instantiate(entry.Vanilla);
                copy.name = entry.Vanilla.name;
                // HideAndDontSave keeps the copy out of the hierarchy and out of asset unloading,
                // so it lives until Forget destroys it.
                copy.hideFlags = HideFlags.HideAndDontSave;
                // Zero moved vertices means no known bone was found; if Reshape threw, it has
                // already marked the entry Failed and logged, so the warning below is skipped.
                if (Reshape(entry, copy, face, false) == 0)
                {
                    if (!entry.Failed)
                    {
                        entry.Failed = true;
                        FeminineFigurePlugin.Log.LogWarning(
                            $"Body mesh '{entry.Vanilla.name}' has none of the bones this mod knows, so it stays vanilla.");
                    }
                    UnityEngine.Object.Destroy(copy);
                    return null;
                }
                // Recorded only after a successful reshape, so a discarded copy is never found
                // later.
                entry.Shaped[face.Name] = copy;
                ByShaped[copy] = entry;
                return copy;
            }
            catch (Exception e)
            {
                entry.Failed = true;
                if (copy)
                {
                    UnityEngine.Object.Destroy(copy);
                }
                FeminineFigurePlugin.Log.LogError($"Body mesh '{entry.Vanilla.name}' could not be reshaped, so it stays vanilla: {e}");
                return null;
            }
        }

        /// <summary>Writes the body and the face onto a copy; returns how many vertices moved.</summary>
        private static int Reshape(Entry entry, Mesh copy, FaceShape face, bool again)
        {
            // again changes only the log wording.
            try
            {
                var moved = BodySlimmer.Apply(entry.Vanilla, copy, entry.BoneNames, _body);
                // The face goes onto the copy after the body has rewritten its vertices from the
                // vanilla mesh.
                var headed = FaceShaper.Apply(copy, entry.BoneNames, entry.Rotation, entry.MetresPerUnit, face);
                FeminineFigurePlugin.Log.LogInfo(
                    $"{(again ? $"Body mesh '{entry.Vanilla.name}' reshaped again" : $"Reshaped body mesh '{entry.Vanilla.name}'")} for the {face.Name} face: " +
                    $"{moved} of {entry.Vanilla.vertexCount} vertices moved for the body ({_body}), {headed} for the face.");
                return moved + headed;
            }
            catch (Exception e)
            {
                entry.Failed = true;
                FeminineFigurePlugin.Log.LogError($"Body mesh '{entry.Vanilla.name}' could not be reshaped, so it stays vanilla: {e}");
                // Zero makes CopyFor discard its copy; when called from Set, the copy already in
                // use stays as it was.
                return 0;
            }
        }

        // ---- skins -------------------------------------------------------------

        private static Skin MakeSkin(Material vanilla)
        {
            var skin = new Skin { Vanilla = vanilla };
            // Written down before SoftCopy, which can throw: a skin that cannot
            // be softened stays vanilla rather than being retried every frame.
            SkinByVanilla[vanilla] = skin;
            try
            {
                // The material must have a main texture to copy; otherwise the catch marks the
                // skin Failed.
                var texture = vanilla.GetTexture(MainTex);
                if (!texture)
                {
                    throw new InvalidOperationException("the skin material has no texture");
                }
                var paint = SoftCopy(texture);
                // The material copy keeps every vanilla property; only the main texture is
                // replaced.
                var copy = new Material(vanilla);
                copy.name = vanilla.name;
                copy.hideFlags = HideFlags.HideAndDontSave;
                copy.SetTexture(MainTex, paint);
                skin.Soft = copy;
                SkinBySoft[copy] = skin;
                FeminineFigurePlugin.Log.LogInfo(
                    $"Softened the face paint of skin '{texture.name}' ({texture.width} x {texture.height}).");
            }
            catch (Exception e)
            {
                skin.Failed = true;
                FeminineFigurePlugin.Log.LogError($"The face paint could not be softened, so the skin stays as the game painted it: {e}");
            }
            return skin;
        }

        /// <summary>A readable, softened copy of a texture, taken through the GPU.</summary>
        private static Texture2D SoftCopy(Texture source)
        {
            // With no graphics device there is nothing to blit through, so the skin fails and
            // stays vanilla.
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
            {
                throw new InvalidOperationException("there is no graphics device to copy the texture with");
            }
            var width = source.width;
            var height = source.height;
            // Blitting through a temporary render texture copies the source even when the texture
            // itself is not readable by scripts.
            var temporary = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            // The active render texture is put back in finally, so later rendering is unaffected
            // even if something throws.
            var saved = RenderTexture.active;
            try
            {
                Graphics.Blit(source, temporary);
                RenderTexture.active = temporary;
                var copy = new Texture2D(width, height, TextureFormat.RGBA32, true);
                // ReadPixels reads from the active render texture; mipmaps are left for Apply,
                // which builds them after softening.
                copy.ReadPixels(new Rect(0, 0, width, height), 0, 0, recalculateMipMaps: false);
                var pixels = copy.GetPixels();
                FacePaint.Soften(pixels, width, height, 1f, 1f, 1f);
                copy.SetPixels(pixels);
                // The texture stays readable after upload.
                copy.Apply(updateMipmaps: true, makeNoLongerReadable: false);
                copy.filterMode = source.filterMode;
                copy.wrapMode = source.wrapMode;
                copy.anisoLevel = source.anisoLevel;
                copy.name = source.name;
                copy.hideFlags = HideFlags.HideAndDontSave;
                return copy;
            }
            finally
            {
                // Both steps run on success and on exceptions, so the temporary is never leaked.
                RenderTexture.active = saved;
                RenderTexture.ReleaseTemporary(temporary);
            }
        }

        // ---- shared -------------------------------------------------------------

        /// <summary>Frees the shaped copies and the soft skins of meshes and materials the game destroyed.</summary>
        /// <remarks>
        /// Neither dictionary is walked while being changed.
        /// </remarks>
        private static void Forget()
        {
            foreach (var entry in ByVanilla.Values.Where(entry => !entry.Vanilla).ToList())
            {
                ByVanilla.Remove(entry.Vanilla);
                foreach (var copy in entry.Shaped.Values)
                {
                    // Only a true null is skipped; a destroyed copy still has its ByShaped key
                    // removed.
                    if (ReferenceEquals(copy, null))
                    {
                        continue;
                    }
                    ByShaped.Remove(copy);
                    if (copy)
                    {
                        UnityEngine.Object.Destroy(copy);
                    }
                }
            }
            foreach (var skin in SkinByVanilla.Values.Where(skin => !skin.Vanilla).ToList())
            {
                SkinByVanilla.Remove(skin.Vanilla);
                if (!ReferenceEquals(skin.Soft, null))
                {
                    SkinBySoft.Remove(skin.Soft);
                    if (skin.Soft)
                    {
                        // The soft texture was made by SoftCopy for this material alone, so it is
                        // destroyed with it.
                        var paint = skin.Soft.GetTexture(MainTex);
                        if (paint)
                        {
                            UnityEngine.Object.Destroy(paint);
                        }
                        UnityEngine.Object.Destroy(skin.Soft);
                    }
                }
            }
        }
    }
}
