/*
 * Adds two extra Railgunner skins to the game. Whenever one of them is applied to a model, it
 * attaches three physics-driven accessory prefabs to that model, and it removes them again when
 * another skin is applied. Start opens an embedded asset bundle, hooks SkinDef.Apply and
 * Language.LoadStrings, moves two bundle materials onto the game's standard shader and builds the
 * static list of accessory templates; the skins themselves are built once the body catalog is
 * available. Every SkinDef.Apply call passes through SkinDefApply, which checks the skin's name
 * token against SkinDefs and against the templates' tokens. Per-model state lives in
 * ModifiedObjects, which maps each model to the accessory copies attached to it, and the teardown
 * path walks that record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using System.Reflection;
using BepInEx.Logging;
using MonoMod.RuntimeDetour;
using MonoMod.RuntimeDetour.HookGen;

namespace MegaCharizardYRailgunner
{
    /// <summary>
    /// BepInEx creates this component and calls Start, and all hooks and static state are set up
    /// from there, so the static members only hold meaningful data after Start has run.
    /// </summary>
    [BepInPlugin("com.GarraNex.MegaCharizardYRailgunner", "MegaCharizardYRailgunner", "1.0.0")]
    public class MegaCharizardYRailgunnerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Assigned at the top of Start, before any step that logs through InstanceLogger.
        /// </summary>
        internal static MegaCharizardYRailgunnerPlugin Instance { get; private set; }
        internal static ManualLogSource InstanceLogger => Instance?.Logger;
        /// <summary>
        /// Loaded once in Start from an embedded resource stream. Every prefab, material, mesh and
        /// icon lookup below reads from it, so ReplaceShaders, AfterStart and the skin builders
        /// must all run after that load.
        /// </summary>
        private static AssetBundle assetBundle;
        /// <summary>
        /// Collects the bundle materials whose shader was swapped in
        /// LoadMaterialsWithReplacedShader; entries are only ever added here.
        /// </summary>
        private static readonly List<Material> materialsWithRoRShader = new List<Material>();
        /// <summary>
        /// Describes one accessory: the bundle prefab to instantiate, the model bone to hang it
        /// under, the skin token that triggers it, and its DynamicBone settings. The instances in
        /// ModificationList act as templates; ApplySkinModifications attaches a Copy per model, and
        /// that copy's instance fields and bone range record what clearModification must undo.
        /// </summary>
        private class Modification
        {
            /// <summary>
            /// Loads the prefab at once, so the bundle passed in must already be open. A missing
            /// asset only logs a warning and leaves prefab null, so the failure only surfaces
            /// later, when ApplyModification tries to instantiate it and SkinDefApply's catch logs
            /// the exception.
            /// </summary>
            public Modification(string PrefabPath, string ParentName, string BodyName, string ParentSkinToken, bool AffectsBaseModel, AssetBundle assetBundle)
            {
                bodyname = BodyName;
                prefabpath = PrefabPath;
                parentname = ParentName;
                parentSkinToken = ParentSkinToken;
                affectsbasemodel = AffectsBaseModel;
                prefab = assetBundle.LoadAsset<GameObject>(prefabpath);
                if (prefab == null)
                {
                    Debug.LogWarning("Asset at " + PrefabPath + " was not loaded");
                }
            }
            public string prefabpath;
            public string bodyname;
            public string parentname;
            public GameObject prefab;
            /// <summary>
            /// True means the prefab's bones are spliced into the base skin renderers' bone arrays
            /// and the copy is also pushed on BaseModelModifications; false means only the prefab's
            /// armature is reparented under the target bone.
            /// </summary>
            public bool affectsbasemodel;
            /// <summary>
            /// When null, ApplyModification skips the whole DynamicBone and collider setup for this
            /// accessory.
            /// </summary>
            public DynamicBoneData dynamicBoneData;
            /// <summary>
            /// Compared with SkinDef.nameToken in ApplySkinModifications; only templates whose
            /// token equals the applied skin's token are attached.
            /// </summary>
            public string parentSkinToken;
            /// <summary>
            /// Start of this copy's bones in the shared base bone list, and how many there are.
            /// Both are set only on the affectsbasemodel path, and clearModification passes them to
            /// RemoveRange to cut out exactly the bones that were inserted.
            /// </summary>
            public int boneIndex;
            public int boneCount;

            // for reversion purposes
            public GameObject instance;
            /// <summary>
            /// Equals instance on the base-model path. On the other path it is the armature taken
            /// out of the instance and moved under the target bone, so destroying the instance
            /// alone would not remove it; it is destroyed separately.
            /// </summary>
            public GameObject inst_armature;
            public DynamicBone inst_dynamicBone;
            /// <summary>
            /// Starts empty on each template; ApplyModification replaces it with a new list for
            /// each copy that has dynamicBoneData.
            /// </summary>
            public List<DynamicBoneCollider> inst_DB_colliders = new List<DynamicBoneCollider>();

            // Each model gets its own copy, so every model's live objects and bone range are kept apart.
            public Modification Copy()
            {
                // MemberwiseClone is shallow. prefab and dynamicBoneData still point at the
                // template's objects, and so does inst_DB_colliders until ApplyModification
                // replaces it. Only fields that are reassigned per copy are private to that copy.
                return (Modification)MemberwiseClone();
            }
        }

        /// <summary>
        /// Record of the accessory copies attached to one model. A base-model copy is kept in both
        /// collections: the stack fixes the order in which bone ranges are removed, and the list is
        /// what clearModification removes each copy from.
        /// </summary>
        private class AppliedModifications
        {
            /// <summary>
            /// LIFO order matters. Each copy's boneIndex was read from the bone list as it stood
            /// when that copy was inserted, so ranges are removed newest first, which returns the
            /// list to each earlier state and keeps the older indices valid.
            /// </summary>
            public Stack<Modification> BaseModelModifications = new Stack<Modification>();
            public List<Modification> OtherModifications = new List<Modification>();
        }

        /// <summary>
        /// Plain settings copied onto a DynamicBone in ApplyModification. Transforms are stored as
        /// names and resolved against each model at attach time, since one template serves every
        /// model.
        /// </summary>
        private class DynamicBoneData
        {
            /// <summary>
            /// Name of the bone, searched for under the copy's armature, that becomes
            /// DynamicBone.m_Root.
            /// </summary>
            public string m_Root;
            public float m_Damping;
            public AnimationCurve m_DampingDistrib;
            public float m_Elasticity;
            public AnimationCurve m_ElasticityDistrib;
            public float m_Stiffness;
            public AnimationCurve m_StiffnessDistrib;
            public float m_Inert;
            public AnimationCurve m_InertDistrib;
            public float m_Radius;
            public AnimationCurve m_RadiusDistrib;
            public float m_EndLength;
            public Vector3 m_EndOffset;
            public Vector3 m_Gravity;
            public Vector3 m_Force;
            /// <summary>
            /// Each entry adds a DynamicBoneCollider to a named bone of the model. Every template
            /// below passes an empty list, so no colliders are created for these accessories.
            /// </summary>
            public List<DynamicBoneColliderData> m_Colliders;
            /// <summary>
            /// Bone names looked up beneath the resolved root; a name that is not found is skipped
            /// with a warning.
            /// </summary>
            public List<string> m_Exclusions;
            public DynamicBone.FreezeAxis m_FreezeAxis;
            public DynamicBoneData(string root, float damping, AnimationCurve damping_dist, float elasticity, AnimationCurve elasticity_dist, float stiffness, AnimationCurve stiffness_dist, float inert, AnimationCurve inert_dist, float radius, AnimationCurve radius_dist, float end_length, Vector3 end_offset, Vector3 gravity, Vector3 force, List<DynamicBoneColliderData> colliders, List<string> exclusions, DynamicBone.FreezeAxis freeze_axis)
            {
                m_Root = root;
                m_Damping = damping;
                m_DampingDistrib = damping_dist;
                m_Elasticity = elasticity;
                m_ElasticityDistrib = elasticity_dist;
                m_Stiffness = stiffness;
                m_StiffnessDistrib = stiffness_dist;
                m_Inert = inert;
                m_InertDistrib = inert_dist;
                m_Radius = radius;
                m_RadiusDistrib = radius_dist;
                m_EndLength = end_length;
                m_EndOffset = end_offset;
                m_Gravity = gravity;
                m_Force = force;
                m_Colliders = colliders;
                m_Exclusions = exclusions;
                m_FreezeAxis = freeze_axis;
            }
        }

        /// <summary>
        /// Collider settings plus the name of the model bone that the collider component is added
        /// to.
        /// </summary>
        private class DynamicBoneColliderData
        {
            public string m_parent_name;
            public DynamicBoneCollider.Direction m_Direction;
            public Vector3 m_Center;
            public DynamicBoneCollider.Bound m_Bound;
            public float m_Radius;
            public float m_Height;
            public DynamicBoneColliderData(string parent_name, DynamicBoneCollider.Direction direction, Vector3 Center, DynamicBoneCollider.Bound bound, float radius, float height)
            {
                m_parent_name = parent_name;
                m_Direction = direction;
                m_Center = Center;
                m_Bound = bound;
                m_Radius = radius;
                m_Height = height;

            }
        }

        // Store some common details about our modifications so that they can be more easily used
        private Modification ZardYRailgunnerSkinTail1Modification;
        /// <summary>
        /// The three accessories are defined twice, once per skin token, so each skin's set is
        /// matched and copied on its own; both sets load the same prefab paths.
        /// </summary>
        private Modification ZardYRailgunnerSkinRFeeler1Modification;
        private Modification ZardYRailgunnerSkinLFeeler1Modification;
        private Modification ZardYShinyRailgunnerSkinTail1Modification;
        private Modification ZardYShinyRailgunnerSkinRFeeler1Modification;
        private Modification ZardYShinyRailgunnerSkinLFeeler1Modification;
        

        /// <summary>
        /// Keyed by nameToken. SkinDefApply treats a skin as one of this plugin's only if its token
        /// is a key here. Dictionary.Add throws on a repeated token, so each skin can be registered
        /// only once.
        /// </summary>
        public static Dictionary<string, SkinDef> SkinDefs = new Dictionary<string, SkinDef>();

        /// <summary>
        /// Templates filled in AfterStart. They are never attached themselves, only through Copy.
        /// </summary>
        private static List<Modification> ModificationList = new List<Modification>();
        /// <summary>
        /// Models that currently carry accessories, each mapped to what was attached. Entries whose
        /// model has been destroyed are pruned at the start of each SkinDefApply call.
        /// </summary>
        private static Dictionary<GameObject, AppliedModifications> ModifiedObjects = new Dictionary<GameObject, AppliedModifications>();

        /// <summary>
        /// The model that most recently received accessories.
        /// </summary>
        private static GameObject LastModelObject;

        /// <summary>
        /// The order matters here. The bundle must be open before ReplaceShaders and AfterStart
        /// read from it, and BeforeStart installs the SkinDef.Apply hook first.
        /// </summary>
        private void Start()
        {
            Instance = this;

            BeforeStart();

            // load assets
            using (var assetStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("MegaCharizardYRailgunner.garranexmegacharizardyrailgunner"))
            {
                assetBundle = AssetBundle.LoadFromStream(assetStream);
            }

            // The skin builders need FindBodyPrefab and BodyCatalog.skins, so BodyCatalogInit is
            // deferred until the body catalog reports it is available.
            BodyCatalog.availability.CallWhenAvailable(BodyCatalogInit);

            // Routes Language.LoadStrings through LanguageLoadStrings, so the two skin name tokens
            // get their text whenever strings are loaded.
            HookEndpointManager.Add(typeof(Language).GetMethod("LoadStrings"), new Action<Action<Language>, Language>(LanguageLoadStrings));
            ReplaceShaders();

            AfterStart();
        }

        /// <summary>
        /// Hooks SkinDef.Apply, so every skin application, stock or added, goes through
        /// SkinDefApply, which calls the original first.
        /// </summary>
        private void BeforeStart()
        {
            Instance = this;
            // add our own hook to be run when a body's skin is applied
            new Hook(typeof(SkinDef).GetMethod("Apply"), new Action<Action<SkinDef, GameObject>, SkinDef, GameObject>(SkinDefApply)).Apply();

        }

        /// <summary>
        /// Builds the six accessory templates with their DynamicBone settings and registers them in
        /// ModificationList. It must run after the bundle is loaded, because each Modification
        /// constructor loads its prefab straight away.
        /// </summary>
        private void AfterStart() // Modification data
        {
            // create some common modification
            ZardYRailgunnerSkinTail1Modification = new Modification("Tail1.prefab", "pelvis", "RailgunnerBody", "GARRANEX_SKIN_ZARDYRAILGUNNERSKIN_NAME", true, assetBundle);
            ZardYRailgunnerSkinRFeeler1Modification = new Modification("RFeeler1.prefab", "chest", "RailgunnerBody", "GARRANEX_SKIN_ZARDYRAILGUNNERSKIN_NAME", true, assetBundle);
            ZardYRailgunnerSkinLFeeler1Modification = new Modification("LFeeler1.prefab", "chest", "RailgunnerBody", "GARRANEX_SKIN_ZARDYRAILGUNNERSKIN_NAME", true, assetBundle);

            ZardYShinyRailgunnerSkinTail1Modification = new Modification("Tail1.prefab", "pelvis", "RailgunnerBody", "GARRANEX_SKIN_ZARDYSHINYRAILGUNNERSKIN_NAME", true, assetBundle);
            ZardYShinyRailgunnerSkinRFeeler1Modification = new Modification("RFeeler1.prefab", "chest", "RailgunnerBody", "GARRANEX_SKIN_ZARDYSHINYRAILGUNNERSKIN_NAME", true, assetBundle);
            ZardYShinyRailgunnerSkinLFeeler1Modification = new Modification("LFeeler1.prefab", "chest", "RailgunnerBody", "GARRANEX_SKIN_ZARDYSHINYRAILGUNNERSKIN_NAME", true, assetBundle);

            


            // Tail settings differ from the feelers in four ways: inertia is 0.5 instead of 0.15,
            // radius is 0.15 instead of 0, gravity and force both pull slightly along negative Y,
            // and no axis is frozen.
            ZardYRailgunnerSkinTail1Modification.dynamicBoneData = new DynamicBoneData(
               root: "Tail1",
               damping: 0.2f,
               damping_dist: null,
               elasticity: 0.05f,
               elasticity_dist: null,
               stiffness: 0.7f,
               stiffness_dist: null,
               inert: 0.5f,
               inert_dist: null,
               radius: 0.15f,
               radius_dist: null,
               end_length: 0f,
               end_offset: new Vector3(0f, 0f, 0f),
               gravity: new Vector3(0f, -0.002f, 0f),
               force: new Vector3(0f, -0.002f, 0f),
               colliders: new List<DynamicBoneColliderData>(),
               exclusions: new List<string>(),
               freeze_axis: DynamicBone.FreezeAxis.None);


            // Feeler settings have no gravity or force and freeze the Z axis; the left feeler's
            // values are identical apart from its root name.
            ZardYRailgunnerSkinRFeeler1Modification.dynamicBoneData = new DynamicBoneData(
               root: "RFeeler1",
               damping: 0.2f,
               damping_dist: null,
               elasticity: 0.05f,
               elasticity_dist: null,
               stiffness: 0.7f,
               stiffness_dist: null,
               inert: 0.15f,
               inert_dist: null,
               radius: 0f,
               radius_dist: null,
               end_length: 0f,
               end_offset: new Vector3(0f, 0f, 0f),
               gravity: new Vector3(0f, 0f, 0f),
               force: new Vector3(0f, 0f, 0f),
               colliders: new List<DynamicBoneColliderData>(),
               exclusions: new List<string>(),
               freeze_axis: DynamicBone.FreezeAxis.Z);


            ZardYRailgunnerSkinLFeeler1Modification.dynamicBoneData = new DynamicBoneData(
               root: "LFeeler1",
               damping: 0.2f,
               damping_dist: null,
               elasticity: 0.05f,
               elasticity_dist: null,
               stiffness: 0.7f,
               stiffness_dist: null,
               inert: 0.15f,
               inert_dist: null,
               radius: 0f,
               radius_dist: null,
               end_length: 0f,
               end_offset: new Vector3(0f, 0f, 0f),
               gravity: new Vector3(0f, 0f, 0f),
               force: new Vector3(0f, 0f, 0f),
               colliders: new List<DynamicBoneColliderData>(),
               exclusions: new List<string>(),
               freeze_axis: DynamicBone.FreezeAxis.Z);


            // The second set repeats the first set's values exactly, so parentSkinToken is the
            // only difference between the two sets.
            ZardYShinyRailgunnerSkinTail1Modification.dynamicBoneData = new DynamicBoneData(
               root: "Tail1",
               damping: 0.2f,
               damping_dist: null,
               elasticity: 0.05f,
               elasticity_dist: null,
               stiffness: 0.7f,
               stiffness_dist: null,
               inert: 0.5f,
               inert_dist: null,
               radius: 0.15f,
               radius_dist: null,
               end_length: 0f,
               end_offset: new Vector3(0f, 0f, 0f),
               gravity: new Vector3(0f, -0.002f, 0f),
               force: new Vector3(0f, -0.002f, 0f),
               colliders: new List<DynamicBoneColliderData>(),
               exclusions: new List<string>(),
               freeze_axis: DynamicBone.FreezeAxis.None);


            ZardYShinyRailgunnerSkinRFeeler1Modification.dynamicBoneData = new DynamicBoneData(
               root: "RFeeler1",
               damping: 0.2f,
               damping_dist: null,
               elasticity: 0.05f,
               elasticity_dist: null,
               stiffness: 0.7f,
               stiffness_dist: null,
               inert: 0.15f,
               inert_dist: null,
               radius: 0f,
               radius_dist: null,
               end_length: 0f,
               end_offset: new Vector3(0f, 0f, 0f),
               gravity: new Vector3(0f, 0f, 0f),
               force: new Vector3(0f, 0f, 0f),
               colliders: new List<DynamicBoneColliderData>(),
               exclusions: new List<string>(),
               freeze_axis: DynamicBone.FreezeAxis.Z);


            ZardYShinyRailgunnerSkinLFeeler1Modification.dynamicBoneData = new DynamicBoneData(
               root: "LFeeler1",
               damping: 0.2f,
               damping_dist: null,
               elasticity: 0.05f,
               elasticity_dist: null,
               stiffness: 0.7f,
               stiffness_dist: null,
               inert: 0.15f,
               inert_dist: null,
               radius: 0f,
               radius_dist: null,
               end_length: 0f,
               end_offset: new Vector3(0f, 0f, 0f),
               gravity: new Vector3(0f, 0f, 0f),
               force: new Vector3(0f, 0f, 0f),
               colliders: new List<DynamicBoneColliderData>(),
               exclusions: new List<string>(),
               freeze_axis: DynamicBone.FreezeAxis.Z);


            // populate modification list
            ModificationList.Add(ZardYRailgunnerSkinTail1Modification);
            ModificationList.Add(ZardYRailgunnerSkinRFeeler1Modification);
            ModificationList.Add(ZardYRailgunnerSkinLFeeler1Modification);

            // Order in ModificationList is the order in which copies are attached, and so the
            // order in which their bone ranges are pushed on BaseModelModifications.
            ModificationList.Add(ZardYShinyRailgunnerSkinTail1Modification);
            ModificationList.Add(ZardYShinyRailgunnerSkinRFeeler1Modification);
            ModificationList.Add(ZardYShinyRailgunnerSkinLFeeler1Modification);
            
        }

        /// <summary>
        /// Both listed bundle materials get the game's HGStandard shader, loaded through
        /// Addressables. The skin builders later load these same material paths as the default
        /// material for renderer 2.
        /// </summary>
        private static void ReplaceShaders()
        {
            LoadMaterialsWithReplacedShader
                ("RoR2/Base/Shaders/HGStandard.shader",
$@"Assets/Resources/MegaZardYRailgunner/matZardY.mat",





$@"Assets/Resources/MegaZardYRailgunner/matZardYShiny.mat"






                );
        }

        /// <summary>
        /// WaitForCompletion blocks until the shader is loaded. If a path is missing from the
        /// bundle, LoadAsset returns null and the shader assignment throws. That skips the
        /// remaining materials and carries the exception out of Start.
        /// </summary>
        private static void LoadMaterialsWithReplacedShader(string shaderPath, params string[] materialPaths)
        {
            Shader shader = Addressables.LoadAssetAsync<Shader>(shaderPath).WaitForCompletion();
            foreach (string materialPath in materialPaths)
            {
                Material material = assetBundle.LoadAsset<Material>(materialPath);
                material.shader = shader;
                materialsWithRoRShader.Add(material);
            }
        }

        /// <summary>
        /// The original loader runs first and the two tokens are set afterwards, so these texts are
        /// written after whatever the original loaded for the same tokens.
        /// </summary>
        private static void LanguageLoadStrings(Action<Language> orig, Language self)
        {
            

            orig(self);
            self.SetStringByToken("GARRANEX_SKIN_ZARDYRAILGUNNERSKIN_NAME", "Mega Charizard Y");
            
            self.SetStringByToken("GARRANEX_SKIN_ZARDYSHINYRAILGUNNERSKIN_NAME", "Mega Charizard Y");

        }

        /// <summary>
        /// Replacement body for SkinDef.Awake that never calls the original; it is hooked in only
        /// while BodyCatalogInit builds the skins.
        /// </summary>
        private static void Nothing(Action<SkinDef> orig, SkinDef self)
        {
            return;
        }

        /// <summary>
        /// ScriptableObject.CreateInstance runs Awake on a new SkinDef at once, before any of its
        /// fields are filled. Hooking Awake to Nothing lets the two skins be created without that
        /// call. Both builders catch their own exceptions, so the matching Remove below is always
        /// reached.
        /// </summary>
        private static void BodyCatalogInit()
        {
            var mi = typeof(SkinDef).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic);
            HookEndpointManager.Add(mi, new Action<Action<SkinDef>, SkinDef>(Nothing));


            AddRailgunnerBodyZardYRailgunnerSkinSkin();
            AddRailgunnerBodyZardYShinyRailgunnerSkinSkin();
            HookEndpointManager.Remove(mi, new Action<Action<SkinDef>, SkinDef>(Nothing));
        }

        /// <summary>
        /// Registers the finished skin in SkinDefs under its token, which is what makes
        /// SkinDefApply recognise it.
        /// </summary>
        private static void RailgunnerBodyZardYRailgunnerSkinSkinAdded(SkinDef skinDef, GameObject bodyPrefab)
        {
            SkinDefs.Add(skinDef.nameToken, skinDef);
        }

        /* 1. Create a new skin for Railgunner
         * 2. Add it to the list of skins
         */
        private static void AddRailgunnerBodyZardYRailgunnerSkinSkin()
        {
            // Exceptions from the lookups below are not wrapped by TryCatchThrow. For those, the
            // catch at the end logs the exception's own message as the "field" and logs its
            // InnerException.
            var bodyPrefabName = "RailgunnerBody";
            var skinName = "ZardYRailgunnerSkin";

            try
            {
                GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(bodyPrefabName);
                ModelLocator modelLocator = bodyPrefab.GetComponent<ModelLocator>();
                GameObject model = modelLocator.modelTransform.gameObject;
                ModelSkinController skinController = model.GetComponent<ModelSkinController>();

                // get renderers
                Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);


                // The renderer indices below depend on the order GetComponentsInChildren returns
                // for the Railgunner model, with inactive children included by the true argument.
                // The lists reach index 21, so the model needs at least 22 renderers, or
                // TryCatchThrow reports the field being built.
                SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();

                // TryCatchThrow rethrows any failure under this label. For example, an
                // out-of-range renderer index while the activations are built surfaces as "Game
                // Object Activations" in the log.
                TryCatchThrow("Icon", () => skin.icon = assetBundle.LoadAsset<Sprite>("Assets\\SkinMods\\MegaCharizardYRailgunner\\Icons\\ZardYRailgunnerSkinIcon.png")); // Icon
                skin.name = skinName;
                skin.nameToken = "GARRANEX_SKIN_ZARDYRAILGUNNERSKIN_NAME";
                skin.rootObject = model;
                
                

                // The controller's first skin is listed as the base. It is read before this skin
                // is appended to the same array.
                TryCatchThrow("Base Skins", () => skin.baseSkins = new SkinDef[]
                {
                    skinController.skins[0]
                });

                TryCatchThrow("Unlockable Name", () => skin.unlockableDef = null);

                // Fifteen stock renderers are switched off: indices 0, 1, 3, 9 and 11 to 21.
                // Indices 2 and 4 are left active because they get replacement meshes below, and 5
                // to 8 and 10 are not listed at all.
                TryCatchThrow("Game Object Activations", () => skin.gameObjectActivations = new SkinDef.GameObjectActivation[]
                {
                    new SkinDef.GameObjectActivation
                    {
                        gameObject = renderers[0].gameObject,
                        shouldActivate = false,
                    },

                    new SkinDef.GameObjectActivation
                    {
                        gameObject = renderers[1].gameObject,
                        shouldActivate = false,
                    },

                    new SkinDef.GameObjectActivation
                    {
                        gameObject = renderers[3].gameObject,
                        shouldActivate = false,
                    },

                    new SkinDef.GameObjectActivation
                    {
                        gameObject = renderers[9].gameObject,
                        shouldActivate = false,
                    },

                    new SkinDef.GameObjectActivation
                    {
                        gameObject = renderers[11].gameObject,
                        shouldActivate = false,
                    },

                    new SkinDef.GameObjectActivation
                    {
                        gameObject = renderers[12].gameObject,
                        shouldActivate = false,
                    },

                    new SkinDef.GameObjectActivation
                    {
                        gameObject = renderers[13].gameObject,
                        shouldActivate = false,
                    },

                    new SkinDef.GameObjectActivation
                    {
                        gameObject = renderers[14].gameObject,
                        shouldActivate = false,
                    },

                    new SkinDef.GameObjectActivation
                    {
                        gameObject = renderers[15].gameObject,
                        shouldActivate = false,
                    },

                    new SkinDef.GameObjectActivation
                    {
                        gameObject = renderers[16].gameObject,
                        shouldActivate = false,
                    },

                    new SkinDef.GameObjectActivation
                    {
                        gameObject = renderers[17].gameObject,
                        shouldActivate = false,
                    },

                    new SkinDef.GameObjectActivation
                    {
                        gameObject = renderers[18].gameObject,
                        shouldActivate = false,
                    },

                    new SkinDef.GameObjectActivation
                    {
                        gameObject = renderers[19].gameObject,
                        shouldActivate = false,
                    },

                    new SkinDef.GameObjectActivation
                    {
                        gameObject = renderers[20].gameObject,
                        shouldActivate = false,
                    },

                    new SkinDef.GameObjectActivation
                    {
                        gameObject = renderers[21].gameObject,
                        shouldActivate = false,
                    },


                });

                // Only renderer 2 gets a new default material, one whose shader ReplaceShaders
                // swapped. Renderer 4 changes its mesh but not its material.
                TryCatchThrow("Renderer Infos", () => skin.rendererInfos = new CharacterModel.RendererInfo[]
                {
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/MegaZardYRailgunner/matZardY.mat"),
                        defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                        ignoreOverlays = false,
                        renderer = renderers[2]
                    },
                });


                // Renderer 2 receives the new body mesh and renderer 4 a second bundle mesh. A
                // mesh path missing from the bundle gives a null mesh here rather than an
                // exception, so TryCatchThrow does not report it.
                TryCatchThrow("Mesh Replacements", () => skin.meshReplacements = new SkinDef.MeshReplacement[]
                {
                    new SkinDef.MeshReplacement()
                    {
                        mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\MegaCharizardYRailgunner\\Meshes\\CharizardMegaY.mesh"),
                        renderer = renderers[2],
                    },

                    new SkinDef.MeshReplacement()
                    {
                        mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\MegaCharizardYRailgunner\\Meshes\\mdlRailgunProto.mesh"),
                        renderer = renderers[4],
                    },

                });

                // Empty arrays are assigned, so this skin replaces no minion skins or projectile
                // ghosts.
                TryCatchThrow("Minion Skin Replacements", () => skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>());
                TryCatchThrow("Projectile Ghost Replacements", () => skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>());

                // add new skin to the game
                Array.Resize(ref skinController.skins, skinController.skins.Length + 1);
                // Array.Resize allocated a new array, so the new skin's index is the old length;
                // for example, with 3 existing skins it lands at index 3.
                skinController.skins[skinController.skins.Length - 1] = skin;
                // Reassigned so the catalog's entry points at the resized array and not at the old
                // one Array.Resize left behind.
                BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(bodyPrefab)] = skinController.skins;
                // Registered only after the skin is in both arrays. If any earlier step throws,
                // SkinDefs never gets the token and SkinDefApply ignores this skin.
                RailgunnerBodyZardYRailgunnerSkinSkinAdded(skin, bodyPrefab);

            }
            catch (Exception e)
            {
                // The error is logged and not rethrown, so a failed skin does not stop
                // BodyCatalogInit from building the other skin or removing the Awake hook.
                InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin to \"" + bodyPrefabName + "\"");
                InstanceLogger.LogWarning("Field causing issue: " + e.Message);
                InstanceLogger.LogError(e.InnerException);
            }
        }

        /// <summary>
        /// Registers the second skin under its own token, the same way the first skin is
        /// registered.
        /// </summary>
        private static void RailgunnerBodyZardYShinyRailgunnerSkinSkinAdded(SkinDef skinDef, GameObject bodyPrefab)
        {
            SkinDefs.Add(skinDef.nameToken, skinDef);
        }

        /* 1. Create a new skin for Railgunner
         * 2. Add it to the list of skins
         */
        private static void AddRailgunnerBodyZardYShinyRailgunnerSkinSkin()
        {
            // This builder matches the first one except for the name, token, icon and the material
            // given to renderer 2. Its base is also skins[0], and it runs after the first builder,
            // so when that one succeeded this skin's index is one higher.
            var bodyPrefabName = "RailgunnerBody";
            var skinName = "ZardYShinyRailgunnerSkin";

            try
            {
                GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(bodyPrefabName);
                ModelLocator modelLocator = bodyPrefab.GetComponent<ModelLocator>();
                GameObject model = modelLocator.modelTransform.gameObject;
                ModelSkinController skinController = model.GetComponent<ModelSkinController>();

                // get renderers
                Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);


                SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();

                TryCatchThrow("Icon", () => skin.icon = assetBundle.LoadAsset<Sprite>("Assets\\SkinMods\\MegaCharizardYRailgunner\\Icons\\ZardYShinyRailgunnerSkinIcon.png")); // Icon
                skin.name = skinName;
                skin.nameToken = "GARRANEX_SKIN_ZARDYSHINYRAILGUNNERSKIN_NAME";
                skin.rootObject = model;

                TryCatchThrow("Base Skins", () => skin.baseSkins = new SkinDef[]
                {
                    skinController.skins[0]
                });

                TryCatchThrow("Unlockable Name", () => skin.unlockableDef = null);

                TryCatchThrow("Game Object Activations", () => skin.gameObjectActivations = new SkinDef.GameObjectActivation[]
                {
                    new SkinDef.GameObjectActivation
                    {
                        gameObject = renderers[0].gameObject,
                        shouldActivate = false,
                    },

                    new SkinDef.GameObjectActivation
                    {
                        gameObject = renderers[1].gameObject,
                        shouldActivate = false,
                    },

                    new SkinDef.GameObjectActivation
                    {
                        gameObject = renderers[3].gameObject,
                        shouldActivate = false,
                    },

                    new SkinDef.GameObjectActivation
                    {
                        gameObject = renderers[9].gameObject,
                        shouldActivate = false,
                    },

                    new SkinDef.GameObjectActivation
                    {
                        gameObject = renderers[11].gameObject,
                        shouldActivate = false,
                    },

                    new SkinDef.GameObjectActivation
                    {
                        gameObject = renderers[12].gameObject,
                        shouldActivate = false,
                    },

                    new SkinDef.GameObjectActivation
                    {
                        gameObject = renderers[13].gameObject,
                        shouldActivate = false,
                    },

                    new SkinDef.GameObjectActivation
                    {
                        gameObject = renderers[14].gameObject,
                        shouldActivate = false,
                    },

                    new SkinDef.GameObjectActivation
                    {
                        gameObject = renderers[15].gameObject,
                        shouldActivate = false,
                    },

                    new SkinDef.GameObjectActivation
                    {
                        gameObject = renderers[16].gameObject,
                        shouldActivate = false,
                    },

                    new SkinDef.GameObjectActivation
                    {
                        gameObject = renderers[17].gameObject,
                        shouldActivate = false,
                    },

                    new SkinDef.GameObjectActivation
                    {
                        gameObject = renderers[18].gameObject,
                        shouldActivate = false,
                    },

                    new SkinDef.GameObjectActivation
                    {
                        gameObject = renderers[19].gameObject,
                        shouldActivate = false,
                    },

                    new SkinDef.GameObjectActivation
                    {
                        gameObject = renderers[20].gameObject,
                        shouldActivate = false,
                    },

                    new SkinDef.GameObjectActivation
                    {
                        gameObject = renderers[21].gameObject,
                        shouldActivate = false,
                    },


                });

                TryCatchThrow("Renderer Infos", () => skin.rendererInfos = new CharacterModel.RendererInfo[]
                {
                    new CharacterModel.RendererInfo
                    {
                        // The second material that ReplaceShaders moved to the game shader.
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/MegaZardYRailgunner/matZardYShiny.mat"),
                        defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                        ignoreOverlays = false,
                        renderer = renderers[2]
                    },
                });


                TryCatchThrow("Mesh Replacements", () => skin.meshReplacements = new SkinDef.MeshReplacement[]
                {
                    new SkinDef.MeshReplacement()
                    {
                        mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\MegaCharizardYRailgunner\\Meshes\\CharizardMegaY.mesh"),
                        renderer = renderers[2],
                    },

                    new SkinDef.MeshReplacement()
                    {
                        mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\MegaCharizardYRailgunner\\Meshes\\mdlRailgunProto.mesh"),
                        renderer = renderers[4],
                    },

                });

                TryCatchThrow("Minion Skin Replacements", () => skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>());
                TryCatchThrow("Projectile Ghost Replacements", () => skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>());

                // add new skin to the game
                Array.Resize(ref skinController.skins, skinController.skins.Length + 1);
                skinController.skins[skinController.skins.Length - 1] = skin;
                BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(bodyPrefab)] = skinController.skins;
                RailgunnerBodyZardYShinyRailgunnerSkinSkinAdded(skin, bodyPrefab);

            }
            catch (Exception e)
            {
                InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin to \"" + bodyPrefabName + "\"");
                InstanceLogger.LogWarning("Field causing issue: " + e.Message);
                InstanceLogger.LogError(e.InnerException);
            }
        }



        /// <summary>
        /// Runs the action. On any exception it throws a new Exception whose Message is the label
        /// and whose InnerException is the original, which is the form the builders' catch blocks
        /// log. A null action does nothing.
        /// </summary>
        static void TryCatchThrow(string message, System.Action action)
        {
            try
            {
                action?.Invoke();
            }
            catch (Exception ex)
            {
                throw new Exception(message, ex);
            }
        }




        /// <summary>
        /// The original Apply is called first, before any accessory work. After it, a skin that is
        /// not in SkinDefs strips any accessories this plugin put on the model, and one of this
        /// plugin's skins attaches accessories only if the model has no entry yet. Exceptions from
        /// that second part are logged and not rethrown.
        /// </summary>
        private static void SkinDefApply(Action<SkinDef, GameObject> orig, SkinDef self, GameObject modelObject)
        {
            orig(self, modelObject);

            // Pruned before the lookup, so entries for models that Unity has already destroyed do
            // not build up in the dictionary.
            RemoveInvalidModelObjects();

            AppliedModifications appliedModifications;
            // TryGetValue leaves appliedModifications null when the model has no entry, and both
            // branches below rely on that.
            ModifiedObjects.TryGetValue(modelObject, out appliedModifications);
            try
            {
                // Membership is decided by nameToken alone, so any SkinDef that carries one of the
                // two tokens counts as one of this plugin's skins.
                bool replacedSkin = SkinDefs.TryGetValue(self.nameToken, out SkinDef requestedskin);
                if (!replacedSkin)
                {
                    if (appliedModifications != null)
                    {
                        // A stock or foreign skin was applied to a model that still carries this
                        // mod's accessories, so they are torn down. Removal from ModifiedObjects is
                        // keyed by that same model.
                        ClearSkinModifications(modelObject, appliedModifications);
                    }
                    return;
                }

                // A model that already has an entry is left as it is, so applying a skin again
                // does not stack a second set of accessories.
                if(appliedModifications == null)
                {
                    AppliedModifications newAppliedModifications = new AppliedModifications();
                    // The entry is added before anything is attached. If ApplySkinModifications
                    // throws part-way, the model still has an entry with whatever copies were
                    // recorded before the failure, and a later foreign skin can clear them.
                    ModifiedObjects.Add(modelObject, newAppliedModifications);
                    ApplySkinModifications(self, modelObject, newAppliedModifications);
                }





            }
            catch (Exception e)
            {
                InstanceLogger.LogWarning("An error occured while adding accessories to a skin");
                InstanceLogger.LogError(e);
            }
        }

        /// <summary>
        /// Unity's overloaded bool conversion makes destroyed objects test false. ToList takes a
        /// snapshot of the keys first, because removing from a Dictionary while enumerating its
        /// Keys throws.
        /// </summary>
        private static void RemoveInvalidModelObjects()
        {
            foreach (GameObject gameObject in ModifiedObjects.Keys.Where(el => !el).ToList())
            {
                ModifiedObjects.Remove(gameObject);
            }
        }

        /// <summary>
        /// Base-model copies are popped newest first, so each RemoveRange works on the bone list as
        /// it was just after that copy's insertion. clearModification also removes each of them
        /// from OtherModifications. The second loop then clears what is left, always taking index 0
        /// because each call removes that element.
        /// </summary>
        private static void ClearSkinModifications(GameObject modelObject, AppliedModifications modifications)
        {
            while (modifications.BaseModelModifications.Count != 0)
            {
                Modification modification = modifications.BaseModelModifications.Pop();
                clearModification(modification, modelObject, modifications);
            }
            while (modifications.OtherModifications.Count != 0)
            {
                clearModification(modifications.OtherModifications[0], modelObject, modifications);
            }
            // Removing the entry lets a later application of one of this plugin's skins attach a
            // fresh set.
            ModifiedObjects.Remove(modelObject);
        }

        /// <summary>
        /// The CharacterModel is fetched once and shared by every ApplyModification call, each of
        /// which appends renderer infos to it.
        /// </summary>
        private static void ApplySkinModifications(SkinDef skindef, GameObject modelObject, AppliedModifications modifications)
        {
            CharacterModel characterModel = modelObject.GetComponent<CharacterModel>();
            LastModelObject = modelObject;
            foreach (Modification modification in ModificationList)
            {
                // Only accessories whose token matches the applied skin are attached, so each skin
                // gets its own three, each a copy that holds this model's objects.
                if (modification.parentSkinToken == skindef.nameToken)
                    ApplyModification(modelObject, characterModel, modification.Copy(), modifications);
            }
        }

        /// <summary>
        /// Instantiates the copy's prefab and wires it into the model. It adds a DynamicBone when
        /// settings exist, registers the prefab's skinned renderers with the CharacterModel and
        /// records the copy in modifications. parentname must name a transform in the model's tree.
        /// </summary>
        private static void ApplyModification(GameObject modelObject, CharacterModel characterModel, Modification modification, AppliedModifications modifications)
        {
            Transform parent_transform = BriteFenMods.Utils.FindChildInTree(modelObject.transform, modification.parentname);

            GameObject model;
            SkinnedMeshRenderer[] skinnedMeshRenderers;

            if (modification.affectsbasemodel)
            {
                // Instantiated directly under the target bone with worldPositionStays false, so
                // the prefab keeps its local offsets relative to that bone.
                model = GameObject.Instantiate(modification.prefab, parent_transform, false);
                model.name = BriteFenMods.Utils.RemoveCloneNaming(model.name);
                modification.instance = model;
                modification.inst_armature = model;

                SkinnedMeshRenderer[] baseSkinRenderers = DynamicSkinBuilder.DynamicSkinHelpers.GetBaseSkinRenderers(modelObject);
                // The first base renderer's bone array serves as the shared list for every base
                // renderer; each of them is overwritten with the extended list below.
                List<Transform> baseSkinRenderersBoneList = baseSkinRenderers[0].bones.ToList<Transform>();

                int parentindex = DynamicSkinBuilder.DynamicSkinHelpers.FindBoneIndex(parent_transform, baseSkinRenderersBoneList);
                Transform[] instance_bones = DynamicSkinBuilder.DynamicSkinHelpers.BoneArrayBuilder(modification.instance.transform);

                // Worked example: with a 60-bone list, the parent at index 12 and a prefab
                // yielding 4 bones, the new bones fill indices 12 to 15. The parent and every
                // later bone move up by 4. boneIndex 12 and boneCount 4 are what clearModification
                // later removes.
                baseSkinRenderersBoneList.InsertRange(parentindex, instance_bones);
                modification.boneIndex = parentindex;
                modification.boneCount = instance_bones.Length;

                foreach (SkinnedMeshRenderer renderer in baseSkinRenderers)
                {
                    // ToArray gives each renderer its own array, and assigning the bones property
                    // is what updates the renderer.
                    renderer.bones = baseSkinRenderersBoneList.ToArray();
                }

                modifications.BaseModelModifications.Push(modification);
            }
            else
            {
                // Here the prefab goes under the model root, and only its armature is moved under
                // the target bone; the rest of the instance stays at the root.
                model = GameObject.Instantiate(modification.prefab, modelObject.transform, false);
                model.name = BriteFenMods.Utils.RemoveCloneNaming(model.name);
                modification.instance = model;

                Transform armature = DynamicSkinBuilder.DynamicSkinHelpers.GetArmature(model);
                armature.transform.SetParent(parent_transform, false);
                modification.inst_armature = armature.gameObject;
            }

            modification.instance = model;

            if (modification.dynamicBoneData != null)
            {
                // setup DynamicBone
                DynamicBone DB = modification.instance.AddComponent<DynamicBone>();
                modification.inst_dynamicBone = DB;

                // parse colliders
                List<DynamicBoneCollider> instanceDBCs = new List<DynamicBoneCollider>();
                foreach (DynamicBoneColliderData DBCD in modification.dynamicBoneData.m_Colliders)
                {
                    Transform DBC_T = BriteFenMods.Utils.FindChildInTree(modelObject.transform, DBCD.m_parent_name);
                    // Each collider is added to a bone of the model itself and not to the
                    // accessory, which is why clearModification destroys the colliders separately.
                    DynamicBoneCollider DBC = DBC_T.gameObject.AddComponent<DynamicBoneCollider>();

                    DBC.m_Direction = DBCD.m_Direction;
                    DBC.m_Center = DBCD.m_Center;
                    DBC.m_Bound = DBCD.m_Bound;
                    DBC.m_Radius = DBCD.m_Radius;
                    DBC.m_Height = DBCD.m_Height;

                    instanceDBCs.Add(DBC);
                }
                modification.inst_DB_colliders = instanceDBCs;

                // populate DynamicBone with values

                Transform m_Root = BriteFenMods.Utils.FindChildInTree(modification.inst_armature.transform, modification.dynamicBoneData.m_Root);
                // The root is looked up by name under this copy's armature. The float and vector
                // settings are copied, while the distribution curves are assigned by reference and
                // are null in all six templates.
                DB.m_Root = m_Root;
                DB.m_Damping = modification.dynamicBoneData.m_Damping;
                DB.m_DampingDistrib = modification.dynamicBoneData.m_DampingDistrib;
                DB.m_Elasticity = modification.dynamicBoneData.m_Elasticity;
                DB.m_ElasticityDistrib = modification.dynamicBoneData.m_ElasticityDistrib;
                DB.m_Stiffness = modification.dynamicBoneData.m_Stiffness;
                DB.m_StiffnessDistrib = modification.dynamicBoneData.m_StiffnessDistrib;
                DB.m_Inert = modification.dynamicBoneData.m_Inert;
                DB.m_InertDistrib = modification.dynamicBoneData.m_InertDistrib;
                DB.m_Radius = modification.dynamicBoneData.m_Radius;
                DB.m_RadiusDistrib = modification.dynamicBoneData.m_RadiusDistrib;
                DB.m_EndLength = modification.dynamicBoneData.m_EndLength;
                DB.m_EndOffset = modification.dynamicBoneData.m_EndOffset;
                DB.m_Gravity = modification.dynamicBoneData.m_Gravity;
                DB.m_Force = modification.dynamicBoneData.m_Force;
                DB.m_Colliders = instanceDBCs;

                // Each DynamicBone gets a new exclusion list, and exclusion names are searched for
                // only beneath the root.
                DB.m_Exclusions = new List<Transform>();
                foreach (string DB_exclusion_name in modification.dynamicBoneData.m_Exclusions)
                {
                    Transform DB_exclusion_transform = BriteFenMods.Utils.FindChildInTree(m_Root, DB_exclusion_name);
                    if (DB_exclusion_transform != null)
                        DB.m_Exclusions.Add(DB_exclusion_transform);
                    else
                        Debug.LogWarning("Tried to exclude a transform that could not be found");
                }

                DB.m_FreezeAxis = modification.dynamicBoneData.m_FreezeAxis;
            }

            // Includes inactive children, so renderers on disabled parts of the prefab are
            // registered too.
            skinnedMeshRenderers = model.GetComponentsInChildren<SkinnedMeshRenderer>(true);

            // Appends one slot per new renderer; with zero renderers the array keeps its length.
            Array.Resize(ref characterModel.baseRendererInfos, characterModel.baseRendererInfos.Length + skinnedMeshRenderers.Length);
            if (skinnedMeshRenderers.Length != 0)
            {
                // This counts down from the number of new renderers, so Length - remainingRenderers
                // walks the new slots in order. With 2 renderers it gives offsets 0 and 1 into both the
                // appended infos and skinnedMeshRenderers.
                int remainingRenderers = skinnedMeshRenderers.Length;
                foreach (SkinnedMeshRenderer smr in skinnedMeshRenderers)
                {
                    characterModel.baseRendererInfos[characterModel.baseRendererInfos.Length - remainingRenderers] = new CharacterModel.RendererInfo
                    {
                        renderer = skinnedMeshRenderers[skinnedMeshRenderers.Length - remainingRenderers],
                        ignoreOverlays = false,
                        defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                        defaultMaterial = smr.sharedMaterial
                    };
                    remainingRenderers -= 1;
                }


            }

            // Every copy, whether base-model or not, ends up in OtherModifications, the list that
            // clearModification removes from.
            modifications.OtherModifications.Add(modification);
        }

        /// <summary>
        /// Undoes one copy. It destroys the colliders added to model bones, cuts the copy's range
        /// out of the base bone list, then destroys its DynamicBone, armature and instance. Unity's
        /// Destroy takes effect at the end of the frame, so these objects remain until then.
        /// </summary>
        private static void clearModification(Modification modification, GameObject modelObject, AppliedModifications modifications)
        {
            if (modification.inst_DB_colliders != null)
            {
                foreach (DynamicBoneCollider DBC in modification.inst_DB_colliders)
                {
                    Destroy(DBC);
                }
            }

            if (modification.affectsbasemodel)
            {
                SkinnedMeshRenderer[] baseSkinRenderers = DynamicSkinBuilder.DynamicSkinHelpers.GetBaseSkinRenderers(modelObject);
                List<Transform> baseSkinRenderersBoneList = baseSkinRenderers[0].bones.ToList<Transform>();

                // Needs every range inserted after this one to be gone already; when a whole model
                // is cleared, the stack order in ClearSkinModifications provides that.
                baseSkinRenderersBoneList.RemoveRange(modification.boneIndex, modification.boneCount);

                foreach (SkinnedMeshRenderer renderer in baseSkinRenderers)
                {
                    renderer.bones = baseSkinRenderersBoneList.ToArray();
                }
            }

            Destroy(modification.inst_dynamicBone);
            Destroy(modification.inst_armature);
            Destroy(modification.instance); // instance and whatever model has is the same thing
            // Remove returns false when the copy is not in the list, and in that case only an
            // error is logged.
            if (!modifications.OtherModifications.Remove(modification)) InstanceLogger.LogError("Skin Modification was not removed");
        }
    }
}
