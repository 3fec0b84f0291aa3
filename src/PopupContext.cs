using Slash.Unity.DataBind.Core.Data;

/// <summary>
/// The popups over one game board: the offline summary, the move-along (level-up) popup, the
/// achievements, the event goal details and the speed video popup. Game input is blocked while
/// any of them shows.
/// </summary>
public class PopupContext : Context
{
    private GameModel model;

    private readonly Property<bool> blockGameInputProperty = new Property<bool>(false);
    private readonly Property<bool> showOfflineSummaryProperty = new Property<bool>(false);
    private readonly Property<bool> moveAlongPopupProperty = new Property<bool>(false);
    private readonly Property<bool> achievementsPopupProperty = new Property<bool>(false);
    private readonly Property<bool> goalDetailsPopupProperty = new Property<bool>(false);
    private readonly Property<bool> videoPopupProperty = new Property<bool>(false);

    public PopupContext(GameModel model)
    {
        this.model = model;
    }

    public bool BlockGameInput
    {
        get { return blockGameInputProperty.Value; }
        set { blockGameInputProperty.Value = value; }
    }

    public bool ShowOfflineSummary
    {
        get { return showOfflineSummaryProperty.Value; }
        set { showOfflineSummaryProperty.Value = value; updateBlockGameInput(); }
    }

    public bool MoveAlongPopup
    {
        get { return moveAlongPopupProperty.Value; }
        set { moveAlongPopupProperty.Value = value; updateBlockGameInput(); }
    }

    public bool AchievementsPopup
    {
        get { return achievementsPopupProperty.Value; }
        set { achievementsPopupProperty.Value = value; updateBlockGameInput(); }
    }

    public bool GoalDetailsPopup
    {
        get { return goalDetailsPopupProperty.Value; }
        set { goalDetailsPopupProperty.Value = value; updateBlockGameInput(); }
    }

    public bool VideoPopup
    {
        get { return videoPopupProperty.Value; }
        set { videoPopupProperty.Value = value; updateBlockGameInput(); }
    }

    private void updateBlockGameInput()
    {
        BlockGameInput = ShowOfflineSummary || MoveAlongPopup || AchievementsPopup || GoalDetailsPopup || VideoPopup;
    }

    public void Update(float elapsed)
    {
        // The summary opens whenever offline progress was recorded, and stays until it is closed.
        if (model.LastOfflineData != null && !ShowOfflineSummary)
        {
            ShowOfflineSummary = true;
        }
    }

    public void OnCloseOfflineSummary()
    {
        // Clearing the data lets the next offline period open a fresh summary.
        model.ClearOfflineData();
        ShowOfflineSummary = false;
    }

    public void OnLevelup()
    {
        MoveAlongPopup = true;
    }

    public void OnOpenAchievements()
    {
        AchievementsPopup = true;
    }

    public void OnOpenGoalDetails()
    {
        GoalDetailsPopup = true;
    }

    public void OnVideoIconClicked()
    {
        VideoPopup = true;
    }

    /// <summary>
    /// Closes one layer per call: the popups opened on top first, the offline summary last.
    /// </summary>
    public void OnCloseAllPopups()
    {
        if (VideoPopup || AchievementsPopup || GoalDetailsPopup || MoveAlongPopup)
        {
            VideoPopup = AchievementsPopup = GoalDetailsPopup = MoveAlongPopup = false;
            return;
        }

        if (ShowOfflineSummary)
        {
            OnCloseOfflineSummary();
        }
    }

    public bool HandleBackButton()
    {
        if (BlockGameInput)
        {
            OnCloseAllPopups();
            return true;
        }

        return false;
    }
}
