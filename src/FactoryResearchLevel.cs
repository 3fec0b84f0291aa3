/// <summary>
/// Factory levels research works between: MISSING is hidden (-3 lies below, for optional factories
/// with no blueprint), -1 is preview, WAITING is visible and waiting to be researched or built.
/// </summary>
public enum FactoryResearchLevel
{
    MISSING = -2,
    WAITING = 0,
}
