/// <summary>
/// A reward paid for with a video ad, found by ShowAdButton on its context holder.
/// </summary>
public interface IVideoRewardProvider : IRewardProvider {
    string Placement { get; }

    /// <summary>
    /// Kept while the video plays, so a reward interrupted by a restart is still applied.
    /// </summary>
    string FullVideoIdentifier { get; }
}
