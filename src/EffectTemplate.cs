/// <summary>
/// One source of a multiplier: its factor (EffectAmount) on one effect, and the name it is shown
/// with.
/// </summary>
public abstract class EffectTemplate
{
    protected EffectTemplate(BonusEffects effect, string bonusName, double effectAmount)
    {
        Effect = effect;
        BonusName = bonusName;
        EffectAmount = effectAmount;
    }

    public BonusEffects Effect { get; private set; }
    public string BonusName { get; protected set; }
    public double EffectAmount { get; protected set; }
}
