/// <summary>
/// A multiplier won from friends ("Income2", "Vendor3", "OreOutput2"), kept under the reward name
/// without its number, the number being the level.
/// </summary>
public class FriendTemplate : InventoryTemplate
{
    public FriendTemplate(string rewardName, BonusEffects effect)
        : base(rewardName, effect)
    {
    }
}
