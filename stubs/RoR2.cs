// Stand-in for the game's own code (namespace RoR2), which no registry serves. It holds only the members
// that the plugin, the example and the tests call: the body catalog, the model components, skins and
// their application to a model, and the language's strings.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;

namespace RoR2
{
    public enum BodyIndex
    {
        None = -1
    }

    public class ResourceAvailability
    {
        private readonly List<Action> waiting = new List<Action>();

        public bool available { get; private set; }

        // Runs the action at once when the resource is available, otherwise when it becomes so.
        public void CallWhenAvailable(Action callback)
        {
            if (available)
            {
                callback();
            }
            else
            {
                waiting.Add(callback);
            }
        }

        public void MakeAvailable()
        {
            available = true;
            foreach (Action callback in waiting)
            {
                callback();
            }
            waiting.Clear();
        }
    }

    public static class BodyCatalog
    {
        private static GameObject[] bodyPrefabs = Array.Empty<GameObject>();

        // One array of skins a body, by body index.
        public static SkinDef[][] skins = Array.Empty<SkinDef[]>();

        public static readonly ResourceAvailability availability = new ResourceAvailability();

        // Sets the catalog up with the host's bodies, taking each body's skins from its model.
        public static void SetBodyPrefabs(GameObject[] newBodyPrefabs)
        {
            bodyPrefabs = newBodyPrefabs;
            skins = bodyPrefabs.Select(body => body.GetComponent<ModelLocator>().modelTransform.gameObject.GetComponent<ModelSkinController>().skins).ToArray();
        }

        public static GameObject FindBodyPrefab(string bodyName)
        {
            return bodyPrefabs.FirstOrDefault(body => body.name == bodyName);
        }

        public static BodyIndex FindBodyIndex(GameObject bodyPrefab)
        {
            return (BodyIndex)Array.IndexOf(bodyPrefabs, bodyPrefab);
        }
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins = Array.Empty<SkinDef>();
    }

    public class CharacterModel : MonoBehaviour
    {
        public RendererInfo[] baseRendererInfos = Array.Empty<RendererInfo>();

        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
        }
    }

    public class UnlockableDef : ScriptableObject
    {
    }

    public class SkinDef : ScriptableObject
    {
        public Sprite icon;
        public string nameToken;
        public GameObject rootObject;
        public SkinDef[] baseSkins;
        public UnlockableDef unlockableDef;
        public GameObjectActivation[] gameObjectActivations;
        public CharacterModel.RendererInfo[] rendererInfos;
        public MeshReplacement[] meshReplacements;
        public MinionSkinReplacement[] minionSkinReplacements;
        public ProjectileGhostReplacement[] projectileGhostReplacements;

        public struct GameObjectActivation
        {
            public GameObject gameObject;
            public bool shouldActivate;
        }

        public struct MeshReplacement
        {
            public Renderer renderer;
            public Mesh mesh;
        }

        public struct MinionSkinReplacement
        {
        }

        public struct ProjectileGhostReplacement
        {
        }

        // A new skin starts with empty lists, as one loaded from the game's assets does.
        private void Awake()
        {
            baseSkins = baseSkins ?? Array.Empty<SkinDef>();
            gameObjectActivations = gameObjectActivations ?? Array.Empty<GameObjectActivation>();
            rendererInfos = rendererInfos ?? Array.Empty<CharacterModel.RendererInfo>();
            meshReplacements = meshReplacements ?? Array.Empty<MeshReplacement>();
            minionSkinReplacements = minionSkinReplacements ?? Array.Empty<MinionSkinReplacement>();
            projectileGhostReplacements = projectileGhostReplacements ?? Array.Empty<ProjectileGhostReplacement>();
        }

        /// <summary>
        /// Applies the base skins first, then this skin's object activations, mesh replacements and
        /// renderer infos. Each part is found on the given model by its path under rootObject, so the
        /// skin works on any copy of the model.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] // hooks detour this method
        public void Apply(GameObject modelObject)
        {
            ApplyParts(modelObject);
        }

        // Base skins are applied here, not through the hooks on Apply.
        private void ApplyParts(GameObject modelObject)
        {
            foreach (SkinDef baseSkin in baseSkins)
            {
                baseSkin.ApplyParts(modelObject);
            }
            foreach (GameObjectActivation activation in gameObjectActivations)
            {
                FindOnModel(activation.gameObject.transform, modelObject).gameObject.SetActive(activation.shouldActivate);
            }
            foreach (MeshReplacement replacement in meshReplacements)
            {
                FindOnModel(replacement.renderer.transform, modelObject).gameObject.GetComponent<SkinnedMeshRenderer>().sharedMesh = replacement.mesh;
            }
            modelObject.GetComponent<CharacterModel>().baseRendererInfos = rendererInfos.Select(info =>
            {
                info.renderer = FindOnModel(info.renderer.transform, modelObject).gameObject.GetComponent<Renderer>();
                return info;
            }).ToArray();
        }

        private Transform FindOnModel(Transform part, GameObject modelObject)
        {
            var path = new Stack<int>();
            for (Transform step = part; step != rootObject.transform; step = step.parent)
            {
                path.Push(step.GetSiblingIndex());
            }
            Transform found = modelObject.transform;
            while (path.Count != 0)
            {
                found = found.GetChild(path.Pop());
            }
            return found;
        }
    }

    public class Language
    {
        private readonly Dictionary<string, string> ownStrings;
        private readonly Dictionary<string, string> strings = new Dictionary<string, string>();

        public Language(Dictionary<string, string> ownStrings)
        {
            this.ownStrings = ownStrings;
        }

        // Reloads the language's own strings, dropping what was set before.
        public void LoadStrings()
        {
            strings.Clear();
            foreach (KeyValuePair<string, string> ownString in ownStrings)
            {
                strings.Add(ownString.Key, ownString.Value);
            }
        }

        public void SetStringByToken(string token, string localizedString)
        {
            strings[token] = localizedString;
        }

        // The token itself where the language has no string for it.
        public string GetLocalizedStringByToken(string token)
        {
            return strings.TryGetValue(token, out string localizedString) ? localizedString : token;
        }
    }
}
