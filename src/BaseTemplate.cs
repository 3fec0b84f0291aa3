/// <summary>
/// The value an effect starts from before any other source.
/// </summary>
public class BaseTemplate : EffectTemplate
{
    public BaseTemplate(BonusEffects effect, double effectAmount)
        : base(effect, "Base", effectAmount)
    {
    }
}
