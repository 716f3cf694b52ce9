using System.Collections.Generic;

/// <summary>
/// A map that AStar can search: its size, and the cells reachable in one move from a cell.
/// </summary>
public abstract class PathfindingMap {
    public readonly int width;
    public readonly int height;

    protected PathfindingMap(int width, int height) {
        this.width = width;
        this.height = height;
    }

    /// <summary>
    /// The free cells one move of step cells away from node.
    /// </summary>
    internal abstract IEnumerable<MapNode> GetNeighbours(MapNode node, int step);
}
