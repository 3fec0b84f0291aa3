/*
 * Mirrors the tutorial progress of an FTUEManager into bindable flags that hide, lock and unlock
 * parts of the game screen. When the manager is already at or past Part1Completed, the constructor
 * unlocks everything at once. After that, GameViewContext.Update calls Update each tick. Update
 * compares the manager's step with the last one it applied and, only on a change, sets that step's
 * instruction key and visibility flags, then recomputes the feature-blocked flags.
 * completeIntroduction and OnSkipTutorial are the two ways the tutorial ends early, and both share
 * the SkippedTutorial flag with Update.
 */
using Slash.Unity.DataBind.Core.Data;

public class FTUEContext : Context {

    private FTUEManager manager;
    /// <summary>
    /// Starts true and stays so until the first Update recomputes it from the last applied step and
    /// SkippedTutorial.
    /// </summary>
    private readonly Property<bool> tutorialIncompleteProperty = new Property<bool>(true);
    private readonly Property<bool> hideEverythingButFactorySelectionProperty = new Property<bool>(true);
    private readonly Property<bool> hideResearchProperty = new Property<bool>(true);
    private readonly Property<bool> sellUnlockedProperty = new Property<bool>(false);
    private readonly Property<bool> buyUnlockedProperty = new Property<bool>(false);
    private readonly Property<bool> allowSkipProperty = new Property<bool>(false);

    /// <summary>
    /// Feature gates that are overwritten on every step change from the step's position in the Step
    /// enum, at the end of Update.
    /// </summary>
    private readonly Property<bool> researchBlockedProperty = new Property<bool>(false);
    private readonly Property<bool> vendorsBlockedProperty = new Property<bool>(false);
    private readonly Property<bool> autoBuildBlockedProperty = new Property<bool>(false);
    private readonly Property<bool> blueprintsBlockedProperty = new Property<bool>(false);
    private readonly Property<bool> expeditionsBlockedProperty = new Property<bool>(false);

    /// <summary>
    /// Set by both completeIntroduction and OnSkipTutorial. While it is true, the BuyArrows and
    /// LevelUp steps leave the unlock flags untouched and Part1Completed does not call
    /// OnSkipTutorial.
    /// </summary>
    private readonly Property<bool> skippedTutorialProperty = new Property<bool>(false);

    private readonly Property<string> instructionTextProperty = new Property<string>();
    private readonly Property<int> currentStepProperty = new Property<int>();
    private readonly Property<int> maxStepsProperty = new Property<int>();

    /// <summary>
    /// The last step Update applied. Because it starts at Completed, the first Update runs the
    /// switch for any manager step other than Completed.
    /// </summary>
    private FTUEManager.Step currentStep = FTUEManager.Step.Completed;

    public FTUEContext(FTUEManager manager) {
        this.manager = manager;

        // A fixed count for display; it is not derived from the Step enum.
        this.MaxSteps = 8;

        // A game already past the first part goes straight to the unlocked state before any Update
        // runs.
        if (manager.CurrentStep >= FTUEManager.Step.Part1Completed) {
            completeIntroduction();
        }
    }

    public bool TutorialIncomplete {
        get { return this.tutorialIncompleteProperty.Value; }
        set { this.tutorialIncompleteProperty.Value = value; }
    }

    public bool HideEverythingButFactorySelection {
        get { return this.hideEverythingButFactorySelectionProperty.Value; }
        set { this.hideEverythingButFactorySelectionProperty.Value = value; }
    }

    public bool HideResearch {
        get { return this.hideResearchProperty.Value; }
        set { this.hideResearchProperty.Value = value; }
    }

    public bool SellUnlocked {
        get { return this.sellUnlockedProperty.Value; }
        set { this.sellUnlockedProperty.Value = value; }
    }

    public bool BuyUnlocked {
        get { return this.buyUnlockedProperty.Value; }
        set { this.buyUnlockedProperty.Value = value; }
    }

    public bool AllowSkip {
        get { return this.allowSkipProperty.Value; }
        set { this.allowSkipProperty.Value = value; }
    }

    public bool ResearchBlocked {
        get { return this.researchBlockedProperty.Value; }
        set { this.researchBlockedProperty.Value = value; }
    }

    public bool VendorsBlocked {
        get { return this.vendorsBlockedProperty.Value; }
        set { this.vendorsBlockedProperty.Value = value; }
    }

    public bool AutoBuildBlocked {
        get { return this.autoBuildBlockedProperty.Value; }
        set { this.autoBuildBlockedProperty.Value = value; }
    }

    public bool BlueprintsBlocked {
        get { return this.blueprintsBlockedProperty.Value; }
        set { this.blueprintsBlockedProperty.Value = value; }
    }

    public bool ExpeditionsBlocked {
        get { return this.expeditionsBlockedProperty.Value; }
        set { this.expeditionsBlockedProperty.Value = value; }
    }

    public bool SkippedTutorial {
        get { return this.skippedTutorialProperty.Value; }
        set { this.skippedTutorialProperty.Value = value; }
    }

    public string InstructionText {
        get { return this.instructionTextProperty.Value; }
        set { this.instructionTextProperty.Value = value; }
    }

    public int CurrentStep {
        get { return this.currentStepProperty.Value; }
        set { this.currentStepProperty.Value = value; }
    }

    public int MaxSteps {
        get { return this.maxStepsProperty.Value; }
        set { this.maxStepsProperty.Value = value; }
    }

