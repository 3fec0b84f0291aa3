/// <summary>
/// What a multiplier acts on. The multiplier view lists every effect before Max_Gold.
/// </summary>
public enum BonusEffects
{
    Generic,
    Income,
    ProductionSpeed,
    Click_Output,
    OreOutput,
    Offline_Production,
    Vendor_Revenue,
    Vendor_Capacity,
    Research_Speed,
    Research_Production,
    Max_Gold,
}
