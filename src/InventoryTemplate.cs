/// <summary>
/// A multiplier read from a level in the premium inventory's persistent bonuses. The level is the
/// factor; at level 0 the source has no name and a factor of 1.
/// </summary>
public abstract class InventoryTemplate : EffectTemplate
{
    protected InventoryTemplate(string inventoryName, BonusEffects effect)
        : base(effect, null, 1)
    {
        InventoryName = inventoryName;
    }

    public string InventoryName { get; private set; }

    public void SetLevel(int level)
    {
        BonusName = level > 0 ? InventoryName : null;
        EffectAmount = level > 0 ? level : 1;
    }
}
