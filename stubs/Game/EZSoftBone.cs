// Stand-in for the EZSoftBone package: a chain of bones that trails behind its parent. Nothing here
// swings them; SetRestState puts each bone back where it was when the component started.
using System.Collections.Generic;
using UnityEngine;

namespace EZhex1991.EZSoftBone
{
    public sealed class EZSoftBone : MonoBehaviour
    {
        readonly Dictionary<Transform, Vector3> _rest = new();

        void Awake()
        {
            foreach (Transform bone in transform) _rest[bone] = bone.localPosition;
        }

        public void SetRestState()
        {
            foreach (Transform bone in transform)
                if (_rest.TryGetValue(bone, out var at)) bone.localPosition = at;
        }
    }
}
