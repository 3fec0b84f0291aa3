/*
 * Drives a step-based rating popup. Star buttons and option buttons are nested contexts that call
 * back into Rate and Select, and the Step property tells the view which page to show.
 * OnBeforeReset opens the popup at Step 0 and marks the rating as postponed; OnStartQuestions
 * moves to Step 1. Select records a negative at Step 1 and a positive at any later step, advancing
 * Step each time, and Rate sets Step to 6 for five stars or 5 otherwise. Answers are stored in the
 * Options model's BetaRating, which Update caches. A rated or rejected value keeps the popup from
 * opening again.
 */
using Slash.Unity.DataBind.Core.Data;

public class RatingContext : Context {
	/// <summary>
	/// One star button; OnSelect forwards its fixed Amount, 1 to 5, to Rate.
	/// </summary>
	public class StarContext : Context {
		private RatingContext parentContext;
		private readonly Property<int> amountProperty = new Property<int>();

		public StarContext(RatingContext parentContext, int amount) {
			this.parentContext = parentContext;
			Amount = amount;
		}

		public int Amount
		{
			get
			{
				return amountProperty.Value;
			}
			set
			{
				amountProperty.Value = value;
			}
		}

		public void OnSelect() {
			parentContext.Rate(Amount);
		}
	}

	/// <summary>
	/// Option button whose Label is the answer key and whose Details key appends Details, e.g.
	/// BadUI and BadUIDetails.
	/// </summary>
	public class OptionContext : Context {
		private RatingContext parentContext;
		private readonly Property<string> labelProperty = new Property<string>();
		private readonly Property<string> detailsProperty = new Property<string>();

		public OptionContext(RatingContext parentContext, string label) {
			this.parentContext = parentContext;
			Label = label;
			Details = label + "Details";
		}

		public string Label
		{
			get
			{
				return labelProperty.Value;
			}
			set
			{
				labelProperty.Value = value;
			}
		}

		public string Details
		{
			get
			{
				return detailsProperty.Value;
			}
			set
			{
				detailsProperty.Value = value;
			}
		}

		public void OnSelect() {
			parentContext.Select(Label);
		}
	}

	private static string[] NEGATIVES = new string[]{"BadStability", "BadPerformance", "BadUI", "BadAesthetics", "BadLoca", "BadContent"};
	private static string[] POSITIVES = new string[]{"GoodConcept", "GoodAddictive", "GoodAutomation", "GoodMeta", "GoodEvents", "GoodUpdates"};

	private static string[] NEGATIVES_SPINOFF = new string[]{"BadStability", "BadPerformance", "BadUI", "BadAesthetics", "BadLoca", "BadContent"};
	private static string[] POSITIVES_SPINOFF = new string[]{"GoodConcept", "GoodAddictive", "GoodAutomation", "GoodUpdates"};

	private Options model;
	/// <summary>
	/// Level at which the popup last opened. It starts at 0 and blocks a second opening at the same
	/// level.
	/// </summary>
	private int lastLevelShown;
	/// <summary>
	/// Chosen answer keys; they are only written by Select.
	/// </summary>
	private string negative;
	private string positive;

	private readonly Property<Collection<OptionContext>> negativesProperty = new Property<Collection<OptionContext>>();
	private readonly Property<Collection<OptionContext>> positivesProperty = new Property<Collection<OptionContext>>();
	private readonly Property<Collection<OptionContext>> currentOptionsProperty = new Property<Collection<OptionContext>>();
	private readonly Property<Collection<StarContext>> starsProperty = new Property<Collection<StarContext>>();
	private readonly Property<int> stepProperty = new Property<int>(0);
	private readonly Property<bool> showNotAgainProperty = new Property<bool>(false);
	
	/// <summary>
	/// The spin-off builds ask about fewer strengths, since they have no meta game or events.
	/// </summary>
	public RatingContext() {
		Stars = new Collection<StarContext>();
		for (int i = 1; i <= 5; i++) {
			Stars.Add(new StarContext(this, i));
		}
		Negatives = new Collection<OptionContext>();
		// The full lists are used when Updater.IsSOLVETRA is true.
		foreach (string negative in Updater.IsSOLVETRA ? NEGATIVES : NEGATIVES_SPINOFF) {
			Negatives.Add(new OptionContext(this, negative));
		}
		Positives = new Collection<OptionContext>();
		foreach (string positive in Updater.IsSOLVETRA ? POSITIVES : POSITIVES_SPINOFF) {
			Positives.Add(new OptionContext(this, positive));
		}
		CurrentOptions = Negatives;
	}

