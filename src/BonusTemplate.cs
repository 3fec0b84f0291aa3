/// <summary>
/// A timed boost, kept in BonusManager.RemainingBonusTimes under BonusName + "Bonus". It
/// multiplies its effect only while time is left.
/// </summary>
public class BonusTemplate : EffectTemplate
{
    private BonusManager manager;

    public BonusTemplate(BonusManager manager, string bonusName, BonusEffects effect, double effectAmount, float duration)
        : base(effect, bonusName, effectAmount)
    {
        this.manager = manager;
        Duration = duration;
    }

    /// <summary>
    /// Seconds one activation adds.
    /// </summary>
    public float Duration { get; private set; }

    public string Key { get { return BonusName + "Bonus"; } }

    public bool IsActive { get { return manager.GetRemainingBonusTime(Key) > 0; } }
}
