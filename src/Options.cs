/*
 * Holds player settings and session counters, where every property setter sets ChangedSinceSave,
 * and the rating, portrait, dynasty rank and consent-time setters also set ChangedSinceSaveRemote.
 * Json.NET serializes only the public properties, because the counters, flags and backing fields
 * carry JsonIgnore. When Json.NET fills these properties while loading, the same setters run and
 * raise the flags.
 */
using Newtonsoft.Json;

public class Options {
   /// <summary>
   /// Negative values sit below NeverSeen (0), and Star1 to Star5 equal their star count.
   /// </summary>
   public enum RatingValue { Rejected = -2, Postponed =  -1, NeverSeen = 0, Star1 = 1, Star2 = 2, Star3 = 3, Star4 = 4, Star5 = 5, Star5AndRated = 6 }
   /// <summary>
   /// These counters are excluded from JSON, so they start at zero in every new instance.
   /// </summary>
   [JsonIgnore] public int SpeedUps;
   [JsonIgnore] public int Sells;
   [JsonIgnore] public int Buys;
   /// <summary>
   /// Setters only ever set these flags to true; nothing in this class clears them.
   /// </summary>
   [JsonIgnore] public bool ChangedSinceSave;
   [JsonIgnore] public bool ChangedSinceSaveRemote;
   [JsonIgnore] private bool tooltips = true;
   [JsonIgnore] private bool showDependencies = true;
   [JsonIgnore] private bool showAnimations = true;
   [JsonIgnore] private RatingValue betaRating;
   [JsonIgnore] private bool music;
   [JsonIgnore] private bool sound;
   [JsonIgnore] private bool saveEnergy;
   [JsonIgnore] private bool oneClickBuy;
   [JsonIgnore] private string workshopViewPos;
   [JsonIgnore] private string eventViewPos;
   /// <summary>
   /// Starts at -1, while the other int fields start at 0.
   /// </summary>
   [JsonIgnore] private int portrait = -1;
   [JsonIgnore] private int dynastyRank;
   [JsonIgnore] private string consentTime;
   /// <summary>
   /// Raises both flags, like the three properties under the Remote heading.
   /// </summary>
   public RatingValue BetaRating { get => betaRating; set { betaRating = value; ChangedSinceSave = ChangedSinceSaveRemote = true; } }
   public bool Music { get => music; set { music = value; ChangedSinceSave = true; } }
   public bool Sound { get => sound; set { sound = value;  ChangedSinceSave = true; } }
   public bool Tooltips { get => tooltips; set { tooltips = value; ChangedSinceSave = true; } }
   public bool ShowDependencies { get => showDependencies; set { showDependencies = value; ChangedSinceSave = true; } }
   public bool ShowAnimations { get => showAnimations; set { showAnimations = value; ChangedSinceSave = true; } }
   public bool SaveEnergy { get => saveEnergy; set { saveEnergy = value; ChangedSinceSave = true; } }
   public bool OneClickBuy { get => oneClickBuy; set { oneClickBuy = value; ChangedSinceSave = true; } }
   public string WorkshopViewPos { get => workshopViewPos; set { workshopViewPos = value; ChangedSinceSave = true; } }
   public string EventViewPos { get => eventViewPos; set { eventViewPos = value; ChangedSinceSave = true; } }
   // Remote
   public int Portrait { get => portrait; set { portrait = value; ChangedSinceSave = ChangedSinceSaveRemote = true; } }
   public int DynastyRank { get => dynastyRank; set { dynastyRank = value; ChangedSinceSave = ChangedSinceSaveRemote = true; } }
   public string ConsentTime { get => consentTime; set { consentTime = value; ChangedSinceSave = ChangedSinceSaveRemote = true; } }

   /// <summary>
   /// Each call adds one to its counter and leaves the change flags untouched.
   /// </summary>
   public void SpeedUp() => SpeedUps++;
   public void Buy() => Buys++;
   public void Sell() => Sells++;
}