	public Collection<OptionContext> Negatives
	{
		get
		{
			return negativesProperty.Value;
		}
		set
		{
			negativesProperty.Value = value;
		}
	}

	public Collection<OptionContext> Positives
	{
		get
		{
			return positivesProperty.Value;
		}
		set
		{
			positivesProperty.Value = value;
		}
	}

	public Collection<OptionContext> CurrentOptions
	{
		get
		{
			return currentOptionsProperty.Value;
		}
		set
		{
			currentOptionsProperty.Value = value;
		}
	}

	public Collection<StarContext> Stars
	{
		get
		{
			return starsProperty.Value;
		}
		set
		{
			starsProperty.Value = value;
		}
	}

	public int Step
	{
		get
		{
			return stepProperty.Value;
		}
		set
		{
			stepProperty.Value = value;
		}
	}

	public bool ShowNotAgain
	{
		get
		{
			return showNotAgainProperty.Value;
		}
		set
		{
			showNotAgainProperty.Value = value;
		}
	}


	/// <summary>
	/// Must run before the other handlers, since all of them read or write model.
	/// </summary>
	public void Update(float elapsed) {
		if (Ingame.Instance.Options != model) {
			model = Ingame.Instance.Options;
		}
	}

	/// <summary>
	/// Opens the rating popup instead of the reset for a player who has not answered yet, at most
	/// once per level; the next reset at that level goes ahead. Returns true when it opened.
	/// </summary>
	public bool OnBeforeReset(string rolledReward) {
		int level = Ingame.Instance.CoreModel.Score.Level;
		if ((model.BetaRating != Options.RatingValue.NeverSeen && model.BetaRating != Options.RatingValue.Postponed) || level == lastLevelShown) {
			return false;
		}
		lastLevelShown = level;
		// The "never" choice is offered from the second time on.
		ShowNotAgain = model.BetaRating == Options.RatingValue.Postponed;
		// Marked as postponed before any answer, so closing with OnNotNow or OnSendFeedback lets
		// the popup return at a later level with the never option.
		model.BetaRating = Options.RatingValue.Postponed;
		// Resets the page and option list left over from a previous opening.
		Step = 0;
		CurrentOptions = Negatives;
		Tracking.Manager.TrackEvent(Tracking.Events.RatingPopupStart.ToString(), Tracking.EventCategories.UserSessions.ToString(), rolledReward);
		Ingame.Instance.MetaContext.RatingPopup = true;
		return true;
	}

	public void OnSendFeedback() {
		OptionsContext.SendEmailToSupport("Feedback", string.Empty, "feedback@gamestudio.example");
		Ingame.Instance.MetaContext.RatingPopup = false;
	}

	public void OnRateGame() {
		// This value leaves OnBeforeReset's allowed states, so the popup never opens again.
		model.BetaRating = Options.RatingValue.Star5AndRated;
		Ingame.Instance.MetaContext.RatingPopup = false;
		Ingame.Instance.MetaContext.OpenStorePage();
	}

	public void OnStartQuestions() {
		Step = 1;
	}

	public void OnNotNow() {
		Ingame.Instance.MetaContext.RatingPopup = false;
	}

	/// <summary>
	/// Rejected likewise stops all later openings.
	/// </summary>
	public void OnNever() {
		model.BetaRating = Options.RatingValue.Rejected;
		Ingame.Instance.MetaContext.RatingPopup = false;
	}

	public void Rate(int stars) {
		UnityEngine.Debug.Log("User rated " + stars);
		// The star count is stored as an offset from Star1; for example, 3 stars gives Star1 + 2.
		model.BetaRating = Options.RatingValue.Star1 + (stars - 1);
		if (stars == 5) {
			Step = 6;
		} else {
			Step = 5;
		}
	}

	public void Select(string selection) {
		// The first Select stores a negative and swaps in the positives. Every later call
		// overwrites the positive, and each call advances Step by one.
		if (Step == 1) {
			negative = selection;
			UnityEngine.Debug.Log("User selected negative option " + selection);
			CurrentOptions = Positives; 
		} else {
			positive = selection;
			UnityEngine.Debug.Log("User selected positive option " + selection);
		}
		Step++;
	}
}
