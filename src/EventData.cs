/// <summary>
/// The active event of the meta data (MetaData.ActiveEventData). The times are seconds from now;
/// MetaManager counts them down between refreshes.
/// </summary>
public class EventData {
    /// <summary>
    /// Compared by order, so the members must stay in this sequence.
    /// </summary>
    public enum EventState {
        Hidden,
        Preview,
        Running,
        Review,
    }

    public class EventSettings {
        public enum GoalTypes {
            CraftProduct,
        }

        public string GoalType;
        public string TokenName;
        public string MedalsName;
        public string GoldGoal;
        public string SilverGoal;
        public string BronzeGoal;
        public int GoldMedals;
        public int SilverMedals;
        public int BronzeMedals;
        public string RareBlueprint1;
        public string RareBlueprint2;
        public string RareBlueprint3;
        public int LevelSoftCap;
        public bool ResetsEnabled;
        public bool AchievementsEnabled;
        public string AppName;
        public string AppBundleIdentifier;
    }

    public string Name;
    public string Description;
    public EventSettings Settings = new EventSettings();
    public float TimeToStartPreview;
    public float TimeToStart;
    public float TimeToEnd;
    public float TimeToEndReview;
}
