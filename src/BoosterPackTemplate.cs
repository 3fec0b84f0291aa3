using System.Collections.Generic;

/// <summary>
/// One booster pack of the meta data (MetaData.BoosterPacks), as the server sends it.
/// </summary>
public class BoosterPackTemplate {
    public class BoosterPackRule {
        public string Tag;
        public int Amount;
    }

    /// <summary>
    /// Type is "Blueprint", "Hidden" or an item; Value is the factory or item name.
    /// </summary>
    public class BoosterPackReward {
        public string Type;
        public string Value;
        public int Amount;
        public bool Discarded;
    }

    public string UniqueId;
    public string Name;
    public string TokenIcon;
    public int Tokens;
    public List<BoosterPackRule> Rules = new List<BoosterPackRule>();
    public List<BoosterPackReward> Rewards = new List<BoosterPackReward>();
}
