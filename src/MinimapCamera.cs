/// <summary>
/// Settings of the areas' minimap images.
/// </summary>
public static class MinimapCamera
{
    /// <summary>
    /// The side, in pixels, of a minimap image (Resources/Minimap/&lt;area&gt;). An area's minimap
    /// sprite uses it as pixels per unit, so the sprite is one unit wide before the area scales it to
    /// its own width and height.
    /// </summary>
    public const float MinimapImageSize = 256f;
}
