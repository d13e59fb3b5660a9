using UnityEngine;

namespace BriteFenMods
{
    public static class Utils
    {
        /// <summary>
        /// The transform of that name in the tree under the given one, the given one included, depth
        /// first; null when none has it.
        /// </summary>
        public static Transform FindChildInTree(Transform root, string name)
        {
            if (root.name == name)
            {
                return root;
            }
            for (int i = 0; i < root.childCount; i++)
            {
                Transform found = FindChildInTree(root.GetChild(i), name);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        /// <summary>
        /// The name without the "(Clone)" that Instantiate adds.
        /// </summary>
        public static string RemoveCloneNaming(string name)
        {
            return name.Replace("(Clone)", "");
        }
    }
}
