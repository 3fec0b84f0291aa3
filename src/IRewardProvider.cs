/// <summary>
/// A reward that some payment (gems, real money or a video) unlocks once it is validated.
/// </summary>
public interface IRewardProvider {
    string RewardIdentifier { get; }

    void OnRewardValidated();
}
