/*
 * Backs the bonus selection panel with bindable bonus entries, their remaining-time texts and a
 * speed entry, plus a nested entry type that activates its bonus once a reward is validated. The
 * constructor builds the speed entry and runs Update once so its text is filled. Later Update
 * calls refresh each listed entry from the GameModel's BonusManager and may open the video popup
 * when the speed bonus runs low.
 */
using Slash.Unity.DataBind.Core.Data;
using UnityEngine;

public class BonusSelectionContext : Context
{
	public class BonusEntry : GemPurchaseRewardContext, IVideoRewardProvider, IRewardProvider
	{
		public BonusEntry(BonusSelectionContext model, IAPPopupContext iapContext)
			: base(iapContext)
		{
			this.model = model;
		}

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

		public string BonusName
		{
			get
			{
				return bonusNameProperty.Value;
			}
			set
			{
				bonusNameProperty.Value = value;
			}
		}

		public string BonusEffect
		{
			get
			{
				return effectNameProperty.Value;
			}
			set
			{
				effectNameProperty.Value = value;
			}
		}

		public string EffectAmount
		{
			get
			{
				return effectAmountProperty.Value;
			}
			set
			{
				effectAmountProperty.Value = value;
			}
		}

		public string Duration
		{
			get
			{
				return durationProperty.Value;
			}
			set
			{
				durationProperty.Value = value;
			}
		}

		public string RemainingTime
		{
			get
			{
				return remainingTimeProperty.Value;
			}
			set
			{
				remainingTimeProperty.Value = value;
			}
		}

		public bool CallToActionEnabled
		{
			get
			{
				return callToActionEnabledProperty.Value;
			}
			set
			{
				callToActionEnabledProperty.Value = value;
			}
		}

		public string CallToActionIcon
		{
			get
			{
				return callToActionIconProperty.Value;
			}
			set
			{
				callToActionIconProperty.Value = value;
			}
		}

		public string ErrorText
		{
			get
			{
				return errorTextProperty.Value;
			}
			set
			{
				errorTextProperty.Value = value;
			}
		}

		/// <summary>
		/// The remaining time is read before ActivateBonus, so Prolonged only counts activations
		/// that extend a bonus that is still running. ShouldSave flags the game for saving.
		/// </summary>
		public override void OnRewardValidated()
		{
			Debug.Log("Activate bonus " + BonusName);
			if (model.model.BonusManager.GetRemainingBonusTime(BonusName) > 0f)
			{
				model.Prolonged++;
			}
			Ingame.Instance.ShouldSave = true;
			model.model.BonusManager.ActivateBonus(BonusName, 0f);
		}

		private BonusSelectionContext model;

		private readonly Property<string> bonusNameProperty = new Property<string>(null);

		private readonly Property<string> effectNameProperty = new Property<string>(null);

		private readonly Property<string> effectAmountProperty = new Property<string>(null);

		private readonly Property<string> durationProperty = new Property<string>(null);

		private readonly Property<string> remainingTimeProperty = new Property<string>(null);

		private readonly Property<bool> callToActionEnabledProperty = new Property<bool>(false);

		private readonly Property<string> callToActionIconProperty = new Property<string>(null);

		private readonly Property<string> errorTextProperty = new Property<string>(null);
	}

	/// <summary>
	/// When the remaining speed bonus time, as returned by GetRemainingBonusTime, falls below this
	/// value, Update may open the video popup.
	/// </summary>
	private const float SPEED_REMAINING_TIME_THRESHOLD = 720f;

	public int VideosWatched;

	public int Prolonged;

	private GameModel model;

	/// <summary>
	/// Holds the speed bonus time seen by the previous Update. It starts at 0, so the Update(0f) in
	/// the constructor cannot report a crossing.
	/// </summary>
	private float lastRemainingSpeedTime;

	private readonly Property<bool> blinkBonusButtonProperty = new Property<bool>(false);

	private readonly Property<string> bonusSelectionDescriptionProperty = new Property<string>(null);

	private readonly Property<BonusSelectionContext.BonusEntry> speedEntryProperty = new Property<BonusSelectionContext.BonusEntry>(null);

