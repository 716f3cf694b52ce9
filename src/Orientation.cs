/// <summary>
/// The facing directions of an entity, as Motion's orientation ints give them (numeric keypad
/// layout: 2 is down, 8 is up).
/// </summary>
public static class Orientation
{
    public const int Bottom = 2;
    public const int Top = 8;
}
