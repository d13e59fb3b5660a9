using System;
using System.Collections.Generic;
using System.Linq;
using MegaCharizardYRailgunner;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

namespace MegaCharizardYRailgunnerExample
{
    /// <summary>
    /// Does the host's part, what the game and BepInEx would do: builds the stock RailgunnerBody, gives the
    /// body catalog its bodies and starts the plugin.
    /// </summary>
    public static class Host
    {
        public const string StockSkinToken = "RAILGUNNER_DEFAULT_SKIN_NAME";
        public const int StockRendererCount = 22;

        /// <summary>
        /// The body's model holds an armature (ROOT, pelvis, stomach, chest) and 22 renderers on its
        /// bones, renderer 2 the body and renderer 4 the railgun; its first skin is the stock skin.
        /// </summary>
        public static GameObject BuildRailgunnerBody()
        {
            var body = new GameObject("RailgunnerBody");
            GameObject model = AddChild(body, "mdlRailGunner");
            body.AddComponent<ModelLocator>().modelTransform = model.transform;
            GameObject armature = AddChild(model, "RailGunnerArmature");
            AddChild(AddChild(AddChild(AddChild(armature, "ROOT"), "pelvis"), "stomach"), "chest");
            // Skip(1) drops the armature itself, since GetComponentsInChildren lists the root
            // first; the bones are ROOT, pelvis, stomach and chest, four in all.
            Transform[] bones = armature.GetComponentsInChildren<Transform>(true).Skip(1).ToArray();

            SkinDef stockSkin = ScriptableObject.CreateInstance<SkinDef>();
            stockSkin.name = "skinRailGunnerDefault";
            stockSkin.nameToken = StockSkinToken;
            stockSkin.rootObject = model;
            var activations = new List<SkinDef.GameObjectActivation>();
            var meshReplacements = new List<SkinDef.MeshReplacement>();
            var rendererInfos = new List<CharacterModel.RendererInfo>();
            for (int i = 0; i < StockRendererCount; i++)
            {
                // For example, i = 2 gives RailGunnerMesh, i = 4 gives RailgunMesh and i = 0 gives
                // RailGunnerPart0.
                string partName = i == 2 ? "RailGunnerMesh" : i == 4 ? "RailgunMesh" : "RailGunnerPart" + i;
                // Each renderer is a direct child of the model, outside the armature, and shares
                // the same four bones.
                SkinnedMeshRenderer renderer = AddChild(model, partName).AddComponent<SkinnedMeshRenderer>();
                renderer.bones = bones;
                renderer.sharedMesh = new Mesh { name = "mdl" + partName };
                renderer.sharedMaterial = new Material { name = "mat" + partName };
                activations.Add(new SkinDef.GameObjectActivation { gameObject = renderer.gameObject, shouldActivate = true });
                meshReplacements.Add(new SkinDef.MeshReplacement { renderer = renderer, mesh = renderer.sharedMesh });
                rendererInfos.Add(new CharacterModel.RendererInfo { renderer = renderer, defaultMaterial = renderer.sharedMaterial, defaultShadowCastingMode = ShadowCastingMode.On });
            }
            stockSkin.gameObjectActivations = activations.ToArray();
            stockSkin.meshReplacements = meshReplacements.ToArray();
            stockSkin.rendererInfos = rendererInfos.ToArray();

            // The stock skin's renderer info array becomes the model's base renderer infos, so
            // both hold the same 22 entries.
            model.AddComponent<CharacterModel>().baseRendererInfos = stockSkin.rendererInfos;
            // The skins must be set before SetBodyPrefabs, which copies each body's skin array
            // from its ModelSkinController.
            model.AddComponent<ModelSkinController>().skins = new[] { stockSkin };
            return body;
        }

        /// <summary>
        /// Gives the body catalog the body, loads the plugin as BepInEx does, then makes the catalog
        /// available. Returns the body prefab.
        /// </summary>
        public static GameObject StartPlugin()
        {
            GameObject body = BuildRailgunnerBody();
            // The catalog gets its prefabs before the plugin component exists, so anything the
            // plugin looks up by body name can find this body.
            BodyCatalog.SetBodyPrefabs(new[] { body });
            // AddComponent runs the plugin's Awake and Start at once, before the catalog is made
            // available.
            new GameObject("BepInEx_Manager").AddComponent<MegaCharizardYRailgunnerPlugin>();
            // Runs every callback queued on the catalog's availability, then clears the queue.
            BodyCatalog.availability.MakeAvailable();
            return body;
        }

        public static Transform Find(GameObject root, string name)
        {
            // First throws when no transform in the tree, inactive ones included, has the name.
            return root.GetComponentsInChildren<Transform>(true).First(transform => transform.name == name);
        }

        public static string[] ChildNames(Transform parent)
        {
            return Enumerable.Range(0, parent.childCount).Select(i => parent.GetChild(i).name).ToArray();
        }

        private static GameObject AddChild(GameObject parent, string name)
        {
            var child = new GameObject(name);
            child.transform.SetParent(parent.transform, false);
            return child;
        }
    }

    public static class Program
    {
        public static void Main()
        {
            GameObject body = Host.StartPlugin();

            var language = new Language(new Dictionary<string, string> { [Host.StockSkinToken] = "Default" });
            // Without LoadStrings the language has no strings, and every lookup returns the token
            // itself.
            language.LoadStrings();
            // FindBodyIndex gives -1 for an unregistered body, and indexing with it would throw.
            SkinDef[] skins = BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(body)];
            foreach (SkinDef skin in skins)
            {
                // Needs at least one renderer info per skin; the stock materials have no shader,
                // so they print none.
                Material material = skin.rendererInfos[0].defaultMaterial;
                Console.WriteLine("Skin " + skin.name + ": " + language.GetLocalizedStringByToken(skin.nameToken) + ", material " + material.name + " with shader " + (material.shader ? material.shader.name : "none"));
            }

            // Instantiate remaps references inside the copy, such as renderer bones, to the copied
            // transforms, so applying skins leaves the prefab's model untouched.
            GameObject model = UnityEngine.Object.Instantiate(body.GetComponent<ModelLocator>().modelTransform.gameObject, null, false);
            // Indexes skins[1], so the catalog must hold a second skin for this body by now; the
            // stock body brings only one.
            skins[1].Apply(model);
            PrintModel(model, skins[1].name);
            skins[0].Apply(model);
            PrintModel(model, skins[0].name);
        }

        private static void PrintModel(GameObject model, string skinName)
        {
            SkinnedMeshRenderer bodyRenderer = Host.Find(model, "RailGunnerMesh").gameObject.GetComponent<SkinnedMeshRenderer>();
            Console.WriteLine("After applying " + skinName + ":");
            Console.WriteLine("  pelvis holds: " + string.Join(", ", Host.ChildNames(Host.Find(model, "pelvis"))));
            Console.WriteLine("  chest holds: " + string.Join(", ", Host.ChildNames(Host.Find(model, "chest"))));
            // After the stock skin, the body mesh keeps its four bones.
            Console.WriteLine("  body mesh: " + bodyRenderer.sharedMesh.name + ", bones: " + bodyRenderer.bones.Length);
            Console.WriteLine("  renderer infos: " + model.GetComponent<CharacterModel>().baseRendererInfos.Length);
        }
    }
}
