/*
 * Builds a copy of a body that renders only as a shadow and keeps it posed like the body. Create
 * clones the body under an inactive holder, strips it through HuskVisual.Strip, makes all its
 * renderers shadow-only, detaches it, pairs copy and body transforms by child order and only then
 * activates it. Each LateUpdate, Follow puts the root at an offset from the body and copies the
 * local pose of every paired part; once the body is destroyed, the copy destroys itself.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace VashtaNerada
{
    // "A living person has two shadows": a shadow-only copy of a body that follows its place, turn and pose.
    internal class ShadowTwin : MonoBehaviour
    {
        Transform source;
        /// <summary>
        /// side is metres along the body's right, back metres behind it, and yaw degrees of extra
        /// turn about the vertical axis.
        /// </summary>
        float side, back, yaw;
        // each part of the copy with the body's part it copies, walked in the same order
        readonly List<Transform> parts = new List<Transform>();
        readonly List<Transform> bodyParts = new List<Transform>();

        public static ShadowTwin Create(Transform source, float side, float back, float yaw)
        {
            GameObject holder = new GameObject("NeradaTwinHolder");
            holder.SetActive(false);   // nothing on the copy may run before it is stripped
            GameObject go = Object.Instantiate(source.gameObject, holder.transform);
            go.name = "NeradaShadowTwin_" + source.name;
            HuskVisual.Strip(go);
            HuskVisual husk = go.GetComponent<HuskVisual>();
            // DestroyImmediate rather than Destroy, because a deferred destroy would leave the
            // component alive when the copy is activated below, letting it run.
            if (husk) Object.DestroyImmediate(husk);
            // Inactive renderers are included so parts switched on later also cast only a shadow.
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
                r.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
            go.transform.SetParent(null, false);
            // The holder goes only after the copy has been detached, otherwise the copy would be
            // destroyed with it.
            Object.Destroy(holder);

            ShadowTwin twin = go.AddComponent<ShadowTwin>();
            twin.source = source;
            twin.side = side;
            twin.back = back;
            twin.yaw = yaw;
            Pair(go.transform, source, twin.parts, twin.bodyParts);
            // Posing before activation means the first rendered frame already shows the copy in
            // place.
            twin.Follow();
            go.SetActive(true);
            return twin;
        }

        static void Pair(Transform copy, Transform body, List<Transform> into, List<Transform> from)
        {
            // Children are paired by index, depth first; where one side has more children than the
            // other, the extras stay unpaired and are never posed.
            for (int i = 0; i < copy.childCount && i < body.childCount; i++)
            {
                into.Add(copy.GetChild(i));
                from.Add(body.GetChild(i));
                Pair(copy.GetChild(i), body.GetChild(i), into, from);
            }
        }

        /// <summary>
        /// LateUpdate runs after animation has been applied, so the pose copied is the body's pose
        /// for this frame.
        /// </summary>
        void LateUpdate()
        {
            // it goes when the body goes
            if (!source)
            {
                Destroy(gameObject);
                return;
            }
            Follow();
        }

        void Follow()
        {
            // Example: side 0.5 and back 1 put the copy half a metre to the body's right and one
            // metre behind it.
            transform.position = source.position + source.right * side - source.forward * back;
            transform.rotation = Quaternion.Euler(0f, yaw, 0f) * source.rotation;
            // The copy has no parent, so the body's world scale can be set directly as its local
            // scale.
            transform.localScale = source.lossyScale;
            for (int i = 0; i < parts.Count; i++)
            {
                // A part destroyed on either side is skipped, so the rest keep following.
                if (!parts[i] || !bodyParts[i]) continue;
                parts[i].localPosition = bodyParts[i].localPosition;
                parts[i].localRotation = bodyParts[i].localRotation;
                parts[i].localScale = bodyParts[i].localScale;
            }
        }
    }
}
