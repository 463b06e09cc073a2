// Stand-in for the Unity engine's physics queries: box colliders on layers, LayerMask, and rays cast
// against the boxes as they stood at the last sync (the frame's start, or Physics.SyncTransforms).
// Boxes are axis-aligned; a ray starting inside a box doesn't hit it, as in the engine.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Collider : Component
    {
        public bool isTrigger { get; set; }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = new(1f, 1f, 1f);
        internal Vector3 Min, Max;
    }

    public struct RaycastHit
    {
        public float distance { get; internal set; }
        public Vector3 point { get; internal set; }
        public Collider collider { get; internal set; }
    }

    public static class LayerMask
    {
        static readonly string[] Names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI",
            "Player", "Area", "AreaTrigger", "Customization", "IsGroundedChecker", "DeskRender",
        };

        public static int NameToLayer(string name) => Array.IndexOf(Names, name);

        public static int GetMask(params string[] names) =>
            names.Select(NameToLayer).Where(l => l >= 0).Aggregate(0, (mask, l) => mask | 1 << l);
    }

    public static class Physics
    {
        static List<BoxCollider> _boxes = new();

        public static void SyncTransforms()
        {
            _boxes = GameObject.All.SelectMany(g => g.Components.OfType<BoxCollider>()).ToList();
            foreach (var box in _boxes)
            {
                // Unity places center and size in the object's local space, so they follow its
                // rotation and scale; this stub only adds the world position and ignores both.
                var c = box.transform.position + box.center;
                box.Min = c - box.size / 2f;
                box.Max = c + box.size / 2f;
            }
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            var hits = new List<RaycastHit>();
            var d = direction.normalized;
            foreach (var box in _boxes)
            {
                if (box == null || (layerMask & 1 << box.gameObject.layer) == 0) continue;
                // UseGlobal acts as Collide here, while Unity reads Physics.queriesHitTriggers for
                // it, which is true by default.
                if (box.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore) continue;
                if (Enter(origin, d, box.Min, box.Max) is float t && t <= maxDistance)
                    hits.Add(new RaycastHit { distance = t, point = origin + d * t, collider = box });
            }
            return hits.ToArray();
        }

        // Where the ray enters the box (slab test), or null when it misses or starts inside.
        static float? Enter(Vector3 o, Vector3 d, Vector3 min, Vector3 max)
        {
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            foreach (var (oi, di, lo, hi) in new[] { (o.x, d.x, min.x, max.x), (o.y, d.y, min.y, max.y), (o.z, d.z, min.z, max.z) })
            {
                if (MathF.Abs(di) < 1e-8f)
                {
                    if (oi < lo || oi > hi) return null;
                    continue;
                }
                float t1 = (lo - oi) / di, t2 = (hi - oi) / di;
                near = MathF.Max(near, MathF.Min(t1, t2));
                far = MathF.Min(far, MathF.Max(t1, t2));
            }
            return near <= far && near >= 0f ? near : null;
        }
    }
}
