/*
 * Builds hiding spots by walking every path point of the current level, trying the point itself
 * and four points two metres from it along the ground axes, and snapping each onto the nav mesh. A
 * snapped point is kept only if it lies at least Spacing from every spot already kept and at least
 * minDistance from every given player. Without a level generator or path points the list is empty.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;

namespace VashtaNerada
{
    // The current level's hiding spots: floor points at and around the level's path points.
    internal static class SpotFinder
    {
        const float Spacing = 1.5f;
        // where around each path point a shadow may hide, in metres
        static readonly Vector2[] Around = { Vector2.zero, new Vector2(2f, 0f), new Vector2(-2f, 0f), new Vector2(0f, 2f), new Vector2(0f, -2f) };

        public static List<Vector3> Find(List<Vector3> players, float minDistance)
        {
            var spots = new List<Vector3>();
            LevelGenerator gen = LevelGenerator.Instance;
            if (!gen || gen.LevelPathPoints == null) return spots;
            foreach (LevelPoint point in gen.LevelPathPoints)
            {
                if (!point) continue;
                foreach (Vector2 o in Around)
                {
                    Vector3 at = point.transform.position + new Vector3(o.x, 0f, o.y);
                    // With no nav mesh within 1.5 m of the candidate, that candidate is dropped.
                    if (!NavMesh.SamplePosition(at, out NavMeshHit hit, 1.5f, NavMesh.AllAreas)) continue;
                    Vector3 spot = hit.position;
                    // Squared distances are compared, 2.25 for 1.5 m, and the path-point order
                    // decides which of two close candidates survives.
                    if (spots.Any(s => (s - spot).sqrMagnitude < Spacing * Spacing)) continue;
                    // A null player list turns off the distance-from-players check.
                    if (players != null && players.Any(p => Vector3.Distance(p, spot) < minDistance)) continue;
                    spots.Add(spot);
                }
            }
            return spots;
        }
    }
}
