using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A* shortest path search over a PathfindingMap, run as a coroutine so a long search is spread
/// over several frames.
/// </summary>
public static class AStar {
    /// <summary>Cells expanded before the search waits for the next frame.</summary>
    const int NodesPerFrame = 500;

    /// <summary>
    /// Searches the shortest path from start to end, moving step cells at a time, and hands it
    /// (an ArrayList of MapNode, start first, end last) to callback with owner and map. Nothing is
    /// handed over when end cannot be reached or owner is destroyed during the search.
    /// </summary>
    public static IEnumerator Search(MapNode start, MapNode end, PathfindingMap map, int step, Action<GameObject, ArrayList, PathfindingMap> callback, GameObject owner) {
        if (start == null || end == null || end.isObstacle) yield break;
        if (step < 1) step = 1;

        Dictionary<MapNode, float> cost = new Dictionary<MapNode, float>();
        Dictionary<MapNode, MapNode> cameFrom = new Dictionary<MapNode, MapNode>();
        HashSet<MapNode> closed = new HashSet<MapNode>();
        PriorityQueue<MapNode, float> open = new PriorityQueue<MapNode, float>();

        cost[start] = 0f;
        open.Enqueue(start, Estimate(start, end));
        int expanded = 0;

        while (open.Count > 0) {
            MapNode node = open.Dequeue();
            // A cell can be queued several times; only its first (cheapest) visit counts.
            if (!closed.Add(node)) continue;

            // With steps of more than one cell, landing within a step of end is close enough.
            if (node == end || (Math.Abs(node.x - end.x) < step && Math.Abs(node.y - end.y) < step)) {
                ArrayList path = new ArrayList();
                for (MapNode n = node; n != null; n = cameFrom.ContainsKey(n) ? cameFrom[n] : null) {
                    path.Insert(0, n);
                }
                if (node != end) path.Add(end);
                callback(owner, path, map);
                yield break;
            }

            foreach (MapNode next in map.GetNeighbours(node, step)) {
                if (closed.Contains(next)) continue;
                float newCost = cost[node] + Distance(node, next);
                float known;
                if (cost.TryGetValue(next, out known) && known <= newCost) continue;
                cost[next] = newCost;
                cameFrom[next] = node;
                open.Enqueue(next, newCost + Estimate(next, end));
            }

            expanded++;
            if (expanded % NodesPerFrame == 0) {
                yield return null;
                if (owner == null) yield break;
            }
        }
    }

    /// <summary>Straight-line length of a move between two cells.</summary>
    static float Distance(MapNode a, MapNode b) {
        int dx = a.x - b.x;
        int dy = a.y - b.y;
        return (float)Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// Lower bound of the remaining cost with eight-direction moves (octile distance), so the
    /// path found is a shortest one.
    /// </summary>
    static float Estimate(MapNode a, MapNode b) {
        int dx = Math.Abs(a.x - b.x);
        int dy = Math.Abs(a.y - b.y);
        return Math.Max(dx, dy) + (float)(Math.Sqrt(2) - 1) * Math.Min(dx, dy);
    }
}