    public void Update(float elapsed) {
        // Recomputed on every call, before the change check, from the step applied last time.
        // Part1Completed relies on this value still describing the previous step when it calls
        // OnSkipTutorial.
        TutorialIncomplete = currentStep < FTUEManager.Step.Part1Completed && !SkippedTutorial;
        // Everything below runs only when the manager's step changed, so flags set elsewhere, such
        // as by OnSkipTutorial, stay as they are until the next step change.
        if (currentStep != manager.CurrentStep) {
            currentStep = manager.CurrentStep;
            // Exposes the enum's numeric value for binding.
            CurrentStep = (int)currentStep;
            switch (currentStep) {
                /*
                 * Tutorial
                 */
                case FTUEManager.Step.Speedup:
                    this.InstructionText = "FTUE_Speedup";
                    BuyUnlocked = SellUnlocked = false;
                    HideResearch = HideEverythingButFactorySelection = true;
                    AllowSkip = false;
                    // Pauses the game while the consent dialog is open; the callback resumes it
                    // whatever the player answers.
                    if (PersonalizedAdsConsent.PlayerNeedsToProvideConsent()) {
                        Ingame.Instance.Running = false;
                        PersonalizedAdsConsent.AskForConsentIfNeeded(delegate (bool consense)
						{
							Ingame.Instance.Running = true;
						}, false);
                    }
                    break;
                case FTUEManager.Step.SellStorage:
                    this.InstructionText = "FTUE_SellStorage";
                    BuyUnlocked = false; SellUnlocked = true;
                    HideResearch = HideEverythingButFactorySelection = true;
                    AllowSkip = false;
                    break;
                case FTUEManager.Step.Upgrade:
                    this.InstructionText = "FTUE_Upgrade";
                    BuyUnlocked = SellUnlocked = true;
                    HideResearch = HideEverythingButFactorySelection = true;
                    AllowSkip = false;
                    break;
                case FTUEManager.Step.BuyClub:
                    this.InstructionText = "FTUE_BuyClub";
                    BuyUnlocked = SellUnlocked = true;
                    HideEverythingButFactorySelection = true;
                    HideResearch = false;
                    AllowSkip = false;
                    break;
                case FTUEManager.Step.DragUnits:
                    this.InstructionText = "FTUE_DragUnits";
                    BuyUnlocked = SellUnlocked = true;
                    HideResearch = HideEverythingButFactorySelection = false;
                    AllowSkip = false;
                    break;
                // From this step on, skipping is allowed, and the unlock flags are only reset when
                // the tutorial was not skipped.
                case FTUEManager.Step.BuyArrows:
                    this.InstructionText = "FTUE_BuyArrows";
                    AllowSkip = true;
                    if (!SkippedTutorial) {
                        BuyUnlocked = SellUnlocked = true;
                        HideResearch = HideEverythingButFactorySelection = false;
                    }
                    break;
                case FTUEManager.Step.LevelUp:
                    this.InstructionText = "FTUE_LevelUp";
                    AllowSkip = true;
                    if (!SkippedTutorial) {
                        BuyUnlocked = SellUnlocked = true;
                        HideResearch = HideEverythingButFactorySelection = false;
                    }
                    break;
                // Reaching the end of part one ends the tutorial through OnSkipTutorial. For
                // example, coming from LevelUp with SkippedTutorial false, TutorialIncomplete is
                // still true from the top of this call, so OnSkipTutorial calls
                // manager.CompleteIntroduction and unlocks buy, sell and research.
                case FTUEManager.Step.Part1Completed:
                    this.InstructionText = "FTUE_Part1Completed";
                    AllowSkip = true;
                    if (!SkippedTutorial) {
                        OnSkipTutorial();
                    }
                    break;
                case FTUEManager.Step.ResearchUnlocked:
                    completeIntroduction();
                    break;
                // Every step not listed above, including Completed and the later unlock steps,
                // ends in the fully unlocked state.
                default:
                    completeIntroduction(false);
                    break;
            }
            // These comparisons depend on the declaration order of Step: each feature stays
            // blocked until the step reaches its unlock step. For example, any tutorial step
            // before ResearchUnlocked keeps ResearchBlocked true.
            ResearchBlocked = currentStep < FTUEManager.Step.ResearchUnlocked;
            VendorsBlocked = currentStep < FTUEManager.Step.VendorsUnlocked;
            BlueprintsBlocked = currentStep < FTUEManager.Step.BlueprintsUnlocked;
            AutoBuildBlocked = currentStep < FTUEManager.Step.AutoBuildUnlocked;
            ExpeditionsBlocked = currentStep < FTUEManager.Step.ExpeditionsUnlocked;
        }
    }

    /// <summary>
    /// Puts the screen into the post-tutorial state: no instruction, buy and sell unlocked,
    /// research and the rest shown. It also sets SkippedTutorial, so later BuyArrows, LevelUp and
    /// Part1Completed steps leave these flags alone, and it asks Ingame to save.
    /// </summary>
    private void completeIntroduction(bool save = true) {
        this.InstructionText = null;
        BuyUnlocked = SellUnlocked = true;
        HideResearch = HideEverythingButFactorySelection = false;
        TutorialIncomplete = false;
		SkippedTutorial = true;
		Ingame.Instance.ShouldSave = true;
    }

    /// <summary>
    /// Toggles SkippedTutorial. Turning it on while the tutorial is incomplete also moves the
    /// manager past the introduction and unlocks the UI. Turning it off only clears the flag, so
    /// the next Update computes TutorialIncomplete with SkippedTutorial false again.
    /// </summary>
    public void OnSkipTutorial() {
        if (SkippedTutorial) {
            SkippedTutorial = false;
        } else {
            SkippedTutorial = true;
            if (TutorialIncomplete) {
                manager.CompleteIntroduction();
                BuyUnlocked = SellUnlocked = true;
                HideResearch = HideEverythingButFactorySelection = false;
                TutorialIncomplete = false;
            }
        }
    }
}
