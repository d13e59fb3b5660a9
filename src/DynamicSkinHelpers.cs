using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DynamicSkinBuilder
{
    public static class DynamicSkinHelpers
    {
        /// <summary>
        /// The stock body's own skinned renderers. Accessories hang on the body's bones, so a renderer
        /// that sits under any bone of the model belongs to an accessory and is left out.
        /// </summary>
        public static SkinnedMeshRenderer[] GetBaseSkinRenderers(GameObject model)
        {
            SkinnedMeshRenderer[] renderers = model.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            var bones = new HashSet<Transform>(renderers.SelectMany(renderer => renderer.bones));
            return renderers.Where(renderer => !HasAncestorIn(renderer.transform, bones)).ToArray();
        }

        private static bool HasAncestorIn(Transform transform, HashSet<Transform> ancestors)
        {
            for (Transform ancestor = transform.parent; ancestor != null; ancestor = ancestor.parent)
            {
                if (ancestors.Contains(ancestor))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The bone's position in the list, where an accessory's bones are spliced in; -1 when the bone
        /// is not there.
        /// </summary>
        public static int FindBoneIndex(Transform bone, List<Transform> bones)
        {
            return bones.IndexOf(bone);
        }

        /// <summary>
        /// An accessory's bones: the root and every transform under it, depth first.
        /// </summary>
        public static Transform[] BoneArrayBuilder(Transform root)
        {
            var bones = new List<Transform> { root };
            for (int i = 0; i < root.childCount; i++)
            {
                bones.AddRange(BoneArrayBuilder(root.GetChild(i)));
            }
            return bones.ToArray();
        }

        /// <summary>
        /// The transform directly under a separate accessory's instance that holds the bones of its
        /// skinned renderer.
        /// </summary>
        public static Transform GetArmature(GameObject instance)
        {
            Transform armature = instance.GetComponentsInChildren<SkinnedMeshRenderer>(true)[0].bones[0];
            while (armature.parent != instance.transform)
            {
                armature = armature.parent;
            }
            return armature;
        }
    }
}
