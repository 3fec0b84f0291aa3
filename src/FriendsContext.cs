/*
 * Drives the friends and dynasty screen through data-bound contexts that a Unity view reads, and
 * is advanced by calling Update with the frame's elapsed seconds. Each time MetaManager's
 * MetaVersion or the active event token icon changes, Update rebuilds the friend entries and adds
 * a mentor entry when the player's own pair id is missing. It also builds a nine-column reward
 * grid whose cells share nine per-type cooldown timers. Selecting a friend lights a 3x3 window of
 * that grid at column Level and row DynastyRankNumber. Investing picks a random idle cell in that
 * window, sends "Invest" and sets CurrentRewardAnim, which pauses most of Update until it is
 * cleared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Slash.Unity.DataBind.Core.Data;
using Slash.Unity.DataBind.Core.Presentation;
using UnityEngine;
using Lean;

public class FriendsContext : Context {
    /// <summary>
    /// Icon and text colour that SelectFriend gives to reward cells outside the selected friend's
    /// 3x3 window.
    /// </summary>
    private static Color GREY = new Color(0.4f, 0.4f, 0.4f, 1f);
    /// <summary>
    /// Text colour that SelectFriend gives to reward cells inside the selected friend's 3x3 window;
    /// their icons are set to white.
    /// </summary>
    private static Color TEXT_ON = Color.green;
    /// <summary>
    /// The constructor creates portraits 1 through 52. The random fallback in Update calls the int
    /// overload of Random.Range(1, NUM_PORTRAITS), whose upper bound is exclusive, so it picks from
    /// 1 to 51.
    /// </summary>
    private const int NUM_PORTRAITS = 52;
    /// <summary>
    /// Scale factors for RewardsPos in SelectFriend: x = Level * 49 and y = (6 - rank) * 44. For
    /// example, Level 2 at rank 1 gives (98, 220, 0).
    /// </summary>
    private const float REWARD_X = 49f;
    private const float REWARD_Y = 44f;

    /// <summary>
    /// Update sets DynastyRankNumber to the number of thresholds the score reaches. A score of 600
    /// passes 100 and 500, so it counts 2; the maximum is 3. The entry at the current rank index is
    /// the score needed for the next rank.
    /// </summary>
    private static int[] RANK_SCORES = new[] { 100, 500, 1200 };

    /// <summary>
    /// A friend whose Name equals this value is the mentor. The mentor cannot be renamed, shows a
    /// localized name and the fixed portrait 53, and is tracked under a separate invest event.
    /// </summary>
    private static string NPC_MENTOR = "NPC_MENTOR";
    
    /// <summary>
    /// The constructor creates one RewardTimerContext per entry, in this order. initRewards maps
    /// each grid cell to timer index col%3 + (row%3)*3, which ranges from 0 to 8, so these nine
    /// entries cover every cell. Reward filters match these names by substring.
    /// </summary>
    public static string[] REWARD_TYPES = new string[] {"Income", "Boost", "TimeWarp", "Vendor", "Token1", "Gems", "OreOutput", "Token2", "LorePack"};

    /// <summary>
    /// The raw invite id whose "Add" request is in flight. While it is non-null, Update does not
    /// call handleInvites again; onInviteCompleted resets it to null.
    /// </summary>
    private string currentlyProcessedInvite = null;
    private double lastScore;

    /// <summary>
    /// One portrait in the picker. OnSelect only previews it through the parent; the choice is
    /// committed only when FriendsContext.OnSelectPortrait runs.
    /// </summary>
    public class PortraitContext : Context {
        private readonly Slash.Unity.DataBind.Core.Data.Property<string> portraitProperty = new Slash.Unity.DataBind.Core.Data.Property<string>();
        public string Portrait {
            get { return this.portraitProperty.Value; }
            set { this.portraitProperty.Value = value; }
        }
        
        public int PortraitIndex;
        
        private readonly Slash.Unity.DataBind.Core.Data.Property<bool> highlightProperty = new Slash.Unity.DataBind.Core.Data.Property<bool>();
        public bool Highlight {
            get { return this.highlightProperty.Value; }
            set { this.highlightProperty.Value = value; }
        }
        
        private FriendsContext parent;
        public PortraitContext(FriendsContext parent, int portraitIndex) {
            this.parent = parent;
            this.PortraitIndex = portraitIndex;
            // Builds a two-digit resource path; for example, index 7 gives "Character/07".
            this.Portrait = "Character/" + portraitIndex.ToString("D2");
        }
        
        public void OnSelect() {
            this.parent.PreviewPortrait(this);
        }
    }
    
    /// <summary>
    /// A video-ad reward owned by one friend entry. When the ad is validated, it runs that entry's
    /// free, non-gem investment.
    /// </summary>
    public class FriendVideoReward : Context, IVideoRewardProvider {
        private FriendEntryContext parent;
        public FriendVideoReward(FriendEntryContext parent) {
            this.parent = parent;
        }

        public string RewardIdentifier => "InvestInFriend";
        public string Placement => this.RewardIdentifier;
        /// <summary>
        /// Appends the friend id to "InvestInFriend", so each friend gets its own full identifier
        /// while all friends share one placement.
        /// </summary>
        public string FullVideoIdentifier => this.Placement + "-" + this.parent.FriendData.FriendsId;
        public void OnRewardValidated() {
            this.parent.OnCollectReward();
            Debug.Log("FriendVideoReward validated!");
        }
    }
    
    /// <summary>
    /// One row of the friend list, built from a FriendData snapshot. The parent throws these rows
    /// away and recreates them on every rebuild, so any state kept here, such as the countdown and
    /// the refresh flag, starts over after each rebuild.
    /// </summary>
    public class FriendEntryContext : Context {
        private readonly Slash.Unity.DataBind.Core.Data.Property<FriendVideoReward> videoRewardProperty = new Slash.Unity.DataBind.Core.Data.Property<FriendVideoReward>();
        public FriendVideoReward VideoReward {
            get { return this.videoRewardProperty.Value; }
            set { this.videoRewardProperty.Value = value; }
        }
        
        private readonly Slash.Unity.DataBind.Core.Data.Property<string> nameProperty = new Slash.Unity.DataBind.Core.Data.Property<string>();
        public string Name {
            get { return this.nameProperty.Value; }
            set { this.nameProperty.Value = value; }
        }
        
        private readonly Slash.Unity.DataBind.Core.Data.Property<string> originalNameProperty = new Slash.Unity.DataBind.Core.Data.Property<string>();
        public string OriginalName {
            get { return this.originalNameProperty.Value; }
            set { this.originalNameProperty.Value = value; }
        }
        
        private readonly Slash.Unity.DataBind.Core.Data.Property<int> currentDayProperty = new Slash.Unity.DataBind.Core.Data.Property<int>();
        public int CurrentDay {
            get { return this.currentDayProperty.Value; }
            set { this.currentDayProperty.Value = value; }
        }
        
        private readonly Slash.Unity.DataBind.Core.Data.Property<int> levelProperty = new Slash.Unity.DataBind.Core.Data.Property<int>();
        public int Level {
            get { return this.levelProperty.Value; }
            // The setter also refreshes LevelAsText, so setting Level in the constructor fills in
            // both.
            set { this.levelProperty.Value = value; updateLevelAsText(); }
        }
        
        private readonly Slash.Unity.DataBind.Core.Data.Property<string> levelAsTextProperty = new Slash.Unity.DataBind.Core.Data.Property<string>();
        public string LevelAsText {
            get { return this.levelAsTextProperty.Value; }
            set { this.levelAsTextProperty.Value = value; }
        }
        
        private readonly Slash.Unity.DataBind.Core.Data.Property<string> timeRemainingProperty = new Slash.Unity.DataBind.Core.Data.Property<string>();
        public string TimeRemaining {
            get { return this.timeRemainingProperty.Value; }
            set { this.timeRemainingProperty.Value = value; }
        }
        /// <summary>
        /// The last countdown value shown. Starting at -1 means the first Update, run from the
        /// constructor with 0 elapsed, always sees a different floored value and writes
        /// TimeRemaining: floor(-1/60) is -1, which no non-negative count gives.
        /// </summary>
        public float TimeRemainingNumber = -1f;
        
        private readonly Slash.Unity.DataBind.Core.Data.Property<string> cantInvestTextProperty = new Slash.Unity.DataBind.Core.Data.Property<string>();
        public string CantInvestText {
            get { return this.cantInvestTextProperty.Value; }
            set { this.cantInvestTextProperty.Value = value; }
        }
        
        private readonly Slash.Unity.DataBind.Core.Data.Property<bool> canInvestProperty = new Slash.Unity.DataBind.Core.Data.Property<bool>();
        public bool CanInvest {
            get { return this.canInvestProperty.Value; }
            set { this.canInvestProperty.Value = value; }
        }
        
        private readonly Slash.Unity.DataBind.Core.Data.Property<bool> canChangeNameProperty = new Slash.Unity.DataBind.Core.Data.Property<bool>();
        public bool CanChangeName {
            get { return this.canChangeNameProperty.Value; }
            set { this.canChangeNameProperty.Value = value; }
        }
        
        private readonly Slash.Unity.DataBind.Core.Data.Property<string> portraitProperty = new Slash.Unity.DataBind.Core.Data.Property<string>();
        public string Portrait {
            get { return this.portraitProperty.Value; }
            set { this.portraitProperty.Value = value; }
        }

        /// <summary>
        /// Held by reference. Update reads TimeToNextDay from it each frame, and the investment
        /// path reads FriendsId and Name.
        /// </summary>
        public MetaManager.MetaData.FriendData FriendData;
        private FriendsContext parent;
        public FriendEntryContext(FriendsContext parent, MetaManager.MetaData.FriendData friendData) {
            this.parent = parent;
            this.FriendData = friendData;
            
            // Detects the mentor by its sentinel name. The mentor takes the localized "YourMentor"
            // text as both its name and original name, and uses portrait 53.
            this.CanChangeName = !friendData.Name.Equals(NPC_MENTOR);
            
            if (this.CanChangeName) {
                this.Name = friendData.Name;
                // Falls back to the current name when the data has no original name.
                this.OriginalName = friendData.OriginalName ?? friendData.Name;
                this.Portrait = "Character/" + friendData.Portrait.ToString("D2");
            }
            else {
                this.OriginalName = this.Name = LeanLocalization.GetTranslationText("YourMentor");
                this.Portrait = "Character/53";
            }
            this.CurrentDay = friendData.CurrentDay;
            this.Level = friendData.Level;
            this.CanInvest = friendData.CanInvest;
            this.VideoReward = new FriendVideoReward(this);
            
            // Chooses the wait message from RecentDays. RecentDays must be non-empty, because its
            // last element is read without a length check.
            if (!this.CanInvest) {
                int lastDay = friendData.RecentDays[friendData.RecentDays.Length - 1];
                // A 0 in the most recent slot means the player must wait for a new day.
                if (lastDay == 0) {
                    this.CantInvestText = LeanLocalization.GetTranslationText("WaitForNewDay");
                }
                else {
                    // The loop overwrites lastDay at every 0 or -2 entry, so the match with the
                    // highest index wins, and lastDay becomes Length minus that index. With a
                    // length of 7 and the last match at index 4, lastDay is 3. With no match,
                    // lastDay stays at 7.
                    lastDay = friendData.RecentDays.Length;
                    for (int i = 0; i < friendData.RecentDays.Length; i++) {
                        int day = friendData.RecentDays[i];
                        if (day == 0 || day == -2) {
                            lastDay = friendData.RecentDays.Length - i;
                        }
                    }

                    // lastDay can reach 1 only through a -2 in the last slot, because a 0 there
                    // was already handled above.
                    if (lastDay <= 1) {
                        this.CantInvestText = LeanLocalization.GetTranslationText("WaitForFriendInvestmentToday");
                    }
                    else {
                        // A gap of 6 or more, or a gap equal to the full array length, is shown as
                        // ">7". Smaller gaps show the number itself, such as "3".
                        this.CantInvestText = string.Format(LeanLocalization.GetTranslationText("WaitForFriendInvestmentFormat"),(lastDay >= friendData.RecentDays.Length || lastDay >= 6) ? ">7" : lastDay.ToString());
                    }
                }
            }
            
            // Fills TimeRemaining right away instead of waiting for the first frame.
            this.Update(0f);
        }

        private string investmentToString(int investment) {
            return investment.ToString();
        }
        
        private void updateLevelAsText() {
            // Combines the localized status for the 0-based level with the 1-based level in
            // brackets. For example, Level 5 gives the "RelationshipStatus5" text plus " (6)", and
            // because 5 > 4 it is wrapped in a green rich-text tag.
            string levelAsText = LeanLocalization.GetTranslationText("RelationshipStatus" + this.Level) + " (" + (this.Level + 1) + ")";
            if (this.Level > 4) {
                levelAsText = "<color=green>" + levelAsText + "</color>";
            }
            this.LevelAsText = levelAsText;
        }
        
        /// <summary>
        /// Seconds added up since this entry was built. Because entries are rebuilt from fresh
        /// data, this offsets the TimeToNextDay value that was current at that rebuild.
        /// </summary>
        private float elapsedSinceUpdate;
        /// <summary>
        /// Blocks repeated "Refresh" requests while one is pending; the request's callback clears
        /// it.
        /// </summary>
        private bool refreshInProgress;
        public void Update(float elapsed) {
            this.elapsedSinceUpdate += elapsed;
            float untilUpdate = this.FriendData.TimeToNextDay - this.elapsedSinceUpdate;
            
            // Once the day has passed, the countdown text is cleared. A refresh is requested only
            // if none is pending, the entry is not the synthetic mentor (which carries
            // long.MinValue and so never counts down), no meta transaction is running, and storage
            // is connected.
            if (untilUpdate < 0) {
                this.TimeRemainingNumber = 0;
                this.TimeRemaining = null;
                if (!this.refreshInProgress && this.FriendData.TimeToNextDay != long.MinValue && !MetaManager.TransactionInProgress && Updater.Instance.BaseStorage.IsConnectedProperly) {
                    this.refreshInProgress = true;
                    // The callback only clears the flag. New data reaches the list only through
                    // the parent's rebuild when MetaVersion changes.
                    MetaManager.Instance.ManageFriend("Refresh", this.FriendData.FriendsId, null, success => {
                        this.refreshInProgress = false;
                    });
                }
            }
            else if ((untilUpdate > 3600 && Math.Floor(this.TimeRemainingNumber / 60) != Math.Floor(untilUpdate / 60)) ||
                     (untilUpdate <= 3600 && Math.Floor(this.TimeRemainingNumber) != Math.Floor(untilUpdate))) {
                this.TimeRemainingNumber = untilUpdate;
                this.TimeRemaining = MIDEVIA.LocaHelper.AsTimeString(this.TimeRemainingNumber);
            }
        }
        
        /// <summary>
        /// Does nothing when offline or for guest accounts; otherwise it opens the details view
        /// through the parent's SelectFriend.
        /// </summary>
        public void OpenInvestDetails() {
            if (Ingame.Instance.MetaContext.HasNoInternetConnection(true) || Updater.Instance.PlatformManager.IsGuest) {
                return;
            }
            this.parent.SelectFriend(this);
        }

        /// <summary>
        /// Callback for the "Invest" request. On failure it drops the animation, which also lets
        /// the parent's Update run again. On success it starts the reveal, and the animation stays
        /// until its OnRemove is called.
        /// </summary>
        private void onServerAnswerDone(bool success) {
            Ingame.Instance.MetaContext.DefaultMetaRequestCallback(success);
            if (!success) {
                this.parent.CurrentRewardAnim = null;
                return;
            }
            if (this.parent.CurrentRewardAnim != null) {
                this.parent.CurrentRewardAnim.StartFinishSequence();
            }
        }
        
        /// <summary>
        /// Maps a position 0 to 8 in the friend's 3x3 window, numbered row by row, to an index in
        /// the nine-wide FriendRewards grid. For example, with Level 2, rank 1 and local 5: column
        /// 2+2 = 4, row 1+1 = 2, index 2*9+4 = 22.
        /// </summary>
        int localToGlobalIndex(int local) {
            int col = this.Level + local % 3;
            int row = this.parent.DynastyRankNumber + local / 3;
            return row * 9 + col;
        }

        /// <summary>
        /// A cell can be picked when its shared timer shows no countdown, meaning its type is off
        /// cooldown. "All" accepts every type; any other filter is a substring test on the reward
        /// type, so one filter string can list several types.
        /// </summary>
        private bool rewardPossible(FriendRewardContext reward, string filter) {
            return reward.TimerContext.Time == null && (filter.Equals("All") || filter.Contains(reward.TimerContext.RewardType));
        }

        /// <summary>
        /// Makes a uniform choice in two passes. The first pass counts the eligible cells in the
        /// window; the second walks to the cell with the rolled rank. For example, if locals 1, 4
        /// and 7 are eligible and the roll is 2, it returns 7. It returns -1 when nothing is
        /// eligible.
        /// </summary>
        private int randomReward(string filter) {
            int numRewards = 0;
            for (int i = 0; i < 9; i++) {
                FriendRewardContext reward = this.parent.FriendRewards[localToGlobalIndex(i)];
                if (this.rewardPossible(reward, filter)) {
                    numRewards++;
                }
            }
            
            if (numRewards == 0) {
                return -1;
            }
            
            int remaining = UnityEngine.Random.Range(0, numRewards);
            Debug.Log("Rolled " + remaining + " of " + numRewards + " filter " + filter);
            for (int i = 0; i < 9; i++) {
                FriendRewardContext reward = this.parent.FriendRewards[localToGlobalIndex(i)];
                if (!this.rewardPossible(reward, filter)) {
                    continue;
                }
                
                if (remaining == 0) return i;
                remaining--;
            }
            
            return -1;
        }
        
        public void OnCollectReward() {
            this.onCollectReward(false);
        }
        
        /// <summary>
        /// Chooses the filter in two steps. The remote "UsedRewardFilter" can name another remote
        /// key that holds the filter; otherwise "Default" is resolved from the tutorial step and
        /// the friend count. The resulting name is then looked up once more, keeping the name
        /// itself when no remote value exists.
        /// </summary>
        private void onCollectReward(bool useGems = false) {
            string rewardFilter = "Default";
            
            string userFilter = MIDEVIA.Constants.Instance.GetRemoteString("UsedRewardFilter", false, true);
            if (!userFilter.Equals("Default")) {
                rewardFilter = MIDEVIA.Constants.Instance.GetRemoteString(userFilter) ?? rewardFilter;
            }
            // In the tutorial the filter is "FTUEReward"; past it a player without friends gets
            // "FirstReward", and otherwise "All".
            if (rewardFilter.Equals("Default")) {
                if (Ingame.Instance.CoreModel.FTUEManager.CurrentStep < FTUEManager.Step.ExpeditionsUnlocked) {
                    rewardFilter = "FTUEReward";
                }
                else if (MetaManager.Instance.GetFriends() == null || MetaManager.Instance.GetFriends().Count == 0) {
                    rewardFilter = "FirstReward";
                }
                else {
                    rewardFilter = "All";
                }
            }
            
            // This second lookup lets remote config turn a filter name such as "All" or
            // "FirstReward" into a list of reward types.
            rewardFilter = MIDEVIA.Constants.Instance.GetRemoteString(rewardFilter) ?? rewardFilter;

            string rewardString = "None";
            // If the chosen filter leaves nothing eligible, the roll is retried without a filter.
            // If that also returns -1, rewardString stays "None", no animation is created and the
            // investment is still sent.
            int rolledReward = this.randomReward(rewardFilter);
            if (rolledReward < 0) {
                rolledReward = this.randomReward("All");
            }
            
            if (rolledReward >= 0) {
                // Uses the same column and row arithmetic as localToGlobalIndex and sends it as
                // "col;row". For example, Level 2, rank 1 and roll 5 give "4;2", which becomes
                // "4;2;Gems" when paid for with gems.
                int colIndex = this.Level + rolledReward % 3;
                int rowIndex = this.parent.DynastyRankNumber + rolledReward / 3;
                rewardString = colIndex + ";" + rowIndex;
                
                // Setting this pauses most of the parent's Update until the animation is removed
                // or the request fails.
                this.parent.CurrentRewardAnim = new RewardAnimContext(this.parent, rolledReward);
            }
            if (useGems) {
                rewardString += ";Gems";
            }
            Ingame.Instance.MetaContext.SetTransactionInProgress(true);
            MetaManager.Instance.ManageFriend("Invest", this.FriendData.FriendsId, rewardString, this.onServerAnswerDone);
            
            // Turned off locally right after the request is sent, without waiting for the server's
            // answer.
            this.CanInvest = false;
            bool isMentor = this.FriendData.Name.Equals(NPC_MENTOR);
            string trackingEvent = isMentor ? "FriendInvestInMentor" : "FriendInvestInPlayer";
            // The tracked reward is the local window index, or -1 when nothing was rolled.
            Tracking.Manager.SetCustomData(trackingEvent, "Reward", rolledReward);
            Tracking.Manager.TrackEvent(trackingEvent, "General");
        }

        /// <summary>
        /// Uses the price that the parent's rebuild last set. It shows a confirmation when the
        /// balance covers that price and otherwise opens the premium-currency shop popup; only a
        /// confirmed spend runs the gem investment.
        /// </summary>
        public void InvestWithGems() {
            if (PremiumManager.CurrentPremiumCurrency >= this.parent.InvestWithGemsPrice) {
                Ingame.Instance.MetaContext.SpendConfirmationContext.ShowConfirm("NoVideo", this.parent.InvestWithGemsPrice, () => {
                    this.onCollectReward(true);
                });
            }
            else {
                Ingame.Instance.MetaContext.IAPPopupContext.NotEnoughPremium("FriendInvestWithGems", this.parent.InvestWithGemsPrice);
            }
        }
    }

    /// <summary>
    /// One cell of the reward grid. Its TimerContext is shared with every other cell at the same
    /// col%3, row%3 position, so cells of the same type share one cooldown.
    /// </summary>
    public class FriendRewardContext : Context {
        private readonly Slash.Unity.DataBind.Core.Data.Property<string> iconProperty = new Slash.Unity.DataBind.Core.Data.Property<string>();
        public string Icon {
            get { return this.iconProperty.Value; }
            set { this.iconProperty.Value = value; }
        }
        
        private readonly Slash.Unity.DataBind.Core.Data.Property<string> nameProperty = new Slash.Unity.DataBind.Core.Data.Property<string>();
        public string Name {
            get { return this.nameProperty.Value; }
            set { this.nameProperty.Value = value; }
        }
        
        private readonly Slash.Unity.DataBind.Core.Data.Property<string> tooltipProperty = new Slash.Unity.DataBind.Core.Data.Property<string>();
        public string Tooltip {
            get { return this.tooltipProperty.Value; }
            set { this.tooltipProperty.Value = value; }
        }
        
        private readonly Slash.Unity.DataBind.Core.Data.Property<bool> showTooltipProperty = new Slash.Unity.DataBind.Core.Data.Property<bool>();
        public bool ShowTooltip {
            get { return this.showTooltipProperty.Value; }
            set { this.showTooltipProperty.Value = value; }
        }
        
        private readonly Slash.Unity.DataBind.Core.Data.Property<Color> iconColorProperty = new Slash.Unity.DataBind.Core.Data.Property<Color>();
        public Color IconColor {
            get { return this.iconColorProperty.Value; }
            set { this.iconColorProperty.Value = value; }
        }
        
        private readonly Slash.Unity.DataBind.Core.Data.Property<Color> textColorProperty = new Slash.Unity.DataBind.Core.Data.Property<Color>();
        public Color TextColor {
            get { return this.textColorProperty.Value; }
            set { this.textColorProperty.Value = value; }
        }
        
        private readonly Slash.Unity.DataBind.Core.Data.Property<Color> backgroundColorProperty = new Slash.Unity.DataBind.Core.Data.Property<Color>(Color.black);
        public Color BackgroundColor {
            get { return this.backgroundColorProperty.Value; }
            set { this.backgroundColorProperty.Value = value; }
        }
        
        private readonly Slash.Unity.DataBind.Core.Data.Property<RewardTimerContext> timerContextProperty = new Slash.Unity.DataBind.Core.Data.Property<RewardTimerContext>();
        public RewardTimerContext TimerContext {
            get { return this.timerContextProperty.Value; }
            set { this.timerContextProperty.Value = value; }
        }
        
        private string itemName;
        private FriendsContext parent;
        public FriendRewardContext(FriendsContext parent, string itemName, RewardTimerContext timerContext) {
            this.parent = parent;
            this.itemName = itemName;
            this.TimerContext = timerContext;
            // First tries a shop icon for the item. Without one, it parses a prefixed name
            // instead: "Gems" plus an amount shows the amount, while "Income", "Vendor" and
            // "OreOutput" plus a factor show "x" and the factor. Each Substring length equals its
            // prefix length. If no prefix matches, Name and Tooltip stay null.
            this.Icon = ItemShopContext.GetIconForItem(itemName);
            
            if (string.IsNullOrEmpty(this.Icon)) {
                if (itemName.StartsWith("Gems")) {
                    this.Icon = "Sprites/Gemshop_shopIcon";
                    this.Name = itemName.Substring(4);
                    this.Tooltip = "<size=+4><sprite=\"Premium\" index=0></size> " + this.Name + " " + LeanLocalization.GetTranslationText("OfferWallHeader");
                }
                else if (itemName.StartsWith("Income")) {
                    this.Icon = "Sprites/IncomeMultiplierReward";
                    this.Name = "x" + itemName.Substring(6);
                    this.Tooltip = string.Format(LeanLocalization.GetTranslationText("MultiplierReward"), this.Name, LeanLocalization.GetTranslationText("Income"));
                }
                else if (itemName.StartsWith("Vendor")) {
                    this.Icon = "Sprites/MerchantMultiplierReward";
                    this.Name = "x" + itemName.Substring(6);
                    this.Tooltip = string.Format(LeanLocalization.GetTranslationText("MultiplierReward"), this.Name, LeanLocalization.GetTranslationText("VendorRevenue"));
                }
                else if (itemName.StartsWith("OreOutput")) {
                    this.Icon = "Sprites/OreOutputMultiplierReward";
                    this.Name = "x" + itemName.Substring(9);
                    this.Tooltip = string.Format(LeanLocalization.GetTranslationText("MultiplierReward"), this.Name, LeanLocalization.GetTranslationText("OreOutput"));
                }
            }
            else {
                // Shop items show no name. If the item belongs to a booster pack, the tooltip
                // names that pack's token; "ActiveEventToken" falls back to two specific token
                // packs.
                this.Name = string.Empty;
                BoosterPackTemplate pack = PremiumManager.GetBoosterPackForItem(itemName);
                if (pack == null && itemName.Equals("ActiveEventToken")) {
                    pack = PremiumManager.GetBoosterPackForItem("TokenRenaissance") ?? PremiumManager.GetBoosterPackForItem("TokenTools");
                }

                if (pack != null) {
                    this.Tooltip = LeanLocalization.GetTranslationText("BlueprintToken") + ": " + ItemShopContext.GetLocaForItem(pack.TokenIcon);
                }
                else {
                    this.Tooltip = ItemShopContext.GetLocaForItem(itemName);
                } 
            }
        }
        
        /// <summary>
        /// Reads its own state first, closes every tooltip, and then flips its own. At most one
        /// tooltip is open at a time, and tapping an open tooltip closes it.
        /// </summary>
        public void OnTooltip() {
            bool prevValue = this.ShowTooltip;
            for (int i = 0; i < this.parent.FriendRewards.Count; i++) {
                this.parent.FriendRewards[i].ShowTooltip = false;
            }
            this.ShowTooltip = !prevValue;
        }
    }

    /// <summary>
    /// A snapshot of the nine cells in the selected friend's window, taken row by row. RolledReward
    /// starts at -1 and is set to the rolled index only when StartFinishSequence runs after the
    /// server succeeds.
    /// </summary>
    public class RewardAnimContext : Context {
        private readonly Slash.Unity.DataBind.Core.Data.Property<Collection<FriendRewardContext>> rewardsProperty = new Slash.Unity.DataBind.Core.Data.Property<Collection<FriendRewardContext>>(new Collection<FriendRewardContext>());
        public Collection<FriendRewardContext> Rewards {
            get { return this.rewardsProperty.Value; }
            set { this.rewardsProperty.Value = value; }
        }
        
        private readonly Slash.Unity.DataBind.Core.Data.Property<int> rolledRewardProperty = new Slash.Unity.DataBind.Core.Data.Property<int>(-1);
        public int RolledReward {
            get { return this.rolledRewardProperty.Value; }
            set { this.rolledRewardProperty.Value = value; }
        }
        
        private readonly Slash.Unity.DataBind.Core.Data.Property<string> rolledRewardTextProperty = new Slash.Unity.DataBind.Core.Data.Property<string>();
        public string RolledRewardText {
            get { return this.rolledRewardTextProperty.Value; }
            set { this.rolledRewardTextProperty.Value = value; }
        }
        
        private FriendsContext parent;
        private int rolledReward;
        public RewardAnimContext(FriendsContext parent, int rolledReward) {
            this.parent = parent;
            this.rolledReward = rolledReward;
            // Needs SelectedFriend to be set, because its Level fixes the window column.
            int startCol = this.parent.SelectedFriend.Level;
            int startRow = this.parent.DynastyRankNumber;
            int num = 0;
            for (int i = 0; i < this.parent.FriendRewards.Count; i++) {
                int col = i % 9;
                int row = i / 9;
                
                // Uses the same window test as SelectFriend. Because cells are visited row by row,
                // num follows the same local numbering as localToGlobalIndex, so a roll of 4 picks
                // the centre cell and copies its tooltip as the result text.
                if (col >= startCol && col < startCol + 3 && row >= startRow && row < startRow + 3) {
                    this.Rewards.Add(this.parent.FriendRewards[i]);
                    if (num == rolledReward) {
                        this.RolledRewardText = this.parent.FriendRewards[i].Tooltip;
                    }
                    num++;
                }
            }
        }

        public void StartFinishSequence() {
            this.RolledReward = this.rolledReward;
        }
        
        /// <summary>
        /// Clearing the parent's animation lets its Update resume, which includes any pending
        /// rebuild.
        /// </summary>
        public void OnRemove() {
            this.parent.CurrentRewardAnim = null;
        }
    }
    
    /// <summary>
    /// The cooldown of one reward type, polled each frame from PremiumManager. A null Time means
    /// the type is available, which is what FriendEntryContext.rewardPossible checks.
    /// </summary>
    public class RewardTimerContext : Context {
        public string RewardType;
        
        private readonly Slash.Unity.DataBind.Core.Data.Property<string> timeProperty = new Slash.Unity.DataBind.Core.Data.Property<string>();
        public string Time {
            get { return this.timeProperty.Value; }
            set { this.timeProperty.Value = value; }
        }
        
        private float timeRemaining;
        public RewardTimerContext(string rewardType) {
            this.RewardType = rewardType;
        }
        
        public void Update(float elapsed) {
            float untilUpdate = PremiumManager.TimeUntilDailyRewardAvailale(this.RewardType);

            // Uses the same minute or second throttle as the friend countdown. The extra null test
            // makes the display appear at once when a cooldown starts.
            if (untilUpdate <= 0) {
                this.Time = null;
                this.timeRemaining = 0;
            }
            else if (this.Time == null || 
                (untilUpdate > 3600 && Math.Floor(this.timeRemaining / 60) != Math.Floor(untilUpdate / 60)) || 
                (untilUpdate <= 3600 && Math.Floor(this.timeRemaining) != Math.Floor(untilUpdate))
            ) {
                this.timeRemaining = untilUpdate;
                this.Time = MIDEVIA.LocaHelper.AsTimeString(this.timeRemaining);
            }

        }
    }

    private readonly Slash.Unity.DataBind.Core.Data.Property<string> inviteLinkProperty = new Slash.Unity.DataBind.Core.Data.Property<string>();
    public string InviteLink {
        get { return this.inviteLinkProperty.Value; }
        set { this.inviteLinkProperty.Value = value; }
    }
    
    private readonly Slash.Unity.DataBind.Core.Data.Property<string> dynastyNameProperty = new Slash.Unity.DataBind.Core.Data.Property<string>();
    public string DynastyName {
        get { return this.dynastyNameProperty.Value; }
        set { this.dynastyNameProperty.Value = value; }
    }
    
    private readonly Slash.Unity.DataBind.Core.Data.Property<string> dynastyRankProperty = new Slash.Unity.DataBind.Core.Data.Property<string>();
    public string DynastyRank {
        get { return this.dynastyRankProperty.Value; }
        set { this.dynastyRankProperty.Value = value; }
    }
    
    private readonly Slash.Unity.DataBind.Core.Data.Property<double> scoreToNextRankProperty = new Slash.Unity.DataBind.Core.Data.Property<double>();
    public double ScoreToNextRank {
        get { return this.scoreToNextRankProperty.Value; }
        set { this.scoreToNextRankProperty.Value = value; }
    }
    
    private readonly Slash.Unity.DataBind.Core.Data.Property<float> scoreToNextRankPercentProperty = new Slash.Unity.DataBind.Core.Data.Property<float>();
    public float ScoreToNextRankPercent {
        get { return this.scoreToNextRankPercentProperty.Value; }
        set { this.scoreToNextRankPercentProperty.Value = value; }
    }
    
    /// <summary>
    /// A flat grid read row by row, nine cells wide; cell i is at column i%9 and row i/9.
    /// </summary>
    private readonly Slash.Unity.DataBind.Core.Data.Property<Collection<FriendRewardContext>> friendRewardsProperty = new Slash.Unity.DataBind.Core.Data.Property<Collection<FriendRewardContext>>(new Collection<FriendRewardContext>());
    public Collection<FriendRewardContext> FriendRewards {
        get { return this.friendRewardsProperty.Value; }
        set { this.friendRewardsProperty.Value = value; }
    }

    
    private readonly Slash.Unity.DataBind.Core.Data.Property<Collection<FriendEntryContext>> friendsProperty = new Slash.Unity.DataBind.Core.Data.Property<Collection<FriendEntryContext>>(new Collection<FriendEntryContext>());
    public Collection<FriendEntryContext> Friends {
        get { return this.friendsProperty.Value; }
        set { this.friendsProperty.Value = value; }
    }
    
    private readonly Slash.Unity.DataBind.Core.Data.Property<Collection<RewardTimerContext>> rewardTimerProperty = new Slash.Unity.DataBind.Core.Data.Property<Collection<RewardTimerContext>>(new Collection<RewardTimerContext>());
    public Collection<RewardTimerContext> RewardTimer {
        get { return this.rewardTimerProperty.Value; }
        set { this.rewardTimerProperty.Value = value; }
    }
    
    private readonly Slash.Unity.DataBind.Core.Data.Property<Collection<PortraitContext>> portraitsProperty = new Slash.Unity.DataBind.Core.Data.Property<Collection<PortraitContext>>(new Collection<PortraitContext>());
    public Collection<PortraitContext> Portraits {
        get { return this.portraitsProperty.Value; }
        set { this.portraitsProperty.Value = value; }
    }
    
    private readonly Slash.Unity.DataBind.Core.Data.Property<PortraitContext> previewedPortraitProperty = new Slash.Unity.DataBind.Core.Data.Property<PortraitContext>();
    public PortraitContext PreviewedPortrait {
        get { return this.previewedPortraitProperty.Value; }
        set { this.previewedPortraitProperty.Value = value; }
    }
    
    private readonly Slash.Unity.DataBind.Core.Data.Property<FriendEntryContext> selectedFriendProperty = new Slash.Unity.DataBind.Core.Data.Property<FriendEntryContext>();
    public FriendEntryContext SelectedFriend {
        get { return this.selectedFriendProperty.Value; }
        set { this.selectedFriendProperty.Value = value; }
    }
    
    private readonly Slash.Unity.DataBind.Core.Data.Property<Vector3> rewardsPosProperty = new Slash.Unity.DataBind.Core.Data.Property<Vector3>();
    public Vector3 RewardsPos {
        get { return this.rewardsPosProperty.Value; }
        set { this.rewardsPosProperty.Value = value; }
    }
    
    

    /// <summary>
    /// While this is non-null, Update only syncs the invite link and returns early.
    /// </summary>
    private readonly Slash.Unity.DataBind.Core.Data.Property<RewardAnimContext> currentRewardAnimProperty = new Slash.Unity.DataBind.Core.Data.Property<RewardAnimContext>();
    public RewardAnimContext CurrentRewardAnim {
        get { return this.currentRewardAnimProperty.Value; }
        set { this.currentRewardAnimProperty.Value = value; }
    }

    private readonly Slash.Unity.DataBind.Core.Data.Property<int> availableRewardCountProperty = new Slash.Unity.DataBind.Core.Data.Property<int>();
    public int AvailableRewardCount {
        get { return this.availableRewardCountProperty.Value; }
        set { this.availableRewardCountProperty.Value = value; }
    }
    
    private readonly Slash.Unity.DataBind.Core.Data.Property<int> investWithGemsPriceProperty = new Slash.Unity.DataBind.Core.Data.Property<int>();
    public int InvestWithGemsPrice {
        get { return this.investWithGemsPriceProperty.Value; }
        set { this.investWithGemsPriceProperty.Value = value; }
    }
    
    private readonly Slash.Unity.DataBind.Core.Data.Property<bool> videoAvailableProperty = new Slash.Unity.DataBind.Core.Data.Property<bool>();
    public bool VideoAvailable {
        get { return this.videoAvailableProperty.Value; }
        set { this.videoAvailableProperty.Value = value; }
    }
    
    private readonly Slash.Unity.DataBind.Core.Data.Property<string> portraitProperty = new Slash.Unity.DataBind.Core.Data.Property<string>();
    public string Portrait {
        get { return this.portraitProperty.Value; }
        set { this.portraitProperty.Value = value; }
    }
    
    private readonly Slash.Unity.DataBind.Core.Data.Property<bool> nameEditModeProperty = new Slash.Unity.DataBind.Core.Data.Property<bool>();
    public bool NameEditMode {
        get { return this.nameEditModeProperty.Value; }
        set { this.nameEditModeProperty.Value = value; }
    }
    
    private readonly Slash.Unity.DataBind.Core.Data.Property<string> editedNameProperty = new Slash.Unity.DataBind.Core.Data.Property<string>();
    public string EditedName {
        get { return this.editedNameProperty.Value; }
        set { this.editedNameProperty.Value = value; }
    }

    
    /// <summary>
    /// Creates the nine type timers and the portraits 1 to 52, and sets the baseline for the
    /// real-time frame delta that Update measures.
    /// </summary>
    public FriendsContext() {
        for (int i = 0; i < REWARD_TYPES.Length; i++) {
            RewardTimer.Add(new RewardTimerContext(REWARD_TYPES[i]));
        }
        for (int i = 0; i < NUM_PORTRAITS; i++) {
            Portraits.Add(new PortraitContext(this, i + 1));
        }
        lastUpdate = UnbiasedTimeManager.UnbiasedTime.Instance.timeInSeconds;
    }

    /// <summary>
    /// Friends are inserted at the front only for the synthetic mentor. If the details view was
    /// showing the same friend id, it is pointed at the new entry, because the old entry was
    /// discarded by the rebuild.
    /// </summary>
    private void addFriendsEntry(MetaManager.MetaData.FriendData e, bool insertAsFirst = false) {
        FriendEntryContext friend = new FriendEntryContext(this, e);
        if (insertAsFirst) {
            Friends.Insert(0, friend);
        }
        else {
            Friends.Add(friend);
        }
        
        if (this.SelectedFriend != null && e.FriendsId.Equals(this.SelectedFriend.FriendData.FriendsId)) {
            this.SelectFriend(friend);
        }
    }

    /// <summary>
    /// Starts at -1 so the first Update rebuilds the list unless MetaVersion is also -1.
    /// </summary>
    private int metaVersion = -1;
    int oldPortrait = -1;
    /// <summary>
    /// The rank, from 0 to 3. It is also the first row of every friend's reward window and the row
    /// offset in the roll strings.
    /// </summary>
    public int DynastyRankNumber = 0;
    private double lastUpdate;
    public void Update(float elapsed) {
        if (Updater.Instance.PlatformManager.InviteLink != this.InviteLink) {
            this.InviteLink = Updater.Instance.PlatformManager.InviteLink;
        }

        if (this.CurrentRewardAnim != null) {
            // don't update while animating rewards
            return;
        }
        // A missing event-token icon is read as an empty string. Because of this, a change of the
        // active event token also forces a rebuild.
        string token = ItemShopContext.GetIconForItem("ActiveEventToken") ?? string.Empty;
        if (this.metaVersion != MetaManager.Instance.MetaVersion || !token.Equals(this.activeEventToken)) {
            string userId = Updater.Instance.PlatformManager.UserId;
            this.metaVersion = MetaManager.Instance.MetaVersion;
            this.Friends.Clear();
            var friendDatas = MetaManager.Instance.GetFriends();
            bool found = false;
            if (friendDatas != null) {
                // Sorts by Order from highest, then puts friends who can invest before those who
                // cannot, then orders by name.
                var data = friendDatas.Values
                .OrderByDescending(x => x.Order)
                .ThenByDescending(x => x.CanInvest)
                .ThenBy(x => x.Name);
                foreach (var e in data) {
                    this.addFriendsEntry(e);
                    // The mentor id has the form "userId#userId", so an id that starts and ends
                    // with the user id marks the player's own mentor record. If none is found, a
                    // synthetic mentor is put at the top.
                    if (e.FriendsId.StartsWith(userId) && e.FriendsId.EndsWith(userId)) {
                        found = true;
                    }
                }
            }
            
            if (!found) {
                MetaManager.MetaData.FriendData e = new MetaManager.MetaData.FriendData();
                e.FriendsId = userId + "#" + userId;
                e.CanInvest = true;
                e.Name = NPC_MENTOR;
                // This sentinel makes the entry's countdown permanently negative, and its Update
                // skips the refresh request for it.
                e.TimeToNextDay = long.MinValue;
                e.Portrait = 53; // fixed portrait of the mentor
                
                this.addFriendsEntry(e, true);
            }
            
            // Defaults to 1, counting the mentor. Each increase sends one share-completed event
            // per new friend; for example, a stored 1 and a current 3 send two events. A lower
            // count leaves the stored value unchanged.
            int currentFriendCount = PlayerPrefs.HasKey("FriendCount") ? PlayerPrefs.GetInt("FriendCount") : 1;
            int newFriendCount = this.Friends.Count;

            if (newFriendCount > currentFriendCount) {
                PlayerPrefs.SetInt("FriendCount", newFriendCount);
                for (int i = currentFriendCount; i < newFriendCount; i++) {
                    Tracking.Manager.TrackEvent("InviteLinkShareCompleted", "General");
                }
                
                Tracking.Manager.SetUserProperty("FriendCount", newFriendCount.ToString());
            }
            
            this.UpdateUsername();
            // Runs after the friends are added. The grid itself is rebuilt only when it is empty
            // or the event token changed.
            this.initRewards();
            
            // Counts the friends who can invest, including the mentor.
            int availableReward = 0;
            for (int i = 0; i < this.Friends.Count; i++) {
                FriendEntryContext friend = this.Friends[i];
                if (friend.CanInvest) {
                    availableReward++;
                }
            }

            this.AvailableRewardCount = availableReward;
            this.InvestWithGemsPrice = PremiumManager.GetProductPrice("FriendInvestWithGems");
        }
        // The timers are updated every frame, not only on a rebuild.
        for (int i = 0; i < this.RewardTimer.Count; i++) {
            this.RewardTimer[i].Update(elapsed);
        }

        // Measures real time on the unbiased clock. A remote switch decides whether friend
        // countdowns use this real delta or the elapsed value passed in.
        double now = UnbiasedTimeManager.UnbiasedTime.Instance.timeInSeconds;
        double frameDuration = now - this.lastUpdate;
        this.lastUpdate = now;
        
        bool useRealFriendElapsed = MIDEVIA.Constants.Instance.GetRemoteBool("UseFriendRealElapsed", true, false);
        
        for (int i = 0; i < this.Friends.Count; i++) {
            this.Friends[i].Update(useRealFriendElapsed ? (float)frameDuration : elapsed);
        }

        string outstandingInvites = PlayerPrefs.HasKey("OutstandingInvites") ? PlayerPrefs.GetString("OutstandingInvites") : null;
        // An invite is started only for non-guest players, only when none is already in flight,
        // only when the stored list is non-empty, and only while the "Dynasty" tab is active.
        if (!Updater.Instance.PlatformManager.IsGuest && Ingame.Instance != null && this.currentlyProcessedInvite == null && !string.IsNullOrEmpty(outstandingInvites) && Ingame.Instance.ActiveGameTab.Equals("Dynasty")) {
            this.handleInvites(outstandingInvites);
        }
        

        double score = Ingame.Instance.MetaContext.DynastyScore;
        if (this.lastScore != score) {
            // Counts the thresholds reached, then never lets the rank fall below the saved option.
            // For example, with a saved rank of 2 and a score of 600, the computed rank is 2 and
            // the saved 2 is kept. A score of 1300 gives 3, which is saved and tracked as
            // "DynastyRank3".
            this.DynastyRankNumber = 0;
            for (int i = 0; i < RANK_SCORES.Length; i++) {
                if (score >= RANK_SCORES[i]) {
                    this.DynastyRankNumber++;
                }
            }

            int savedDynastyRank = Ingame.Instance.Options.DynastyRank;
            if (this.DynastyRankNumber > savedDynastyRank) {
                Ingame.Instance.Options.DynastyRank = this.DynastyRankNumber; 
                Tracking.Manager.SetUserProperty("DynastyRank", this.DynastyRankNumber.ToString());
                Tracking.Manager.TrackEvent("DynastyRank" + this.DynastyRankNumber, "General");
            }
            else {
                this.DynastyRankNumber = savedDynastyRank;
            }

            // Displays the rank as rank plus one through ToRomanNumber.
            this.DynastyRank = BlueprintsContext.ToRomanNumber(this.DynastyRankNumber + 1);
            // Progress is measured against the next threshold; for example, a score of 300 at rank
            // 1 gives 300 / 500 = 0.6. At the top rank, both the next score and the percentage are
            // 0.
            if (this.DynastyRankNumber < RANK_SCORES.Length) {
                this.ScoreToNextRank = RANK_SCORES[this.DynastyRankNumber];
                this.ScoreToNextRankPercent = (float) (Ingame.Instance.MetaContext.DynastyScore / this.ScoreToNextRank);
            }
            else {
                this.ScoreToNextRank = this.ScoreToNextRankPercent = 0;
            }
        }
        
        int portrait = Ingame.Instance.Options.Portrait;
        // A negative portrait option means none has been chosen, so one is picked at random and
        // saved back into the options.
        if (portrait < 0) {
            Ingame.Instance.Options.Portrait = portrait = UnityEngine.Random.Range(1, NUM_PORTRAITS);
        }
        if (this.oldPortrait != portrait) {
            this.oldPortrait = portrait;
            this.Portrait = "Character/" + portrait.ToString("D2");
        }

        // Writes only when the value changes, so bound views are not notified every frame.
        bool videoAvailable = Updater.Instance.PlatformManager.IsAdAvailableForPlacement("InvestInFriend") && !ShowAdButton.LastVideoFailed;
        if (this.VideoAvailable != videoAvailable) {
            this.VideoAvailable = videoAvailable;
        }
    }
    
    private string activeEventToken;
    /// <summary>
    /// Fills FriendRewards from the "FriendRewards" product item list, but only when MetaManager
    /// reports at least one current booster pack. activeEventToken is recorded only when that
    /// condition holds.
    /// </summary>
    private void initRewards() {
        // No active event token reads as empty, as in Update.
        string token = ItemShopContext.GetIconForItem("ActiveEventToken") ?? string.Empty;
        Dictionary<string, BoosterPackTemplate> backlog = MetaManager.Instance.GetCurrentBoosterPacks();
        // The reward grid is built once, or rebuilt from scratch when the active event token icon
        // changes.
        if (this.FriendRewards.Count == 0 || !token.Equals(this.activeEventToken)) {
            if (backlog != null && backlog.Count > 0) {
                this.activeEventToken = token;
                this.FriendRewards.Clear();
                List<string> items = PremiumManager.GetProductItems("FriendRewards");
                if (items != null) {
                    for (int i = 0; i < items.Count; i++) {
                        int col = i % 9;
                        int row = i / 9;
                        // Gives the cell its timer index. For example, i = 22 is column 4, row 2,
                        // so 1 + 2*3 = 7, which is "Token2". Any 3x3 window covers each column
                        // residue and each row residue once, so a window always holds each of the
                        // nine timers exactly once.
                        int reward = col % 3 + (row % 3) * 3;
                        FriendRewardContext friendRewardContext =
                            new FriendRewardContext(this, items[i], this.RewardTimer[reward]);
                        this.FriendRewards.Add(friendRewardContext);
                    }
                }
            }
        }
    }

    
    public void UpdateUsername() {
        this.DynastyName = Updater.Instance.PlatformManager.UsernameForFriends;
    }
    
    /// <summary>
    /// A success counts only if the friend map now holds the converted id. In that case the id
    /// stays in the stored list, and the next handleInvites run drops it because the player is
    /// already a friend. On failure the id is removed from the list and the meta error is cleared.
    /// </summary>
    private void onInviteCompleted(bool success) {
        Debug.Log("Invite of " + this.currentlyProcessedInvite + " processed: " + success);
        var friendData = MetaManager.Instance.GetFriends();
        string currentInvite = MetaManager.FriendToFriendsId(this.currentlyProcessedInvite);
        if (success && friendData.ContainsKey(currentInvite)) {
            Ingame.Instance.MetaContext.ShowTransactionMessage("InviteSuccessMessage", friendData[currentInvite].Name);
            Tracking.Manager.TrackEvent("InviteSuccess", "General");
        }
        else {
            MetaManager.Instance.RemoveError();
            string outstandingInvites = PlayerPrefs.HasKey("OutstandingInvites") ? PlayerPrefs.GetString("OutstandingInvites") : string.Empty;
            // Replace removes every occurrence of the id, and a leading separator is then cut off.
            // For example, removing "a" from "a;b" leaves ";b", which becomes "b".
            outstandingInvites = outstandingInvites.Replace(this.currentlyProcessedInvite, string.Empty);
            if (outstandingInvites.StartsWith(";")) {
                outstandingInvites = outstandingInvites.Substring(1);
            }

            if (string.IsNullOrEmpty(outstandingInvites)) {
                PlayerPrefs.DeleteKey("OutstandingInvites");
            }
            else {
                PlayerPrefs.SetString("OutstandingInvites", outstandingInvites);
            }
            
            Ingame.Instance.MetaContext.ShowTransactionMessage("InviteFailedMessage");
            Tracking.Manager.TrackEvent("InviteFailed", "General");
        }
            
        // Clearing this lets Update start the next stored invite.
        this.currentlyProcessedInvite = null;
    }
    
    /// <summary>
    /// Portrait indices start at 1, so a positive index means a preview exists. The preview is
    /// saved to the options and persisted, and the picker then closes either way.
    /// </summary>
    public void OnSelectPortrait() {
        int portraitIndex = this.PreviewedPortrait != null ? this.PreviewedPortrait.PortraitIndex : -1;
        if (portraitIndex > 0) {
            Ingame.Instance.Options.Portrait = portraitIndex;
            this.Portrait = this.PreviewedPortrait.Portrait;
            MetaManager.Instance.SaveOptions(null);
        }
        this.OnDiscardPortrait();
    }
    
    /// <summary>
    /// Keeps exactly one portrait highlighted.
    /// </summary>
    public void PreviewPortrait(PortraitContext entry) {
        for (int i = 0; i < this.Portraits.Count; i++) {
            this.Portraits[i].Highlight = false;
        }
        entry.Highlight = true;
        this.PreviewedPortrait = entry;
    }
    
    public void OnEditDynasty() {
        Ingame.Instance.MetaContext.ChangeDynastyPopup = true;
    }
    
    /// <summary>
    /// Also closes every meta popup, which ends both the commit path and the cancel path.
    /// </summary>
    public void OnDiscardPortrait() {
        if (this.PreviewedPortrait != null) {
            this.PreviewedPortrait.Highlight = false;
            this.PreviewedPortrait = null;
        }
        Ingame.Instance.MetaContext.OnCloseAllPopups();
    }
    
    /// <summary>
    /// Clears the edit buffer, so confirming without typing counts as cancelling.
    /// </summary>
    public void OnEditName() {
        this.NameEditMode = true;
        this.EditedName = null;
    }
    
    private void onChangeFriendComplete(bool success) {
        this.NameEditMode = false;
        Ingame.Instance.MetaContext.DefaultMetaRequestCallback(success);
    }
    
    public void OnConfirmName() {
        Debug.Log("New name: " + this.EditedName);
        // An edit is cancelled, with no request sent, when no friend is selected, when no name was
        // typed, or when the name is unchanged.
        if (this.SelectedFriend == null || string.IsNullOrEmpty(this.EditedName) || this.SelectedFriend.Name.Equals(this.EditedName)) {
            // Cancel name edit
            this.NameEditMode = false;
            return;
        }
        Ingame.Instance.MetaContext.SetTransactionInProgress(true);
        MetaManager.Instance.ManageFriend("Edit", this.SelectedFriend.FriendData.FriendsId, this.EditedName, this.onChangeFriendComplete);
        Tracking.Manager.TrackEvent("FriendNameChanged", "General");
    }
    
    public void OnDeleteFriend() {
        if (this.SelectedFriend == null) {
            return;
        }
        Ingame.Instance.MetaContext.DeleteFriendPopup = true;
    }

    /// <summary>
    /// Sends the delete request, then closes the popups and the details view at once, without
    /// waiting for the answer, which only ends edit mode.
    /// </summary>
    public void OnDeleteFriendConfirm() {
        if (this.SelectedFriend == null) {
            return;
        }
        Ingame.Instance.MetaContext.SetTransactionInProgress(true);
        MetaManager.Instance.ManageFriend("Delete", this.SelectedFriend.FriendData.FriendsId, null, this.onChangeFriendComplete);
        Ingame.Instance.MetaContext.OnCloseAllPopups();
        this.CloseFriendDetails();
        Tracking.Manager.TrackEvent("FriendDeleted", "General");
    }
    
    /// <summary>
    /// Sets the reward panel offset from the friend's level and the rank, and colours the 3x3
    /// window starting at that column and row. Cells outside it are greyed, and every tooltip is
    /// closed.
    /// </summary>
    public void SelectFriend(FriendEntryContext friend) {
        this.NameEditMode = false;
        this.SelectedFriend = friend;

        int friendLevel = friend.Level;
        int dynastyRank = this.DynastyRankNumber;
        this.RewardsPos = new Vector3(friendLevel * REWARD_X, (6 - dynastyRank) * REWARD_Y, 0);
        
        for (int i = 0; i < this.FriendRewards.Count; i++) {
            int col = i % 9;
            int row = i / 9;
            FriendRewardContext reward = this.FriendRewards[i];
            
            if (col >= friendLevel && col < friendLevel + 3 && row >= dynastyRank && row < dynastyRank + 3) {
                reward.IconColor = Color.white;
                reward.TextColor = TEXT_ON;
            }
            else {
                reward.IconColor = GREY;
                reward.TextColor = GREY;
            }
            reward.BackgroundColor = Color.black;
            reward.ShowTooltip = false;
        }
    }

    public void CloseFriendDetails() {
        this.NameEditMode = false;
        this.SelectedFriend = null;
    }

    /// <summary>
    /// Splits the stored ';' list and skips the player's own id and existing friends. The first
    /// remaining id becomes the current invite. The rest, including that current id, is written
    /// back, so the invite stays stored while the request runs. For example, "A;B;C" with B already
    /// a friend sends A and stores "A;C".
    /// </summary>
    private void handleInvites(string outstandingInvites) {
        var friendData = MetaManager.Instance.GetFriends();
        var invites = outstandingInvites.Split(';');
        
        this.currentlyProcessedInvite = null;
        string invites_left = null;
        for (int i = 0; i < invites.Length; i++) {
            string mentorId = invites[i];
            if (Updater.Instance.PlatformManager.UserId.Equals(mentorId)) {
                // Cannot befriend myself!
                continue;
            }
            
            if (friendData != null && friendData.ContainsKey(MetaManager.FriendToFriendsId(invites[i]))) {
                // Already a friend!
                continue;
            }
            
            if (this.currentlyProcessedInvite == null) {
                this.currentlyProcessedInvite = mentorId;
                invites_left = mentorId;
                continue;
            }

            invites_left += ";" + mentorId;
        }

        // If nothing is left to process, the stored key is deleted.
        if (this.currentlyProcessedInvite != null) {
            PlayerPrefs.SetString("OutstandingInvites", invites_left);
            Ingame.Instance.MetaContext.SetTransactionInProgress(true);
            MetaManager.Instance.ManageFriend("Add", this.currentlyProcessedInvite, null, this.onInviteCompleted);
            Debug.Log("Processing invite " + this.currentlyProcessedInvite + ", remaining: " + invites_left);
        }
        else {
            PlayerPrefs.DeleteKey("OutstandingInvites");
            Debug.Log("No more invites found!");
        }
    }
    
    /// <summary>
    /// Does nothing when offline or for guest accounts. Otherwise it copies the link and records
    /// both a copy event and a share-started event.
    /// </summary>
    public void CopyLinkToClipboard() {
        if (Ingame.Instance.MetaContext.HasNoInternetConnection(true) || Updater.Instance.PlatformManager.IsGuest) {
            return;
        }
        UniClipboard.SetText(this.InviteLink);
        Tracking.Manager.TrackEvent("InviteLinkCopyClicked", "General");
        Tracking.Manager.TrackEvent("InviteLinkShareStarted", "General");
    }
    
    /// <summary>
    /// Has the same offline and guest guard as copying. The platform's invite dialog is opened with
    /// three localized texts.
    /// </summary>
    public void InviteFriends() {
        if (Ingame.Instance.MetaContext.HasNoInternetConnection(true) || Updater.Instance.PlatformManager.IsGuest) {
            return;
        }
        Updater.Instance.PlatformManager.InviteFriends(
            LeanLocalization.GetTranslationText("InviteTitle"),
            LeanLocalization.GetTranslationText("InviteMessage"),
            LeanLocalization.GetTranslationText("InviteCTA"));
        Tracking.Manager.TrackEvent("InviteLinkShareClicked", "General");
        Tracking.Manager.TrackEvent("InviteLinkShareStarted", "General");
    }
};
