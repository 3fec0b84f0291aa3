/// <summary>
/// An achievement's ranks: rank r is reached once the score meets RequirementLookup[r - 1]
/// (ascending), and rank r gives the factor at index r of the effect table, which holds one entry
/// more than the requirements (rank 0 gives the first).
/// </summary>
public class AchievementTemplate : EffectTemplate
{
    private double[] effectLookup;

    public AchievementTemplate(Score.ScoreType type, BonusEffects effect, double[] requirementLookup, double[] effectLookup)
        : base(effect, type.ToString(), effectLookup[0])
    {
        RequirementLookup = requirementLookup;
        this.effectLookup = effectLookup;
    }

    public double[] RequirementLookup { get; private set; }
    public int CurrentRank { get; private set; }

    public double GetRequirementForRank(int rank)
    {
        return RequirementLookup[rank - 1];
    }

    /// <summary>
    /// Ranks past the table give its last factor.
    /// </summary>
    public double GetEffectForRank(int rank)
    {
        return effectLookup[System.Math.Max(0, System.Math.Min(rank, effectLookup.Length - 1))];
    }

    public void SetScore(double score)
    {
        int rank = 0;
        while (rank < RequirementLookup.Length && score >= RequirementLookup[rank])
        {
            rank++;
        }
        CurrentRank = rank;
        EffectAmount = GetEffectForRank(rank);
    }
}