	private readonly Property<Collection<BonusSelectionContext.BonusEntry>> bonusEntriesProperty = new Property<Collection<BonusSelectionContext.BonusEntry>>(new Collection<BonusSelectionContext.BonusEntry>());

	private readonly Property<Collection<BonusSelectionContext.BonusEntry>> remainingTimeEntriesProperty = new Property<Collection<BonusSelectionContext.BonusEntry>>(new Collection<BonusSelectionContext.BonusEntry>());

	public BonusSelectionContext(GameModel model)
	{
		this.model = model;
		// The same object is both SpeedEntry and the first RemainingTimeEntries item, so the speed
		// entry receives the remaining-time text.
		BonusEntry bonusEntry = new BonusEntry(this, Ingame.Instance.MetaContext.IAPPopupContext);
		bonusEntry.BonusName = "SpeedBonus";
		SpeedEntry = bonusEntry;
		RemainingTimeEntries.Add(bonusEntry);
		// model is assigned before this call because Update reads its BonusManager.
		Update(0f);
	}

	public bool BlinkBonusButton
	{
		get
		{
			return blinkBonusButtonProperty.Value;
		}
		set
		{
			blinkBonusButtonProperty.Value = value;
		}
	}

	public string BonusSelectionDescription
	{
		get
		{
			return bonusSelectionDescriptionProperty.Value;
		}
		set
		{
			bonusSelectionDescriptionProperty.Value = value;
		}
	}

	public BonusSelectionContext.BonusEntry SpeedEntry
	{
		get
		{
			return speedEntryProperty.Value;
		}
		set
		{
			speedEntryProperty.Value = value;
		}
	}

	public Collection<BonusSelectionContext.BonusEntry> BonusEntries
	{
		get
		{
			return bonusEntriesProperty.Value;
		}
		set
		{
			bonusEntriesProperty.Value = value;
		}
	}

	public Collection<BonusSelectionContext.BonusEntry> RemainingTimeEntries
	{
		get
		{
			return remainingTimeEntriesProperty.Value;
		}
		set
		{
			remainingTimeEntriesProperty.Value = value;
		}
	}

	/// <summary>
	/// While the bonus is active this returns the time as a green rich-text string, and otherwise
	/// the localized InactiveBonus text. A time of exactly 0 counts as inactive.
	/// </summary>
	private string remainingBonusTime(string bonusName)
	{
		float remainingBonusTime = model.BonusManager.GetRemainingBonusTime(bonusName);
		if (remainingBonusTime > 0f)
		{
			return "<color=green>" + MIDEVIA.LocaHelper.AsTimeString(remainingBonusTime, true, false) + "</color>";
		}
		return Lean.LeanLocalization.GetTranslationText("InactiveBonus");
	}

	public void Update(float elapsed)
	{
		foreach (BonusEntry entry in RemainingTimeEntries)
		{
			entry.RemainingTime = this.remainingBonusTime(entry.BonusName);
		}
		float remainingBonusTime = model.BonusManager.GetRemainingBonusTime("SpeedBonus");
		// This is true only on the call where the time drops from at least 720 to below it. With
		// 725 last time and 718 now, it is true. The next call sees 718 as the last value and is
		// false, so there is one trigger per drop.
		bool crossedThreshold = lastRemainingSpeedTime >= SPEED_REMAINING_TIME_THRESHOLD && remainingBonusTime < SPEED_REMAINING_TIME_THRESHOLD;
		lastRemainingSpeedTime = remainingBonusTime;
		// The popup needs unblocked game input, a null LastOfflineData, more than 10 seconds since
		// startup and an active tab name ending in Game. If any check fails, the crossing is lost
		// because lastRemainingSpeedTime has already been updated.
		if (crossedThreshold && !Ingame.Instance.GameViewContext.PopupContext.BlockGameInput && model.LastOfflineData == null && Time.realtimeSinceStartup > 10f && Ingame.Instance.ActiveGameTab.EndsWith("Game"))
		{
			Ingame.Instance.GameViewContext.PopupContext.OnVideoIconClicked();
		}
	}
}
