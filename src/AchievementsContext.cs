using System.Collections.Generic;
using Slash.Unity.DataBind.Core.Data;
using UnityEngine;

/// <summary>
/// One game's achievements: every rank reached by a score type before the blueprint sets counts
/// as one achievement. New ranks of the core game are unlocked on the social platform.
/// </summary>
public class AchievementsContext : Context {
    private readonly Property<int> unlockedAchievementsProperty = new Property<int>(0);

    private GameModel model;
    /// <summary>
    /// Ranks already seen per score type; a rank above it is a new unlock.
    /// </summary>
    private readonly Dictionary<Score.ScoreType, int> knownRanks = new Dictionary<Score.ScoreType, int>();

    public AchievementsContext(GameModel model) {
        this.model = model;
        // Ranks the game starts with are not new.
        DismissAchievements();
    }

    public int UnlockedAchievements {
        get { return this.unlockedAchievementsProperty.Value; }
        set { this.unlockedAchievementsProperty.Value = value; }
    }

    public static string LeaderboardIdForScore(Score.ScoreType score) {
        // Only the achievement scores have leaderboards; the blueprint sets do not.
        return score < Score.ScoreType.TotalBlueprintScore ? "leaderboard_" + score : null;
    }

    private static string achievementId(Score.ScoreType score, int rank) {
        return "achievement_" + score + "_" + rank;
    }

    public void Update(float elapsed) {
        int unlocked = 0;
        foreach (var entry in model.BonusManager.AchievementTemplates) {
            if (entry.Key >= Score.ScoreType.TotalBlueprintScore) {
                continue;
            }
            int rank = entry.Value.CurrentRank;
            unlocked += rank;
            int knownRank;
            knownRanks.TryGetValue(entry.Key, out knownRank);
            if (rank > knownRank) {
                for (int r = knownRank + 1; r <= rank; r++) {
                    reportAchievement(entry.Key, r);
                }
                knownRanks[entry.Key] = rank;
            }
        }

        if (UnlockedAchievements != unlocked) {
            UnlockedAchievements = unlocked;
        }
    }

    /// <summary>
    /// Takes the current ranks as known without unlocking them, e.g. after a save was replaced.
    /// </summary>
    public void DismissAchievements() {
        foreach (var entry in model.BonusManager.AchievementTemplates) {
            knownRanks[entry.Key] = entry.Value.CurrentRank;
        }
    }

    /// <summary>
    /// Unlocks every rank reached so far, after a sign-in to the social platform.
    /// </summary>
    public void UnlockAllSocialAchievements() {
        foreach (var entry in model.BonusManager.AchievementTemplates) {
            if (entry.Key >= Score.ScoreType.TotalBlueprintScore) {
                continue;
            }
            for (int r = 1; r <= entry.Value.CurrentRank; r++) {
                reportAchievement(entry.Key, r);
            }
        }
    }

    private void reportAchievement(Score.ScoreType score, int rank) {
        // Like leaderboard scores, only the core game unlocks achievements, and only when signed in.
        if (Social.localUser == null || !Social.localUser.authenticated || !model.GameType.Equals("CoreGame")) {
            return;
        }
        string id = achievementId(score, rank);
        Social.ReportProgress(id, 100.0, (success) => {
            if (!success)
                Debug.Log("Unlocking achievement failed " + id);
        });
    }
}
