using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A width x height grid of cells, moving in eight directions. A diagonal move needs both cells
/// beside it free, so paths do not cut the corners of obstacles.
/// </summary>
public class PathfindingGridMap : PathfindingMap {
    private readonly MapNode[,] nodes;

    public PathfindingGridMap(int w, int h) : base(Math.Max(w, 0), Math.Max(h, 0)) {
        nodes = new MapNode[width, height];
        for (int x = 0; x < width; x++) {
            for (int y = 0; y < height; y++) {
                nodes[x, y] = new MapNode(x, y);
            }
        }
    }

    /// <summary>
    /// The cell holding the point (x, y) in grid units; points outside the grid give the nearest
    /// border cell, and an empty grid gives null.
    /// </summary>
    public MapNode GetNode(float x, float y) {
        if (width == 0 || height == 0) return null;
        int ix = Math.Clamp(Mathf.FloorToInt(x), 0, width - 1);
        int iy = Math.Clamp(Mathf.FloorToInt(y), 0, height - 1);
        return nodes[ix, iy];
    }

    internal override IEnumerable<MapNode> GetNeighbours(MapNode node, int step) {
        for (int dx = -1; dx <= 1; dx++) {
            for (int dy = -1; dy <= 1; dy++) {
                if (dx == 0 && dy == 0) continue;
                if (!IsFree(node.x + dx * step, node.y + dy * step)) continue;
                if (dx != 0 && dy != 0 && (!IsFree(node.x + dx * step, node.y) || !IsFree(node.x, node.y + dy * step))) continue;
                yield return nodes[node.x + dx * step, node.y + dy * step];
            }
        }
    }

    bool IsFree(int x, int y) {
        return x >= 0 && y >= 0 && x < width && y < height && !nodes[x, y].isObstacle;
    }
}
