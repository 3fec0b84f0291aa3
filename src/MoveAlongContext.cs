/*
 * Drives the level-reset screen: it copies level, points and lore from the score model and
 * MetaManager into bindable properties, lays out a reward bar of segments over indices 0 to 60,
 * and sends reset, roll and reroll requests to MetaManager. Update runs each frame and compares
 * meta and inventory version counters and score values with stored copies. It acts only on a
 * change: it rebuilds the bar (initRewards), recalculates chances (updateRewardChances) or moves
 * the roll window (updateCurrentReward, updateMinMaxReward). A roll covers MAX_ROLL indices
 * starting at MinReward, and the target setters move that window. Server calls raise the shared
 * transaction flag. Their callbacks clear it, resume Ingame.Running and track gem purchases made
 * through the nested reward classes.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using MIDEVIA;
using Slash.Unity.DataBind.Core.Data;
using DG.Tweening;
using EventSystem = UnityEngine.EventSystems.EventSystem;
using StandaloneInputModule = UnityEngine.EventSystems.StandaloneInputModule;

public class MoveAlongContext : Context
{
	/// <summary>
	/// Start boost reward, paid in gems or earned by video. Guests get a local reset with the
	/// boost. Signed-in players get a server reset whose bonus flag matches how it was paid.
	/// </summary>
	public class StartBoostReward : GemPurchaseRewardContext, IVideoRewardProvider, IRewardProvider
	{
		private MoveAlongContext parent;
		/// <summary>
		/// Set only by ConsumePremiumCurrency, just before it calls OnRewardValidated.
		/// </summary>
		private bool isPremium;

		public StartBoostReward(MoveAlongContext parent, IAPPopupContext iapContext) : base(iapContext)
		{
			this.parent = parent;
		}

		/// <summary>
		/// No ad placement or full-video identifier is supplied; both getters return null.
		/// </summary>
		public string Placement
		{
			get
			{
				return null;
			}
		}

		public string FullVideoIdentifier
		{
			get
			{
				return null;
			}
		}

		public override void OnRewardValidated()
		{
			if (MetaManager.IsGuest)
			{
				parent.ExecuteResetAsGuest(true);
			}
			else
			{
				// The ad path sets bonusVideo and the gem path sets bonusGems, never both. The gem
				// purchase is tracked once the server confirms the reset. isPremium is cleared so
				// that a later ad reward is not counted as a gem purchase.
				parent.ExecuteLevelup(false, !isPremium, isPremium);
				isPremium = false;
			}
		}

		/// <summary>
		/// Gem payment goes straight to validation, with no confirmation dialog, unlike
		/// SkipResetReward and RerollReward.
		/// </summary>
		protected override void ConsumePremiumCurrency()
		{
			isPremium = true;
			OnRewardValidated();
		}
	}

	/// <summary>
	/// Gem purchase that levels up without a reset. Validation does nothing; the work happens in
	/// ConsumePremiumCurrency once the player confirms.
	/// </summary>
	public class SkipResetReward : GemPurchaseRewardContext
	{
		private MoveAlongContext parent;

		public SkipResetReward(MoveAlongContext parent, IAPPopupContext iapContext) : base(iapContext)
		{
			this.parent = parent;
		}

		public override void OnRewardValidated()
		{
		}

		protected override void ConsumePremiumCurrency()
		{
			// The in-progress flag is dropped while the confirmation dialog is open and raised
			// again only inside the confirm delegate, so a cancel leaves no transaction flagged.
			Ingame.Instance.MetaContext.SetTransactionInProgress(false);
			Ingame.Instance.MetaContext.SpendConfirmationContext.ShowConfirm("SkipReset", Price, delegate
			{
				Ingame.Instance.MetaContext.SetTransactionInProgress(true);
				// The purchase is tracked later, in resetCompleteCallback through
				// lastResetWasSkip, and only if the server reports success.
				parent.ExecuteLevelupWithoutReset();
			});
		}
	}

	/// <summary>
	/// Gem purchase that rerolls the reset reward. It uses the same confirm pattern as
	/// SkipResetReward, and afterReRollReward tracks the purchase on success.
	/// </summary>
	public class RerollReward : GemPurchaseRewardContext
	{
		private MoveAlongContext parent;

		public RerollReward(MoveAlongContext parent, IAPPopupContext iapContext) : base(iapContext)
		{
			this.parent = parent;
		}

		public override void OnRewardValidated()
		{
		}

		protected override void ConsumePremiumCurrency()
		{
			Ingame.Instance.MetaContext.SetTransactionInProgress(false);
			Ingame.Instance.MetaContext.SpendConfirmationContext.ShowConfirm("Reroll", Price, delegate
			{
				Ingame.Instance.MetaContext.SetTransactionInProgress(true);
				parent.ExecuteRerollReward();
			});
		}
	}

	/// <summary>
	/// One segment of the reward bar. leftPos and rightPos are reward indices in 0 to
	/// MAX_REWARD_INDEX, and AnchorPos holds the same bounds as fractions of the bar for layout and
	/// for hit testing in updateCurrentReward.
	/// </summary>
	public class RewardEntry : Context
	{
		private MoveAlongContext parent;
		internal int leftPos;
		internal int rightPos;
		internal string rewardType;

		private readonly Property<Vector2> anchorPosProperty = new Property<Vector2>();
		private readonly Property<Color> colorProperty = new Property<Color>();
		/// <summary>
		/// Amount and OldChance start at -1. setAmountForRewardEntry never sets Amount for token,
		/// event or blueprint entries, so those keep -1.
		/// </summary>
		private readonly Property<double> amountProperty = new Property<double>(-1);
		private readonly Property<double> oldChanceProperty = new Property<double>(-1);
		private readonly Property<double> chanceProperty = new Property<double>(0);
		private readonly Property<string> iconProperty = new Property<string>();
		private readonly Property<string> tooltipTextProperty = new Property<string>();

		public RewardEntry(MoveAlongContext parent, int leftPos, int rightPos, string rewardType)
		{
			this.parent = parent;
			this.leftPos = leftPos;
			this.rightPos = rightPos;
			this.rewardType = rewardType;
		}

		public Vector2 AnchorPos
		{
			get { return anchorPosProperty.Value; }
			set { anchorPosProperty.Value = value; }
		}

		public Color Color
		{
			get { return colorProperty.Value; }
			set { colorProperty.Value = value; }
		}

		public double Amount
		{
			get { return amountProperty.Value; }
			set { amountProperty.Value = value; }
		}

		public double OldChance
		{
			get { return oldChanceProperty.Value; }
			set { oldChanceProperty.Value = value; }
		}

		public double Chance
		{
			get { return chanceProperty.Value; }
			set { chanceProperty.Value = value; }
		}

		public string Icon
		{
			get { return iconProperty.Value; }
			set { iconProperty.Value = value; }
		}

		public string TooltipText
		{
			get { return tooltipTextProperty.Value; }
			set { tooltipTextProperty.Value = value; }
		}

		/// <summary>
		/// Makes this segment the roll target, and SetTarget moves the window to cover it.
		/// </summary>
		public void MaximizeChance()
		{
			parent.SetTarget(this, rewardType, leftPos, rightPos);
		}
	}

	/// <summary>
	/// Bar colors per reward kind, picked in addRewardEntry.
	/// </summary>
	public static Color COLOR_LORE = new Color(0, 0.5882353f, 0.53333336f);
	public static Color COLOR_DOUBLE_LORE = new Color(0, 0.3019608f, 0.2509804f);
	public static Color COLOR_GEMS = new Color(0.50980395f, 0.46666667f, 0.09019608f);
	public static Color COLOR_TOKEN = new Color(0.105882354f, 0.36862746f, 0.1254902f);
	public static Color COLOR_BLUEPRINT = new Color(0.14901961f, 0.19607843f, 0.21960784f);

	/// <summary>
	/// Reward indices run from 0 to 60, and a roll covers a window of MAX_ROLL (25) indices
	/// starting at MinReward.
	/// </summary>
	public const float MAX_REWARD_INDEX = 60;
	public const int MAX_ROLL = 25;

	private Score scoreModel;
	private GameModel gameModel;
	private bool isCoreGame;
	/// <summary>
	/// Segment holding the rolled index, set by updateCurrentReward. ExecuteLevelup reads its
	/// rewardType and Amount, so it has to be set before a level-up.
	/// </summary>
	private RewardEntry currentRewardEntry;
	private int currentInventoryVersion = -1;
	/// <summary>
	/// These flags record which paid path started the pending reset, so that resetCompleteCallback
	/// can track the matching purchase once.
	/// </summary>
	private bool lastResetWasSkip;
	private bool lastResetWasGemBoost;

	// Common.
	private readonly Property<int> levelProperty = new Property<int>(-1);
	/// <summary>
	/// The -1 start values differ from any non-negative score value, so the first Update copies
	/// those values in.
	/// </summary>
	private readonly Property<int> pointsProperty = new Property<int>(-1);
	private readonly Property<int> pointsOnResetProperty = new Property<int>(-1);
	private readonly Property<int> pointsFromMoneyProperty = new Property<int>(-1);
	private readonly Property<int> pointsFromMissionsProperty = new Property<int>(-1);
	private readonly Property<int> loreOnResetProperty = new Property<int>(-1);
	private readonly Property<int> orderOfMagnitudeProperty = new Property<int>(-1);
	private readonly Property<int> levelAfterResetProperty = new Property<int>(-1);
	private readonly Property<double> incomeAfterResetProperty = new Property<double>();
	private readonly Property<int> craftingLoreConversionRateProperty = new Property<int>(0);
	/// <summary>
	/// Fixed at 99 by the constructor.
	/// </summary>
	public int MAX_LEVEL { get; private set; }
	public int Level
	{
		get { return levelProperty.Value; }
		set { levelProperty.Value = value; }
	}

	public int Points
	{
		get { return pointsProperty.Value; }
		set { pointsProperty.Value = value; }
	}

	public int PointsOnReset
	{
		get { return pointsOnResetProperty.Value; }
		set { pointsOnResetProperty.Value = value; }
	}

	public int PointsFromMoney
	{
		get { return pointsFromMoneyProperty.Value; }
		set { pointsFromMoneyProperty.Value = value; }
	}

	public int PointsFromMissions
	{
		get { return pointsFromMissionsProperty.Value; }
		set { pointsFromMissionsProperty.Value = value; }
	}

	public int LoreOnReset
	{
		get { return loreOnResetProperty.Value; }
		set { loreOnResetProperty.Value = value; }
	}

	public int OrderOfMagnitude
	{
		get { return orderOfMagnitudeProperty.Value; }
		set { orderOfMagnitudeProperty.Value = value; }
	}

	public int LevelAfterReset
	{
		get { return levelAfterResetProperty.Value; }
		set { levelAfterResetProperty.Value = value; }
	}

	public double IncomeAfterReset
	{
		get { return incomeAfterResetProperty.Value; }
		set { incomeAfterResetProperty.Value = value; }
	}

	public int CraftingLoreConversionRate
	{
		get { return craftingLoreConversionRateProperty.Value; }
		set { craftingLoreConversionRateProperty.Value = value; }
	}

	// Level.
	private readonly Property<int> requiredExperienceProperty = new Property<int>(0);
	private readonly Property<bool> enoughXPProperty = new Property<bool>(false);
	private readonly Property<bool> showResetSummaryProperty = new Property<bool>(false);
	private readonly Property<bool> showRewardPanelProperty = new Property<bool>(false);
	private readonly Property<bool> offerResetBonusProperty = new Property<bool>(false);
	private readonly Property<bool> offerSkipResetProperty = new Property<bool>(false);

	public int RequiredExperience
	{
		get { return requiredExperienceProperty.Value; }
		set { requiredExperienceProperty.Value = value; }
	}

	public bool EnoughXP
	{
		get { return enoughXPProperty.Value; }
		set { enoughXPProperty.Value = value; }
	}

	public bool ShowResetSummary
	{
		get { return showResetSummaryProperty.Value; }
		set { showResetSummaryProperty.Value = value; }
	}

	public bool ShowRewardPanel
	{
		get { return showRewardPanelProperty.Value; }
		set { showRewardPanelProperty.Value = value; }
	}

	public bool OfferResetBonus
	{
		get { return offerResetBonusProperty.Value; }
		set { offerResetBonusProperty.Value = value; }
	}

	public bool OfferSkipReset
	{
		get { return offerSkipResetProperty.Value; }
		set { offerSkipResetProperty.Value = value; }
	}

	// Rolling Chances.
	private readonly Property<float> optimalMinRewardProperty = new Property<float>(0);
	/// <summary>
	/// Old values hold the window and chances from before the last roll, written by
	/// storeOldChances. OldMaxReward starts at 25, which matches a window starting at 0.
	/// </summary>
	private readonly Property<float> oldMinRewardProperty = new Property<float>(0);
	private readonly Property<float> maxRewardProperty = new Property<float>(0);
	private readonly Property<float> minRewardProperty = new Property<float>(0);
	private readonly Property<float> oldMaxRewardProperty = new Property<float>(MAX_ROLL);
	private readonly Property<float> userMinRewardProperty = new Property<float>(0);
	private readonly Property<float> userMaxRewardProperty = new Property<float>(0);
	private readonly Property<RewardEntry> targetRewardProperty = new Property<RewardEntry>();
	private readonly Property<bool> customTargetProperty = new Property<bool>(false);
	private readonly Property<float> currentRewardProperty = new Property<float>(0);
	private readonly Property<string> currentRewardTextProperty = new Property<string>();
	private readonly Property<string> currentRewardIconProperty = new Property<string>();
	private readonly Property<bool> videoAvailableProperty = new Property<bool>(false);
	private readonly Property<string> lastUnlockedProductProperty = new Property<string>();

	/// <summary>
	/// Last MetaManager.MetaVersion handled by Update; a mismatch marks the meta data as changed.
	/// </summary>
	private int metaVersion = -1;
	/// <summary>
	/// Reward index seen by the last updateCurrentReward. Update compares it with the live index to
	/// detect a new roll.
	/// </summary>
	private int pastRewardIndex = -1;
	/// <summary>
	/// Type the window aims at: "Best" for the default window starting at nextMinReward, a reward
	/// type after SetTarget, or null for a manual window.
	/// </summary>
	private string rewardTarget = "Best";
	/// <summary>
	/// Window bounds requested by SetTarget or the manual setters. updateMinMaxReward may clamp
	/// them before they reach MinReward and MaxReward.
	/// </summary>
	private float idealMinReward = -1;
	private float idealMaxReward = -1;

	public float OptimalMinReward
	{
		get { return optimalMinRewardProperty.Value; }
		set { optimalMinRewardProperty.Value = value; }
	}

	public float OldMinReward
	{
		get { return oldMinRewardProperty.Value; }
		set { oldMinRewardProperty.Value = value; }
	}

	public float MaxReward
	{
		get { return maxRewardProperty.Value; }
		set { maxRewardProperty.Value = value; }
	}

	public float MinReward
	{
		get { return minRewardProperty.Value; }
		set { minRewardProperty.Value = value; }
	}

	public float OldMaxReward
	{
		get { return oldMaxRewardProperty.Value; }
		set { oldMaxRewardProperty.Value = value; }
	}

	public float UserMinReward
	{
		get { return userMinRewardProperty.Value; }
		set { userMinRewardProperty.Value = value; }
	}

	public float UserMaxReward
	{
		get { return userMaxRewardProperty.Value; }
		set { userMaxRewardProperty.Value = value; }
	}

	public RewardEntry TargetReward
	{
		get { return targetRewardProperty.Value; }
		set { targetRewardProperty.Value = value; }
	}

	public bool CustomTarget
	{
		get { return customTargetProperty.Value; }
		set { customTargetProperty.Value = value; }
	}


	public float CurrentReward
	{
		get { return currentRewardProperty.Value; }
		set { currentRewardProperty.Value = value; }
	}

	public string CurrentRewardText
	{
		get { return currentRewardTextProperty.Value; }
		set { currentRewardTextProperty.Value = value; }
	}

	public string CurrentRewardIcon
	{
		get { return currentRewardIconProperty.Value; }
		set { currentRewardIconProperty.Value = value; }
	}

	public bool VideoAvailable
	{
		get { return videoAvailableProperty.Value; }
		set { videoAvailableProperty.Value = value; }
	}

	public string LastUnlockedProduct
	{
		get { return lastUnlockedProductProperty.Value; }
		set { lastUnlockedProductProperty.Value = value; }
	}

	// Reset.
	private readonly Property<StartBoostReward> startBoostProperty = new Property<StartBoostReward>();
	private readonly Property<SkipResetReward> skipResetProperty = new Property<SkipResetReward>();
	private readonly Property<RerollReward> rerollResetProperty = new Property<RerollReward>();
	/// <summary>
	/// Segments in ascending index order; initRewards clears and refills this collection.
	/// </summary>
	private readonly Property<Collection<RewardEntry>> rewardsProperty = new Property<Collection<RewardEntry>>(new Collection<RewardEntry>());
	private readonly Property<string> moneyLevelInfoProperty = new Property<string>();
	private readonly Property<bool> firstLevelAndNeedsMoreMoneyProperty = new Property<bool>(false);

	public StartBoostReward StartBoost
	{
		get { return startBoostProperty.Value; }
		set { startBoostProperty.Value = value; }
	}

	public SkipResetReward SkipReset
	{
		get { return skipResetProperty.Value; }
		set { skipResetProperty.Value = value; }
	}

	public RerollReward RerollReset
	{
		get { return rerollResetProperty.Value; }
		set { rerollResetProperty.Value = value; }
	}

	public Collection<RewardEntry> Rewards
	{
		get { return rewardsProperty.Value; }
		set { rewardsProperty.Value = value; }
	}

	public string MoneyLevelInfo
	{
		get { return moneyLevelInfoProperty.Value; }
		set { moneyLevelInfoProperty.Value = value; }
	}

	public bool FirstLevelAndNeedsMoreMoney
	{
		get { return firstLevelAndNeedsMoreMoneyProperty.Value; }
		set { firstLevelAndNeedsMoreMoneyProperty.Value = value; }
	}


	/// <summary>
	/// Rolled reward index for this game type, read from MetaManager; a negative value means no
	/// roll has been made yet.
	/// </summary>
	private int currentRewardIndex
	{
		get { return isCoreGame ? MetaManager.Instance.GetCoreRewardIndex() : MetaManager.Instance.GetEventRewardIndex(); }
	}

	/// <summary>
	/// Highest start the window may have. Before a roll it is twice PointsOnReset capped at 60: 18
	/// points give 36 and 40 points give 60. After a roll at index i it is i + 1.
	/// </summary>
	private int nextMinReward
	{
		get { return currentRewardIndex < 0 ? System.Math.Min(2 * PointsOnReset, (int)MAX_REWARD_INDEX) : (currentRewardIndex + 1); }
	}

	/// <summary>
	/// True only on level 1 of the core game while the points-to-lore rate from MetaManager is 10.
	/// </summary>
	private bool firstLevelOfFirstReincarnation { get { return scoreModel.Level == 1 && MetaManager.Instance.GetPointsToLore() == 10 && gameModel.GameType.Equals("CoreGame"); } }

	public MoveAlongContext(GameModel gameModel, IAPPopupContext iapContext)
	{
		MAX_LEVEL = 99;
		this.gameModel = gameModel;
		scoreModel = gameModel.Score;

		ShowRewardPanel = Updater.IsSOLVETRA;
		isCoreGame = gameModel.GameType.Equals("CoreGame");

		// Each reward gets a product name picked by game type; Update refreshes all three products
		// whenever the inventory version changes.
		StartBoost = new StartBoostReward(this, iapContext);
		StartBoost.ProductName = "ResetBonus";
		SkipReset = new SkipResetReward(this, iapContext);
		SkipReset.ProductName = isCoreGame ? "SkipReset" : "SkipResetEvent";
		RerollReset = new RerollReward(this, iapContext);
		RerollReset.ProductName = isCoreGame ? "RerollReset" : "RerollResetEvent";

		// initRewards needs isCoreGame to choose the reward table, and updateCurrentReward then
		// searches the segments it built.
		initRewards();
		updateCurrentReward();

		levelProperty.Value = gameModel.Score.Level;
		RequiredExperience = scoreModel.RequiredExperience;
		lastUnlockedProductProperty.Value = gameModel.Score.LastUnlockedProduct;
	}

	public void ExecuteLevelupWithoutBonus()
	{
		ExecuteLevelup(false, false, false);
	}

	public void ExecuteLevelupWithoutReset()
	{
		ExecuteLevelup(true, false, false);
	}

	/// <summary>
	/// Callback for RollResetGame, and through afterReRollReward for RerollResetGame. The chances
	/// of the window just rolled are saved first, then running and the transaction flag are
	/// restored whatever the result.
	/// </summary>
	private void afterRollReward(bool success)
	{
		storeOldChances();

		Ingame.Instance.Running = true;
		Ingame.Instance.MetaContext.SetTransactionInProgress(false);

		if (!success)
		{
			Ingame.Instance.MetaContext.ShowTransactionMessage("OutOfSyncMessage", null, false);
			Tracking.Manager.TrackException("ResetOutOfSync", false, null);
		}
	}

	private void afterReRollReward(bool success)
	{
		afterRollReward(success);
		if (success)
		{
			// The reroll purchase is tracked only when the server accepted it.
			RerollReset.TrackPurchase();
		}
	}

	private void storeOldChances()
	{
		OldMinReward = MinReward;
		OldMaxReward = MaxReward;
		foreach (var rewardEntry in Rewards)
		{
			rewardEntry.OldChance = rewardEntry.Chance;
		}
	}

	/// <summary>
	/// Sends the window start rounded to an int, so 36.4 is sent as 36. The result arrives in
	/// afterReRollReward.
	/// </summary>
	public void ExecuteRerollReward()
	{
		Ingame.Instance.MetaContext.SetTransactionInProgress(true);
		MetaManager.Instance.RerollResetGame(gameModel.GameType, (int)System.Math.Round(MinReward), afterReRollReward);
	}

	/// <summary>
	/// Guests reset locally: the game stops, the model resets with or without the start boost, then
	/// it is saved and restarted. No server call or transaction flag is involved.
	/// </summary>
	public void ExecuteResetAsGuest(bool restartBoost)
	{
		Ingame.Instance.Running = false;
		gameModel.DoLocalReset(restartBoost);
		Ingame.Instance.Storage.Save(gameModel, null, null, true, false);
		Ingame.Instance.OnRestart(true);

		CurrentRewardText = null;
		CurrentRewardIcon = null;
	}

	/// <summary>
	/// Guests skip rolling and reset at once. Other players roll only while no index has been
	/// rolled and the connection check passes; after a roll, calls do nothing.
	/// </summary>
	public void ExecuteRollReward()
	{
		if (MetaManager.IsGuest)
		{
			ExecuteResetAsGuest(false);
		}
		else if (currentRewardIndex < 0 && !Ingame.Instance.MetaContext.HasNoInternetConnection(true))
		{
			Ingame.Instance.Running = false;
			Ingame.Instance.MetaContext.SetTransactionInProgress(true);
			MetaManager.Instance.RollResetGame(gameModel.GameType, (int)System.Math.Round(MinReward), afterRollReward);
		}
	}

	/// <summary>
	/// Runs after MetaManager.ResetGame. Popups close and the game resumes on both outcomes. On
	/// success at most one purchase is tracked, and the gem boost takes precedence over the skip.
	/// </summary>
	private void resetCompleteCallback(bool success)
	{
		Ingame.Instance.MetaContext.SetTransactionInProgress(false);
		Ingame.Instance.GameViewContext.PopupContext.OnCloseAllPopups();
		Ingame.Instance.Running = true;

		if (success)
		{
			if (lastResetWasGemBoost)
			{
				StartBoost.TrackPurchase();
				lastResetWasGemBoost = false;
			}
			else if (lastResetWasSkip)
			{
				SkipReset.TrackPurchase();
				lastResetWasSkip = false;
			}
					
			CurrentRewardText = null;
			CurrentRewardIcon = null;
		}
		else
		{
			Ingame.Instance.MetaContext.ShowTransactionMessage("OutOfSyncMessage", null, false);
			Tracking.Manager.TrackException("ResetOutOfSync", false, null);
		}
	}

	/// <summary>
	/// Paid resets and event resets go straight to the server. A free core reset first calls
	/// RatingContext.OnBeforeReset and goes on only when it returns false. Because ||
	/// short-circuits, that hook runs only for free core resets.
	/// </summary>
	private void ExecuteLevelup(bool skipReset, bool bonusVideo, bool bonusGems)
	{
		if (skipReset || bonusVideo || bonusGems || gameModel.GameType.Equals("EventGame") || !Ingame.Instance.MetaContext.RatingContext.OnBeforeReset(currentRewardEntry.rewardType))
		{
			Tracking.Manager.LevelResetReward(currentRewardEntry.rewardType, (int)currentRewardEntry.Amount);

			// Both flags are set anew on every call, so flags left by a failed reset do not carry
			// over to the next one.
			lastResetWasSkip = skipReset;
			lastResetWasGemBoost = bonusGems;

			Ingame.Instance.Running = false;
			Ingame.Instance.GameViewContext.Deselect();

			Ingame.Instance.MetaContext.SetTransactionInProgress(true);
			MetaManager.Instance.ResetGame(gameModel.GameType, skipReset, bonusVideo, bonusGems, resetCompleteCallback);
		}
	}

	/// <summary>
	/// Core reward is 2 plus one per four levels of the Level property: Level 9 gives 2 +
	/// floor(9/4) = 4 and Level 12 gives 5. Event games get a flat 15.
	/// </summary>
	private int calcGemRewardAmount(int level)
	{
		int amount = (int)(2 + System.Math.Floor(Level / 4d));

		if (gameModel.GameType.Equals("EventGame"))
		{
			amount = 15;
		}

		return amount;
	}

	private void setAmountForRewardEntry(RewardEntry entry)
	{
		// Lore entries get LoreOnReset, doubled for DoubleLore, and gem entries get
		// calcGemRewardAmount. The other kinds get only a tooltip built from rich-text size and
		// sprite tags.
		if (entry.rewardType.Equals("DoubleLore"))
		{
			double amount = LoreOnReset * 2;
			entry.Amount = amount;
			entry.TooltipText = "<size=+6><sprite=\"Lore\" index=0></size> " + MIDEVIA.LocaHelper.AsExponentialString(amount, false, false, 4, 1, true, false);
			return;
		}
		if (entry.rewardType.Equals("Lore"))
		{
			double amount = LoreOnReset;
			entry.Amount = amount;
			entry.TooltipText = "<size=+6><sprite=\"Lore\" index=0></size> " + MIDEVIA.LocaHelper.AsExponentialString(amount, false, false, 4, 1, true, false);
			return;
		}
		if (entry.rewardType.Equals("Gems"))
		{
			int amount = calcGemRewardAmount(Level);
			entry.Amount = amount;
			entry.TooltipText = "<size=+6><sprite=\"Premium\" index=0></size> " + MIDEVIA.LocaHelper.AsExponentialString(amount, false, false, 4, 1, true, false);
			return;
		}
		// Token entries show a count of one with a sprite named after the reward type. Any type
		// left over shows its raw string, which addRewardEntry looks up as a factory.
		if (entry.rewardType.StartsWith("Token"))
		{
			entry.TooltipText = "1x <size=+6><sprite=\"" + entry.rewardType + "\" index=0></size>";
			return;
		}
		if (entry.rewardType.StartsWith("Event"))
		{
			entry.TooltipText = "Event Blueprint Pack Token";
			return;
		}
		entry.TooltipText = entry.rewardType;
	}

	/// <summary>
	/// AnchorPos maps indices to bar fractions as index/60 + 0.002. A left of 0 maps to 0 and a
	/// right of 0 maps to the full bar, 1. For example, 15..30 gives (0.252, 0.502).
	/// </summary>
	private RewardEntry addRewardEntry(int leftPos, int rightPos, string rewardType)
	{
		var newEntry = new RewardEntry(this, leftPos, rightPos, rewardType);

		float left = leftPos > 0 ? ((float)leftPos / MAX_REWARD_INDEX) + 0.002f : 0;
		float right = rightPos > 0 ? ((float)rightPos / MAX_REWARD_INDEX) + 0.002f : 1f;
		newEntry.AnchorPos = new Vector2(left, right);

		// Contains matches every type holding "Lore", DoubleLore included.
		if (rewardType.Contains("Lore"))
		{
			newEntry.Icon = "Lore";
			newEntry.Color = rewardType.Equals("DoubleLore") ? COLOR_DOUBLE_LORE : COLOR_LORE;

			setAmountForRewardEntry(newEntry);
		}
		else if (rewardType.Equals("Gems"))
		{
			newEntry.Icon = "Premium";
			setAmountForRewardEntry(newEntry);
			newEntry.Color = COLOR_GEMS;
		}
		else if (rewardType.StartsWith("Token") || rewardType.StartsWith("Event"))
		{
			newEntry.Icon = rewardType.StartsWith("Event") ? $"Items/EventProducts/{rewardType}" : rewardType;
			newEntry.Color = COLOR_TOKEN;
		}
		else
		{
			// An unknown factory id leaves the icon null.
			var factoryModel = Ingame.Instance.CoreModel.GetFactory(rewardType);
			newEntry.Icon = factoryModel == null ? null : factoryModel.Template.Icon;
			newEntry.Color = COLOR_BLUEPRINT;
		}

		Rewards.Add(newEntry);

		return newEntry;
	}

	/// <summary>
	/// Rebuilds the bar from the reward table. Keys, sorted ascending, are segment ends; each
	/// segment starts where the previous one ended, and the last is stretched to 60. Keys 10, 25,
	/// 40 give 0..10, 10..25, 25..60. A null or empty table gives one Lore segment over the whole
	/// bar.
	/// </summary>
	private void initRewards()
	{
		currentRewardEntry = null;
		Rewards.Clear();

		var rewards = isCoreGame ? MetaManager.Instance.GetCoreRewards() : MetaManager.Instance.GetEventRewards();
		var rewardCount = rewards != null ? rewards.Count : 0;
		var lastRewardType = "Lore"; // First reward is always lore.
		var foundTargetEntry = false;

		if (rewardCount > 0)
		{
			var minLength = 0;
			foreach (var reward in rewards.OrderBy(r => r.Key))
			{
				// Rewards.Count serves as the loop position, which works because the collection
				// was cleared above.
				var maxLength = Rewards.Count < rewardCount - 1 ? reward.Key : (int)MAX_REWARD_INDEX;
				lastRewardType = reward.Value;

				var newEntry = addRewardEntry(minLength, maxLength, lastRewardType);
				minLength = maxLength;

				// If the stored target type still exists, the window is aimed again at its new
				// segment; when the type occurs more than once, the last match wins.
				if (lastRewardType.Equals(rewardTarget))
				{
					// Specific target is still active.
					SetTarget(newEntry, lastRewardType, newEntry.leftPos, maxLength);
					foundTargetEntry = true;
				}
			}
		}
		else
		{
			addRewardEntry(0, (int)MAX_REWARD_INDEX, lastRewardType);
		}

		// A null target means a manual window, whose bounds are kept. "Best" never matches a
		// reward type here, so it is set again through SetBestAsTarget.
		if (!foundTargetEntry && rewardTarget != null)
		{
			// Specific target cleared.
			SetBestAsTarget();
		}

		updateRewardChances();

		Ingame.Instance.MetaContext.UpdateTooManyBlueprints();
	}

	/// <summary>
	/// Chance is the overlap of a segment with the window [MinReward, MinReward + 25], divided by
	/// 25 and never negative. The last segment's end is pushed to 86, so indices past 60 count
	/// toward it. With MinReward 20, segment 10..25 gives (25-20)/25 = 0.2 and segment 25..60 gives
	/// (45-25)/25 = 0.8.
	/// </summary>
	private void updateRewardChances()
	{
		foreach (var entry in Rewards)
		{
			var entryStart = System.Math.Max(entry.leftPos, MinReward);
			var entryEnd = System.Math.Min(entry.rightPos < MAX_REWARD_INDEX ? entry.rightPos : entry.rightPos + MAX_ROLL + 1, MinReward + MAX_ROLL);
			entry.Chance = System.Math.Max((entryEnd - entryStart) / (float)MAX_ROLL, 0);
		}
	}

	/// <summary>
	/// Guard that makes a nested call to updateMinMaxReward return at once while one is running.
	/// </summary>
	private bool minMaxUpdateActive;

	/// <summary>
	/// The target start is nextMinReward for "Best", or else the ideal bounds. When it differs from
	/// MinReward, a start above nextMinReward or below 0 is clamped into 0..nextMinReward, and the
	/// end becomes start + 25, capped at 60. With nextMinReward 36, an ideal start of 50 becomes
	/// 36..60.
	/// </summary>
	private void updateMinMaxReward()
	{
		if (minMaxUpdateActive)
		{
			return;
		}

		minMaxUpdateActive = true;
		var minTargetReward = MinReward;
		var maxTargetReward = MaxReward;
		if (rewardTarget != null && rewardTarget.Equals("Best"))
		{
			minTargetReward = nextMinReward;
		}
		else
		{
			minTargetReward = idealMinReward;
			maxTargetReward = idealMaxReward;
		}

		if (MinReward != minTargetReward)
		{
			if (minTargetReward > nextMinReward || minTargetReward < 0)
			{
				minTargetReward = System.Math.Min(System.Math.Max(minTargetReward, 0), nextMinReward);

				StandaloneInputModule currentMenu = EventSystem.current.GetComponent<StandaloneInputModule>();
				// Deactivate the standalone input module so that it desn't override the selection.
				currentMenu.DeactivateModule();
				// Step two: reactivate the standalone input module.
				currentMenu.ActivateModule();

				MinReward = MinReward > 59f ? 59f : 1f;
				MaxReward = MaxReward > 59f ? 59f : 1f;
			}

			maxTargetReward = System.Math.Min(minTargetReward + MAX_ROLL, MAX_REWARD_INDEX);

			MinReward = minTargetReward;
			MaxReward = maxTargetReward;
		}

		// The user bounds get the target even when MinReward was already equal to it.
		UserMinReward = minTargetReward;
		UserMaxReward = maxTargetReward;

		updateRewardChances();
		minMaxUpdateActive = false;
	}

	/// <summary>
	/// Puts the window back at its default, then applies any custom target through
	/// updateMinMaxReward. It then picks the segment holding the rolled index by testing
	/// CurrentReward/60 against (AnchorPos.x, AnchorPos.y]: index 20 gives 0.333, which falls in
	/// 15..30 at (0.252, 0.502). A bar with one segment always matches.
	/// </summary>
	private void updateCurrentReward()
	{
		pastRewardIndex = currentRewardIndex;
		float currentIndex = pastRewardIndex;

		ShowResetSummary = pastRewardIndex < 0;

		float newMinTargetReward = System.Math.Min(nextMinReward, MAX_REWARD_INDEX);
		float newMaxTargetReward = System.Math.Min(newMinTargetReward + MAX_ROLL, MAX_REWARD_INDEX);
		CurrentReward = currentIndex;
		// Skip is offered from level 2 in the core game, and at any level in events, but only
		// after a roll.
		OfferSkipReset = (Level >= 2 || gameModel.GameType.Equals("EventGame")) && !ShowResetSummary;
		OptimalMinReward = newMinTargetReward;
		MinReward = newMinTargetReward;
		MaxReward = newMaxTargetReward;
		updateMinMaxReward();

		currentRewardEntry = null;
		foreach (var rewardEntry in Rewards)
		{
			var targetReward = CurrentReward / MAX_REWARD_INDEX;
			var isTargetEntry = targetReward > rewardEntry.AnchorPos.x && targetReward <= rewardEntry.AnchorPos.y;
			if (isTargetEntry || Rewards.Count == 1)
			{
				currentRewardEntry = rewardEntry;
				CurrentRewardIcon = rewardEntry.Icon;
				// Lore and gem segments show their formatted amount; other kinds show a count of
				// one.
				if(rewardEntry.rewardType.Contains("Lore") || rewardEntry.rewardType.Equals("Gems"))
				{
					CurrentRewardText = MIDEVIA.LocaHelper.AsExponentialString(rewardEntry.Amount, false, false, 2, 1, true, false);
				}
				else
				{
					CurrentRewardText = "1x";
				}
			}
		}
	}

	/// <summary>
	/// Lore on reset is PointsOnReset^(1 + Level/100) times the rate, rounded. 100 points at level
	/// 10 with rate 10 give 100^1.1 ≈ 158.5, times 10 ≈ 1585.
	/// </summary>
	private void updateCraftingLoreConversionRate()
	{
		CraftingLoreConversionRate = MetaManager.Instance.GetPointsToLoreWithPremium();
		var loreOnReset = System.Math.Pow(PointsOnReset, Level * 0.01 + 1) * CraftingLoreConversionRate;
		LoreOnReset = (int)System.Math.Round(loreOnReset);
	}

	///<summary>
	/// Gets called every frame as long as MoveAlongContext is active.
	/// </summary>
	/// <param name="elapsed">The duration in seconds since the last call.</param>
	public void Update(float elapsed)
	{
		// The version counters are read once per frame. metaUpdated and inventoryUpdated keep
		// their values for the whole frame, even after the stored copies change below.
		var currentMetaVersion = MetaManager.Instance.MetaVersion;
		var currentInventoryVersion = PremiumManager.InventoryVersion;
		bool metaUpdated = metaVersion != currentMetaVersion;
		bool inventoryUpdated = this.currentInventoryVersion != currentInventoryVersion;

		if (!MetaManager.IsGuest)
		{
			var metaLevel = isCoreGame ? MetaManager.Instance.GetCoreLevel() : MetaManager.Instance.GetEventLevel();
			var metaPoints = isCoreGame ? MetaManager.Instance.GetCorePoints() : MetaManager.Instance.GetEventPoints();

			// Server level and points overwrite the local score model only on a meta or inventory
			// change, and only when the level is above 0 and the points are not negative.
			if (metaLevel > 0 && metaPoints >= 0)
			{
				if (metaUpdated || inventoryUpdated)
				{
					updateCraftingLoreConversionRate();
					metaVersion = currentMetaVersion;
					scoreModel.Level = metaLevel;
					scoreModel.Points = metaPoints;
					scoreModel.SubmitLevelScore();
				}
			}
		}

		// This compares against the score model, which the block above may just have updated.
		var scoreModelLevel = scoreModel.Level;

		bool levelUpdated = scoreModelLevel != Level;
		if (levelUpdated)
		{
			Level = scoreModelLevel;
			RequiredExperience = scoreModel.RequiredExperience;
			OfferSkipReset = (Level >= 2 || gameModel.GameType.Equals("EventGame")) && !ShowResetSummary;
		}

		var metaPointsNow = scoreModel.Points;
		if (Points != metaPointsNow)
		{
			Points = metaPointsNow;
		}

		var pointsFromMoneyNow = scoreModel.PointsFromMoney;
		if (PointsFromMoney != pointsFromMoneyNow)
		{
			PointsFromMoney = pointsFromMoneyNow;
		}

		// -1 marks a game without missions.
		var pointsFromMissionsNow = scoreModel.HasMissions ? scoreModel.PointsFromMissions : -1;
		if (PointsFromMissions != pointsFromMissionsNow)
		{
			PointsFromMissions = pointsFromMissionsNow;
		}

		var currentPointsOnReset = scoreModel.PointsOnReset;
		bool pointsOnResetUpdated = currentPointsOnReset != PointsOnReset;
		// Lore on reset and the money hint are recalculated when points on reset, meta or
		// inventory change. The hint shows either the first-level text or the money needed for the
		// next point.
		if (pointsOnResetUpdated || metaUpdated || inventoryUpdated)
		{
			PointsOnReset = currentPointsOnReset;

			updateCraftingLoreConversionRate();

			FirstLevelAndNeedsMoreMoney = firstLevelOfFirstReincarnation && currentPointsOnReset < RequiredExperience;
			if (FirstLevelAndNeedsMoreMoney)
			{
				MoneyLevelInfo = Lean.LeanLocalization.GetTranslationText("FirstLevelAndNeedsMoreMoney");
			}
			else
			{
				var neededForNextPoint = scoreModel.GetMoneyForNextMoneyFamePoint();
				MoneyLevelInfo = string.Format(Lean.LeanLocalization.GetTranslationText("NeededMoneyForNextPointFormat"), MIDEVIA.LocaHelper.AsExponentialString(neededForNextPoint, true, false, 2, 1, true, false));
			}

			// metaVersion is also stored here, so a meta change is handled once even for guests or
			// invalid server values, which skip the earlier block.
			metaVersion = currentMetaVersion;
		}

		var currentRewardIndex = this.currentRewardIndex;
		// metaUpdated is the value captured at the top of the frame, so it still holds after
		// metaVersion was stored above.
		bool rewardIndexUpdated = pastRewardIndex != currentRewardIndex || levelUpdated || (metaUpdated && currentRewardIndex < 0);
		if (rewardIndexUpdated)
		{
			// A level change, or new meta (its reward table) or a cleared index before a roll,
			// rebuilds the whole bar. A plain index change only needs new chances.
			if (levelUpdated || currentRewardIndex < 0)
			{
				initRewards();
			}
			else
			{
				updateRewardChances();
			}
		}

		// Amounts depend on LoreOnReset and Level, so they are refreshed before
		// updateCurrentReward reads them for the current reward text.
		if (rewardIndexUpdated || pointsOnResetUpdated || inventoryUpdated)
		{
			foreach (var rewardEntry in Rewards)
			{
				setAmountForRewardEntry(rewardEntry);
			}

			updateCurrentReward();
		}

		if (OrderOfMagnitude != scoreModel.MoneyBase10)
		{
			OrderOfMagnitude = scoreModel.MoneyBase10;
		}

		// For example, 40 points plus 70 on reset against 100 required gives true.
		EnoughXP = Points + PointsOnReset >= RequiredExperience;

		LevelAfterReset = scoreModel.GetLevelAfterReset(false);

		// Income after reset is looked up only when a Level achievement template exists; otherwise
		// the previous value stays.
		if (gameModel.BonusManager.AchievementTemplates.ContainsKey(Score.ScoreType.Level))
		{
			IncomeAfterReset = gameModel.BonusManager.AchievementTemplates[Score.ScoreType.Level].GetEffectForRank(LevelAfterReset);
		}

		// The inventory version is stored only after every inventory-driven update of this frame,
		// and then the three products refresh.
		if (inventoryUpdated)
		{
			this.currentInventoryVersion = currentInventoryVersion;
			StartBoost.UpdateProduct();
			SkipReset.UpdateProduct();
			RerollReset.UpdateProduct();
		}
		VideoAvailable = Updater.Instance.PlatformManager.IsAdAvailableForPlacement("Level_Start");
		// && binds tighter than ||. The bonus is offered when it is not active and either the
		// summary is hidden, or a video can be shown outside SOLVETRA.
		OfferResetBonus = !gameModel.BonusManager.IsResetBonusActive() && (!ShowResetSummary || !Updater.IsSOLVETRA && VideoAvailable);
		LastUnlockedProduct = scoreModel.LastUnlockedProduct;
	}

	/// <summary>
	/// Bounds of -1 make SetTarget set the ideal window to -26..-1. updateMinMaxReward ignores
	/// those bounds for "Best" and starts at nextMinReward.
	/// </summary>
	public void SetBestAsTarget()
	{
		SetTarget(null, "Best", -1, -1);
		CustomTarget = false;
	}

	/// <summary>
	/// Pins the left edge at the current user start, truncated, so UserMinReward 12.7 gives 12..37.
	/// updateMinMaxReward may then clamp the start and cap the end at 60.
	/// </summary>
	public void SetManualLeftTarget()
	{
		rewardTarget = null;
		TargetReward = null;
		CustomTarget = true;
		idealMinReward = (int)UserMinReward;
		idealMaxReward = (int)UserMinReward + MAX_ROLL;
		updateMinMaxReward();
	}

	/// <summary>
	/// Pins the right edge, so UserMaxReward 50 gives 25..50. A start below 0 is clamped by
	/// updateMinMaxReward.
	/// </summary>
	public void SetManualRightTarget()
	{
		rewardTarget = null;
		TargetReward = null;
		CustomTarget = true;
		idealMinReward = (int)UserMaxReward - MAX_ROLL;
		idealMaxReward = (int)UserMaxReward;
		updateMinMaxReward();
	}

	/// <summary>
	/// A segment reaching the bar end (right of 60 or more) gets a window starting at its left. Any
	/// other segment gets a window ending at its right. Segment 10..25 gives -15..10, segment
	/// 40..60 gives 40..65, and updateMinMaxReward then clamps and caps these.
	/// </summary>
	public void SetTarget(RewardEntry targetEntry, string target, int left, int right)
	{
		TargetReward = targetEntry;
		rewardTarget = target;

		if (right >= MAX_REWARD_INDEX)
		{
			idealMinReward = left;
			idealMaxReward = left + MAX_ROLL;
		}
		else
		{
			idealMaxReward = right;
			idealMinReward = right - MAX_ROLL;
		}

		updateMinMaxReward();
	}
}
