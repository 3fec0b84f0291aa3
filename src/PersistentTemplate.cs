/// <summary>
/// A bought upgrade ("ClickBonusEffect" and the like), lasting for good.
/// </summary>
public class PersistentTemplate : InventoryTemplate
{
    public PersistentTemplate(string inventoryName, BonusEffects effect)
        : base(inventoryName, effect)
    {
    }
}
