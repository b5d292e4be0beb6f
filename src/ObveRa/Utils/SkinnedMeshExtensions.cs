using UnityEngine;

namespace ObveRa.Utils
{
    public static class SkinnedMeshExtensions
    {
        /// <summary>
        /// Sets the root bone and bone list of this SkinnedMeshRenderer to match the target's skeleton.
        /// </summary>
        public static void AttachToSkeleton(this SkinnedMeshRenderer mesh, SkinnedMeshRenderer target)
        {
            if (mesh == null || target == null)
            {
                GameLogger.Error("AttachToSkeleton: mesh or target null!", nameof(SkinnedMeshExtensions));
                return;
            }

            // The bone array is taken as it stands, so the mesh must be bound to the same bones in
            // the same order as target.
            mesh.rootBone = target.rootBone;
            mesh.bones = target.bones;
        }
    }
}
