using UnityEngine;

/// <summary>
/// One cell of a pathfinding map. position starts as the cell's grid coordinates; the path's
/// receiver may overwrite it (Player.OnPathFound turns it into a world position).
/// </summary>
public class MapNode {
    public Vector2 position;

    /// <summary>Grid column and row, kept apart from position, which callers may change.</summary>
    internal readonly int x;
    internal readonly int y;

    /// <summary>True for a cell that cannot be walked through.</summary>
    internal bool isObstacle = false;

    internal MapNode(int x, int y) {
        this.x = x;
        this.y = y;
        position = new Vector2(x, y);
    }

    /// <summary>
    /// Marks the cell as blocked, so no path goes through it.
    /// </summary>
    public void MakeObstacle() {
        isObstacle = true;
    }
}
