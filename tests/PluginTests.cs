/*
 * Tests a Railgunner skin plugin with xUnit. The StartedPlugin fixture starts the plugin once and
 * passes its body prefab and skin array to every test in PluginTests. The early tests read the two
 * added skins' materials, hidden renderers, replaced meshes and name strings. The later tests
 * apply skins to fresh model copies and then inspect the bone hierarchy, the body renderer's bone
 * array and the plugin's private ModifiedObjects dictionary, which is read by reflection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using MegaCharizardYRailgunner;
using MegaCharizardYRailgunnerExample;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;

namespace MegaCharizardYRailgunnerTests
{
    // The plugin is started once, as the example starts it: its hooks and tables are static.
    public class StartedPlugin
    {
        public StartedPlugin()
        {
            Body = Host.StartPlugin();
            // The skins come from the body catalog, looked up by the body's index, and not from
            // the model; a later test checks that the two arrays are the same object.
            Skins = BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(Body)];
        }

        public GameObject Body { get; }

        public SkinDef[] Skins { get; }

        public GameObject NewModel()
        {
            // With a null parent and false for world-space placement, Instantiate gives an
            // unparented copy of the prefab's model, so a test can apply skins or rename bones
            // without changing the prefab that other tests read.
            return UnityEngine.Object.Instantiate(Body.GetComponent<ModelLocator>().modelTransform.gameObject, null, false);
        }
    }

    public class PluginTests : IClassFixture<StartedPlugin>
    {
        private const string SkinName = "Mega Charizard Y";
        /// <summary>
        /// xUnit builds this fixture once for the class and hands the same instance to every test.
        /// </summary>
        private readonly StartedPlugin plugin;

        public PluginTests(StartedPlugin plugin)
        {
            this.plugin = plugin;
        }

        [Fact]
        public void StartPutsTheGamesShaderOnBothMaterials()
        {
            Shader hgStandard = Addressables.LoadAssetAsync<Shader>("RoR2/Base/Shaders/HGStandard.shader").WaitForCompletion();
            // Skip(1) drops index 0, the stock skin; each added skin keeps its material on its
            // first renderer info.
            Material[] materials = plugin.Skins.Skip(1).Select(skin => skin.rendererInfos[0].defaultMaterial).ToArray();
            Assert.Equal(new[] { "matZardY", "matZardYShiny" }, materials.Select(material => material.name));
            Assert.All(materials, material => Assert.Same(hgStandard, material.shader));
        }

        [Fact]
        public void BothSkinsAreAddedToRailgunnerBody()
        {
            GameObject model = plugin.Body.GetComponent<ModelLocator>().modelTransform.gameObject;
            SkinDef[] skins = model.GetComponent<ModelSkinController>().skins;
            // Passing true also returns inactive renderers, so the indices below count positions
            // in the full child renderer list.
            Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);
            Assert.Same(skins, plugin.Skins);
            Assert.Equal(new[] { Host.StockSkinToken, "GARRANEX_SKIN_ZARDYRAILGUNNERSKIN_NAME", "GARRANEX_SKIN_ZARDYSHINYRAILGUNNERSKIN_NAME" }, skins.Select(skin => skin.nameToken));
            Assert.Equal(new[] { "ZardYRailgunnerSkinIcon", "ZardYShinyRailgunnerSkinIcon" }, skins.Skip(1).Select(skin => skin.icon.name));
            foreach (SkinDef skin in skins.Skip(1))
            {
                Assert.Same(skins[0], Assert.Single(skin.baseSkins));
                // Each deactivated object is mapped to the index of its renderer in that list, so
                // the expected numbers are the renderers the added skins hide.
                Assert.Equal(new[] { 0, 1, 3, 9, 11, 12, 13, 14, 15, 16, 17, 18, 19, 20, 21 }, skin.gameObjectActivations.Where(activation => !activation.shouldActivate).Select(activation => Array.IndexOf(renderers, activation.gameObject.GetComponent<Renderer>())));
                Assert.Equal(new[] { (renderers[2], "CharizardMegaY"), (renderers[4], "mdlRailgunProto") }, skin.meshReplacements.Select(replacement => (replacement.renderer, replacement.mesh.name)));
            }
            // SkinDef.Awake was detoured only while the skins were made: a skin made now runs it again.
            Assert.NotNull(ScriptableObject.CreateInstance<SkinDef>().baseSkins);
        }

        [Fact]
        public void LoadedStringsNameBothSkins()
        {
            // One token is seeded with a stale value, and LoadStrings must replace it with the
            // skin name while the stock token keeps "Default".
            var language = new Language(new Dictionary<string, string> { [Host.StockSkinToken] = "Default", ["GARRANEX_SKIN_ZARDYRAILGUNNERSKIN_NAME"] = "Stale" });
            language.LoadStrings();
            Assert.Equal(new[] { "Default", SkinName, SkinName }, plugin.Skins.Select(skin => language.GetLocalizedStringByToken(skin.nameToken)));
        }

        [Fact]
        public void ApplyingASkinHangsItsThreeAccessoriesOnce()
        {
            GameObject model = plugin.NewModel();
            SkinnedMeshRenderer bodyRenderer = BodyRenderer(model);
            // The stock bone array is saved before Apply; reading bones on the same renderer
            // afterwards returns the spliced array.
            Transform[] stockBones = bodyRenderer.bones;

            // Skins[2] is applied twice in this test, and the second Apply must add no further
            // copies.
            plugin.Skins[2].Apply(model);

            Transform tail = Host.Find(model, "Tail1");
            Transform rightFeeler = Host.Find(model, "RFeeler1");
            Transform leftFeeler = Host.Find(model, "LFeeler1");
            Assert.Equal(new[] { "stomach", "Tail1" }, Host.ChildNames(Host.Find(model, "pelvis")));
            Assert.Equal(new[] { "RFeeler1", "LFeeler1" }, Host.ChildNames(Host.Find(model, "chest")));
            // Each accessory's bones stand where its parent bone stood, ahead of it.
            Transform[] splicedBones = { stockBones[0], tail, stockBones[1], stockBones[2], rightFeeler, leftFeeler, stockBones[3] };
            Assert.Equal(splicedBones, bodyRenderer.bones);
            DynamicBone tailPhysics = tail.gameObject.GetComponent<DynamicBone>();
            Assert.Same(tail, tailPhysics.m_Root);
            Assert.Equal(-0.002f, tailPhysics.m_Gravity.y);
            Assert.Equal(DynamicBone.FreezeAxis.Z, leftFeeler.gameObject.GetComponent<DynamicBone>().m_FreezeAxis);
            Renderer[] accessoryRenderers = new[] { tail, rightFeeler, leftFeeler }.Select(accessory => accessory.gameObject.GetComponent<Renderer>()).ToArray();
            // After the first entry, the model's base renderer infos must list exactly the three
            // accessory renderers, in tail, right feeler, left feeler order.
            Assert.Equal(accessoryRenderers, model.GetComponent<CharacterModel>().baseRendererInfos.Skip(1).Select(info => info.renderer));

            // Reapplying the same skin must leave the child lists and the bone array as they were.
            plugin.Skins[2].Apply(model);

            Assert.Equal(new[] { "stomach", "Tail1" }, Host.ChildNames(Host.Find(model, "pelvis")));
            Assert.Equal(new[] { "RFeeler1", "LFeeler1" }, Host.ChildNames(Host.Find(model, "chest")));
            Assert.Equal(splicedBones, bodyRenderer.bones);
        }

        [Fact]
        public void AnotherSkinRemovesTheAccessoriesAndDestroyedModelsAreDropped()
        {
            GameObject model = plugin.NewModel();
            Transform[] stockBones = BodyRenderer(model).bones;

            plugin.Skins[1].Apply(model);
            // Applying the stock skin after an added one must restore the pelvis and chest
            // children and the original bone array.
            plugin.Skins[0].Apply(model);

            Assert.Equal(new[] { "stomach" }, Host.ChildNames(Host.Find(model, "pelvis")));
            Assert.Empty(Host.ChildNames(Host.Find(model, "chest")));
            Assert.Equal(stockBones, BodyRenderer(model).bones);

            // Two models wear the skin: a stock skin on the first leaves the second's accessories alone.
            GameObject second = plugin.NewModel();
            // Both models wear skin 1 before the first one is reverted, so the second model's
            // accessories already exist when the stock skin goes on the first.
            plugin.Skins[1].Apply(model);
            plugin.Skins[1].Apply(second);
            Transform[] secondBones = BodyRenderer(second).bones;
            plugin.Skins[0].Apply(model);

            Assert.Equal(new[] { "stomach" }, Host.ChildNames(Host.Find(model, "pelvis")));
            Assert.Equal(stockBones, BodyRenderer(model).bones);
            Assert.Equal(new[] { "stomach", "Tail1" }, Host.ChildNames(Host.Find(second, "pelvis")));
            Assert.Equal(secondBones, BodyRenderer(second).bones);
            // The reverted model leaves the tracking dictionary, while the second model stays in
            // it.
            Assert.DoesNotContain(model, ModifiedModels());
            Assert.Contains(second, ModifiedModels());

            plugin.Skins[1].Apply(model);
            Assert.Contains(model, ModifiedModels());
            UnityEngine.Object.Destroy(model);
            // The destroyed model is expected to be gone from the dictionary after the next Apply,
            // which is made here on a fresh model with the stock skin.
            plugin.Skins[0].Apply(plugin.NewModel());
            Assert.DoesNotContain(model, ModifiedModels());
        }

        [Fact]
        public void ASkinOnAModelWithoutAChestBoneLogsTheWarningAndThrowsNothing()
        {
            GameObject model = plugin.NewModel();
            // After the rename, Apply cannot find the bone the feelers hang from.
            Host.Find(model, "chest").name = "ribs";
            TextWriter console = Console.Out;
            var log = new StringWriter();
            // Console output is sent to a StringWriter so the warning can be read; the finally
            // block restores the real console even if Apply throws.
            Console.SetOut(log);
            try
            {
                plugin.Skins[1].Apply(model);
            }
            finally
            {
                Console.SetOut(console);
            }
            // The text must match the logged line exactly as written, including the level and
            // source prefix.
            Assert.Contains("[Warning:MegaCharizardYRailgunner] An error occured while adding accessories to a skin", log.ToString());
        }

        private static SkinnedMeshRenderer BodyRenderer(GameObject model)
        {
            return Host.Find(model, "RailGunnerMesh").gameObject.GetComponent<SkinnedMeshRenderer>();
        }

        private static IEnumerable<GameObject> ModifiedModels()
        {
            // The field is private and static, so it is read with NonPublic and Static flags and
            // GetValue(null), then treated as a non-generic IDictionary whose keys are models.
            var modifiedObjects = (IDictionary)typeof(MegaCharizardYRailgunnerPlugin).GetField("ModifiedObjects", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // ToList copies the keys, so the result does not change when later Apply calls edit
            // the dictionary.
            return modifiedObjects.Keys.Cast<GameObject>().ToList();
        }
    }
}
