/*
 * Keeps the view model for a blueprint inventory screen in step with blueprint and premium data
 * polled each frame. Update compares stored version numbers with MetaManager and PremiumManager.
 * When the meta version changes, it rebuilds AllBlueprints, and updateSetFilter then copies the
 * entries of the active set into the bound Blueprints collection. Each BlueprintEntryContext
 * passes select, upgrade, sell, merge and split clicks back to this parent, which sends them to
 * MetaManager. The blockTillUpdate flag lets at most one upgrade or sell through per Update tick.
 * A merge runs Merge, then Select in merge-popup mode with updateMergePreview, then ExecuteMerge
 * or CancelMerge, and ends in OnCloseMergePopup.
 */
using Slash.Unity.DataBind.Core.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class BlueprintsContext : Context
{
    /// <summary>
    /// Last PremiumManager.InventoryVersion seen by Update; the capacity product name is rebuilt
    /// only when the live value differs from this one.
    /// </summary>
    private int premiumVersion;
    /// <summary>
    /// Last MetaManager.MetaVersion seen by Update; a mismatch triggers a full rebuild of
    /// AllBlueprints and LockedBlueprints.
    /// </summary>
    private int metaVersion;
    private readonly Property<int> activeSetIndexProperty = new Property<int>(0);
    private readonly Property<Collection<BlueprintEntryContext>> blueprintsProperty = new Property<Collection<BlueprintEntryContext>>(new Collection<BlueprintEntryContext>());
    private readonly Property<string> setNameProperty = new Property<string>();
    private readonly Property<double> setScoreProperty = new Property<double>();
    private readonly Property<double> nextScoreProperty = new Property<double>();
    private readonly Property<string> worstScoreProperty = new Property<string>();
    private readonly Property<BlueprintEntryContext> currentSelectionProperty = new Property<BlueprintEntryContext>();
    private readonly Property<Collection<BlueprintEntryContext>> mergeableBlueprintsProperty = new Property<Collection<BlueprintEntryContext>>(new Collection<BlueprintEntryContext>());
    private readonly Property<BlueprintEntryContext> currentMergeSelectionProperty = new Property<BlueprintEntryContext>();
    private readonly Property<BlueprintEntryContext> currentMergePreviewProperty = new Property<BlueprintEntryContext>();
    private readonly Property<string> mergePreviewErrorMessageProperty = new Property<string>();
    private readonly Property<BlueprintCapacityUpgradeEntry> capacityUpgradeProperty = new Property<BlueprintCapacityUpgradeEntry>();
    private IAPPopupContext iap;
    /// <summary>
    /// Set by Upgrade and Sell, and cleared at the end of every Update, so a second click before
    /// the next tick is dropped rather than sent to the server again.
    /// </summary>
    private bool blockTillUpdate;
    /// <summary>
    /// Every entry built for the current meta version, including teaser entries for factories with
    /// no workshop blueprint; Blueprints is the filtered subset of this list for the active set.
    /// </summary>
    private List<BlueprintEntryContext> AllBlueprints = new List<BlueprintEntryContext>();
    /// <summary>
    /// Entries of non-optional factories whose upgrade level was zero or less when built; Update
    /// removes each one once its template's level rises above zero.
    /// </summary>
    private List<BlueprintEntryContext> LockedBlueprints = new List<BlueprintEntryContext>();
    /// <summary>
    /// Shared placeholder that is appended only to Blueprints, never to AllBlueprints, so the tag
    /// filter in updateSetFilter never reads its null Factory.
    /// </summary>
    private BlueprintEntryContext incompleteSetEntry;

    public BlueprintsContext(IAPPopupContext iap)
    {
        this.iap = iap;
        // One preview entry is created here and then changed in place by updateMergePreview, so
        // bindings to CurrentMergePreview keep pointing at the same object.
        CurrentMergePreview = new BlueprintEntryContext(this, null, null, null);
        incompleteSetEntry = new BlueprintEntryContext(this, null, null, null);
        incompleteSetEntry.Name = "???";
        incompleteSetEntry.Icon = "Sprites/Questionmark";
        // An upgrade level of -1 marks the placeholder as not owned, the same marker
        // createTeaserEntry uses.
        incompleteSetEntry.UpgradeLevel = -1;
        CapacityUpgrade = new BlueprintCapacityUpgradeEntry(iap);
    }

    public int ActiveSetIndex
    {
        get
        {
            return activeSetIndexProperty.Value;
        }
        set
        {
            activeSetIndexProperty.Value = value;
            // Changing the set index refilters Blueprints at once and recomputes SetName and the
            // set scores, instead of waiting for the next meta change.
            updateSetFilter();
        }
    }

    public Collection<BlueprintEntryContext> Blueprints
    {
        get
        {
            return blueprintsProperty.Value;
        }
        set
        {
            blueprintsProperty.Value = value;
        }
    }

    public string SetName
    {
        get
        {
            return setNameProperty.Value;
        }
        set
        {
            setNameProperty.Value = value;
        }
    }

    public double SetScore
    {
        get
        {
            return setScoreProperty.Value;
        }
        set
        {
            setScoreProperty.Value = value;
        }
    }

    public double NextScore
    {
        get
        {
            return nextScoreProperty.Value;
        }
        set
        {
            nextScoreProperty.Value = value;
        }
    }

    public string WorstScore
    {
        get
        {
            return worstScoreProperty.Value;
        }
        set
        {
            worstScoreProperty.Value = value;
        }
    }

    public BlueprintEntryContext CurrentSelection
    {
        get
        {
            return currentSelectionProperty.Value;
        }
        set
        {
            currentSelectionProperty.Value = value;
        }
    }

    public Collection<BlueprintEntryContext> MergeableBlueprints
    {
        get
        {
            return mergeableBlueprintsProperty.Value;
        }
        set
        {
            mergeableBlueprintsProperty.Value = value;
        }
    }

    public BlueprintEntryContext CurrentMergeSelection
    {
        get
        {
            return currentMergeSelectionProperty.Value;
        }
        set
        {
            currentMergeSelectionProperty.Value = value;
        }
    }

    public BlueprintEntryContext CurrentMergePreview
    {
        get
        {
            return currentMergePreviewProperty.Value;
        }
        set
        {
            currentMergePreviewProperty.Value = value;
        }
    }

    public string MergePreviewErrorMessage
    {
        get
        {
            return mergePreviewErrorMessageProperty.Value;
        }
        set
        {
            mergePreviewErrorMessageProperty.Value = value;
        }
    }

    public BlueprintCapacityUpgradeEntry CapacityUpgrade
    {
        get
        {
            return capacityUpgradeProperty.Value;
        }
        set
        {
            capacityUpgradeProperty.Value = value;
        }
    }

    /// <summary>
    /// Returns Roman numerals only for 1 to 20 and the decimal text for anything else, so 21 gives
    /// "21" and 0 gives "0".
    /// </summary>
    public static string ToRomanNumber(int i)
    {
        switch (i)
        {
            case 1: return "I";
            case 2: return "II";
            case 3: return "III";
            case 4: return "IV";
            case 5: return "V";
            case 6: return "VI";
            case 7: return "VII";
            case 8: return "VIII";
            case 9: return "IX";
            case 10: return "X";
            case 11: return "XI";
            case 12: return "XII";
            case 13: return "XIII";
            case 14: return "XIV";
            case 15: return "XV";
            case 16: return "XVI";
            case 17: return "XVII";
            case 18: return "XVIII";
            case 19: return "XIX";
            case 20: return "XX";
        }
        return i.ToString();
    }

    /// <summary>
    /// Two templates can merge only if they are different objects with the same name and stage, and
    /// both have an upgrade level above zero. A blueprint is therefore never mergeable with itself,
    /// and locked or unowned copies never count.
    /// </summary>
    private bool isMergeable(BlueprintTemplate blueprint1, BlueprintTemplate blueprint2)
    {
        return blueprint1 != null && blueprint2 != null && blueprint1 != blueprint2 && blueprint1.Name.Equals(blueprint2.Name) && blueprint1.Stage == blueprint2.Stage && blueprint1.UpgradeLevel > 0 && blueprint2.UpgradeLevel > 0;
    }

    /// <summary>
    /// Builds a list entry from a server template. CurrentRevenue is shown as "revenue/score".
    /// UpgradePrice starts at the price of one level and is later replaced by UpdatePricesForMode
    /// for the chosen buy mode.
    /// </summary>
    private BlueprintEntryContext createBlueprintEntry(string id, BlueprintTemplate template, Dictionary<string, BlueprintTemplate> templates, FactoryModel coreGameFactory)
    {
        BlueprintEntryContext result = new BlueprintEntryContext(this, template, coreGameFactory, iap);
        result.Id = id;
        result.Name = template.Name;
        result.Icon = template.Icon;
        result.Stage = ToRomanNumber(template.Stage);
        result.UpgradeLevel = template.UpgradeLevel;
        var score = MIDEVIA.LocaHelper.AsExponentialString(template.ScoreValue, false, false, 2, 1, true, false);
        result.Score = score;
        var income = MIDEVIA.LocaHelper.AsExponentialString(template.CurrentRevenue, true, false, 2, 3, false, false);
        result.CurrentRevenue = income + "/" + score;

        result.UpgradePrice = template.GetUpgradePrice(1);

        // MergeAvailable scans the whole template dictionary, not only the active set, so an entry
        // can show a merge option while its partner is filtered out of view.
        result.MergeAvailable = templates.Values.FirstOrDefault(t => isMergeable(t, template)) != null;
        result.EquippedForWorkshop = template.InWorkshop;

        return result;
    }

    private BlueprintEntryContext createTeaserEntry(FactoryModel coreGameFactory)
    {
        // A teaser has no template, so every action method on it returns early; UpgradeLevel -1
        // marks it as not owned.
        return new BlueprintEntryContext(this, null, coreGameFactory, iap) { Name = coreGameFactory.Template.Name, Icon = coreGameFactory.Template.Icon, UpgradeLevel = -1 };
    }

    public void Update(float elapsed)
    {
        if (MetaManager.Instance != null)
        {
            if (premiumVersion != PremiumManager.InventoryVersion)
            {
                premiumVersion = PremiumManager.InventoryVersion;
                // Math.Max clamps a negative bonus level to 0, so level -1 gives
                // "BlueprintCapacity0" and level 2 gives "BlueprintCapacity2".
                CapacityUpgrade.ProductName = "BlueprintCapacity" + Math.Max(PremiumManager.GetBonusLevel("BlueprintCapacity"), 0);
            }

            if (metaVersion != MetaManager.Instance.MetaVersion)
            {
                // Both lists are cleared before the version is stored, so a rebuild always starts
                // from empty even when GetBlueprints returns null.
                LockedBlueprints.Clear();
                AllBlueprints.Clear();
                metaVersion = MetaManager.Instance.MetaVersion;

                Dictionary<string, BlueprintTemplate> blueprints = MetaManager.Instance.GetBlueprints();

                if (blueprints != null)
                {
                    System.Diagnostics.Stopwatch t = System.Diagnostics.Stopwatch.StartNew();

                    List<FactoryModel> factories = Ingame.Instance.CoreModel.Factories;

                    foreach (var factory in factories)
                    {
                        // A factory with a blueprint for the workshop gets one entry per matching
                        // template. Any other factory gets a single teaser entry.
                        if (Ingame.Instance.CoreModel.Score.GetBlueprintForWorkshop(factory.Template.Name) != null)
                        {
                            var foundBlueprintEntries = blueprints.Where(bd => factory.Template.Name.Equals(bd.Value.Name));

                            // The key sorts by stage first and then by level, both descending.
                            // Stage 2 level 5 gives -2005 and stage 1 level 30 gives -1030, so the
                            // stage 2 entry comes first. This holds while levels stay under 1000.
                            foreach (KeyValuePair<string, BlueprintTemplate> entry in foundBlueprintEntries.OrderBy(o => -o.Value.Stage * 1000 - o.Value.UpgradeLevel))
                            {
                                BlueprintTemplate bp = entry.Value;

                                BlueprintEntryContext bpEntry = createBlueprintEntry(entry.Key, bp, blueprints, factory);
                                // Only non-optional factories with a level of zero or less are
                                // tracked as locked, so the loop further down can clear their
                                // teaser text once they gain a level.
                                if (!bpEntry.Factory.Template.Optional && bpEntry.UpgradeLevel <= 0)
                                {
                                    LockedBlueprints.Add(bpEntry);
                                }
                                AllBlueprints.Add(bpEntry);

                                // The selection is moved to the newly built entry with the same
                                // Id, so it survives the rebuild. If no entry matches,
                                // CurrentSelection keeps pointing at the old object.
                                if (entry.Key.Equals(CurrentSelection?.Id))
                                {
                                    CurrentSelection = bpEntry;
                                    bpEntry.IsSelected = true;
                                }
                            }
                        }
                        else
                        {
                            AllBlueprints.Add(createTeaserEntry(factory));
                        }
                    }
                    // CanSell is computed only after AllBlueprints is complete, because
                    // updateLastOfAType walks that list.
                    updateLastOfAType();
                    Debug.Log("Update blueprints took: " + t.ElapsedMilliseconds);
                }

                // Runs on every meta change, even when GetBlueprints returned null, so Blueprints
                // is emptied to match the cleared lists.
                updateSetFilter();
            }

            Score s = Ingame.Instance.CoreModel.Score;
            // The score type is found by offsetting from TotalBlueprintScore by the set
            // index. This depends on the sets being declared consecutively in Score.ScoreType,
            // with TotalBlueprintScore somewhere in that run.
            Score.ScoreType scoreType = Score.ScoreType.TotalBlueprintScore + ActiveSetIndex;
            string scoreTag = s.ScoreToTag(scoreType);
            double setScore = s.GetSetScore(scoreTag);
            // Set scores are polled each tick, and the full set update, including the achievement
            // lookup, runs only when the score has changed.
            if (SetScore != setScore)
            {
                updateSetScore(scoreType);
            }

            for (int t = 0; t < LockedBlueprints.Count; t++)
            {
                BlueprintEntryContext entry = LockedBlueprints[t];
                BlueprintTemplate b = entry.Template;
                if (b.UpgradeLevel > 0)
                {
                    entry.TeaserText = null;
                    // The t-- cancels the loop's increment after RemoveAt, so the element that
                    // slid into slot t is still checked.
                    LockedBlueprints.RemoveAt(t--);
                }
            }

            // Only entries visible in the active set get their per-frame update; filtered-out
            // entries refresh their prices and levels only when they are shown again.
            foreach (BlueprintEntryContext context in Blueprints)
            {
                context.Update(elapsed);
            }
        }

        // Cleared even when MetaManager.Instance is null, so a blocked action is always released
        // on the next tick.
        blockTillUpdate = false;
    }

    /// <summary>
    /// Returns the first template with the highest stage for the given name. The comparison is
    /// strict and starts at 0, so it returns null when there is no match or when every match has
    /// stage 0 or lower.
    /// </summary>
    private BlueprintTemplate mostEvolvedBlueprint(string productName)
    {
        var blueprints = MetaManager.Instance.GetBlueprints().Values;
        BlueprintTemplate most = null;
        int maxStage = 0;
        foreach (BlueprintTemplate bp in blueprints)
        {
            if (bp.Name.Equals(productName))
            {
                if (maxStage < bp.Stage)
                {
                    maxStage = bp.Stage;
                    most = bp;
                }
            }
        }
        return most;
    }

    /// <summary>
    /// Rebuilds the bound Blueprints collection from AllBlueprints. The total-score set shows every
    /// entry; any other set shows only entries whose factory tags contain the set's tag.
    /// </summary>
    private void updateSetFilter()
    {
        Blueprints.Clear();
        Score s = Ingame.Instance.CoreModel.Score;
        Score.ScoreType scoreType = Score.ScoreType.TotalBlueprintScore + ActiveSetIndex;
        string scoreTag = s.ScoreToTag(scoreType);
        foreach (BlueprintEntryContext bp in AllBlueprints)
        {
            if (scoreType == Score.ScoreType.TotalBlueprintScore || bp.Factory.Template.Tags.Contains(scoreTag))
            {
                Blueprints.Add(bp);
            }
        }

        SetName = scoreTag;
        updateSetScore(scoreType);

        // When the set has missing content, the question-mark placeholder is appended after the
        // real entries, so it always appears last.
        if (scoreType != Score.ScoreType.TotalBlueprintScore && Score.ContentMissingForSet(scoreType))
        {
            Blueprints.Add(incompleteSetEntry);
        }
    }

    private void updateSetScore(Score.ScoreType scoreType)
    {
        Score s = Ingame.Instance.CoreModel.Score;
        string scoreTag = s.ScoreToTag(scoreType);
        double setScore = s.GetSetScore(scoreTag);
        SetScore = setScore;
        // The achievement table is looked up by score type, so every set type reachable through
        // ActiveSetIndex needs an entry there.
        AchievementTemplate at = Ingame.Instance.CoreModel.BonusManager.AchievementTemplates[scoreType];
        // If RequirementLookup has 3 entries and CurrentRank is 2, NextScore is the requirement
        // for rank 3. At rank 3 no higher rank exists, so NextScore becomes positive infinity.
        NextScore = at.RequirementLookup.Length > at.CurrentRank ? at.GetRequirementForRank(at.CurrentRank + 1) : double.PositiveInfinity;
        if (s.IsIncompleteSet(scoreType) || !s.SetMinScoreBlueprints.ContainsKey(scoreTag))
        {
            WorstScore = null; //no need for worst
        }
        else
        {
            WorstScore = s.SetMinScoreBlueprints[scoreTag].Name;
        }
    }


    /// <summary>
    /// Needs CurrentSelection to be set. The preview shows the selected blueprint one stage higher
    /// at level 1, so stage 2 gives "III".
    /// </summary>
    private void updateMergePreview()
    {
        CurrentMergePreview.Icon = CurrentSelection.Icon;
        CurrentMergePreview.Name = CurrentSelection.Name;
        int nextStage = CurrentSelection.Template.Stage + 1;
        CurrentMergePreview.Stage = ToRomanNumber(nextStage);
        CurrentMergePreview.UpgradeLevel = 1;

        string previewRevenueScore;
        if (CurrentMergeSelection != null)
        {
            // Revenue and score values of both blueprints are summed for the preview. With no
            // merge partner chosen yet, a localized prompt is shown instead.
            double totalRevenue = CurrentSelection.Template.CurrentRevenue + CurrentMergeSelection.Template.CurrentRevenue;
            double totalScoreValue = CurrentSelection.Template.ScoreValue + CurrentMergeSelection.Template.ScoreValue;

            previewRevenueScore = MIDEVIA.LocaHelper.AsExponentialString(totalRevenue, true, false, 2, 3, false, false) + "/" + MIDEVIA.LocaHelper.AsExponentialString(totalScoreValue, false, false, 2, 1, false, false);

        }
        else
        {
            previewRevenueScore = Lean.LeanLocalization.GetTranslationText("SelectForPreview");
        }
        CurrentMergePreview.CurrentRevenue = previewRevenueScore;
    }

    /// <summary>
    /// Prefers the entry whose template is the same object as the workshop blueprint for this name,
    /// and otherwise falls back to the first entry with that name. Only the active set is searched.
    /// If nothing matches, Select(null) clears the selection.
    /// </summary>
    public void SelectBest(string name)
    {
        BlueprintTemplate best = Ingame.Instance.CoreModel.Score.GetBlueprintForWorkshop(name);
        BlueprintEntryContext selection = null;
        if (best != null)
        {
            selection = Blueprints.FirstOrDefault(b => b.Template == best);
        }
        else
        {
            selection = Blueprints.FirstOrDefault(b => b.Name.Equals(name));
        }

        Select(selection);
    }

    /// <summary>
    /// The same click does different things depending on the merge popup. While it is open, the
    /// click changes only the merge partner and rebuilds the preview; otherwise it changes the main
    /// selection. In both modes the old entry's IsSelected flag is cleared before the new one is
    /// set.
    /// </summary>
    private void Select(BlueprintEntryContext entry)
    {
        if (Ingame.Instance.MetaContext.MergeBlueprintPopup)
        {
            if (CurrentMergeSelection != null)
            {
                CurrentMergeSelection.IsSelected = false;
                CurrentMergeSelection = null;
            }

            if (entry != null)
            {
                entry.IsSelected = true;
                CurrentMergeSelection = entry;
            }

            updateMergePreview();
        }
        else
        {
            if (CurrentSelection != null)
            {
                CurrentSelection.IsSelected = false;
                CurrentSelection = null;
            }

            if (entry != null)
            {
                entry.IsSelected = true;
                CurrentSelection = entry;
            }
        }
    }

    /// <summary>
    /// Does nothing when offline or while an earlier upgrade or sell still waits for the next
    /// Update. Otherwise it sends the upgrade to MetaManager and passes the blueprint dictionary to
    /// Score.
    /// </summary>
    private void Upgrade(BlueprintEntryContext entry, int count)
    {
        if (Ingame.Instance.MetaContext.HasNoInternetConnection(true))
        {
            return;
        }

        if (blockTillUpdate)
        {
            return; //avoid loosing blueprints after double buy
        }

        blockTillUpdate = true;

        // The double price is cast to int for tracking and for the server call, which drops any
        // fraction.
        Tracking.Manager.LoreTransaction(entry.Name + entry.Stage, (int)entry.UpgradePrice);
        MetaManager.Instance.UpgradeBlueprint(entry.Id, count, (int)entry.UpgradePrice);
        Ingame.Instance.CoreModel.Score.OnBlueprintsUpdatedFromServer(MetaManager.Instance.GetBlueprints());
    }

    /// <summary>
    /// Runs the same offline and repeat checks as Upgrade, sends the sale, and then updates the
    /// local lists without waiting for a rebuild.
    /// </summary>
    private void Sell(BlueprintEntryContext entry)
    {
        if (Ingame.Instance.MetaContext.HasNoInternetConnection(true))
        {
            return;
        }

        if (blockTillUpdate)
        {
            return; //avoid loosing blueprints after double buy
        }
        blockTillUpdate = true;

        Tracking.Manager.TrackEvent(Tracking.Events.BlueprintSold.ToString(), Tracking.EventCategories.GameProgress.ToString(), entry.Name + entry.Stage);
        MetaManager.Instance.SellBlueprint(entry.Id, entry.SellReward);
        Ingame.Instance.CoreModel.Score.OnBlueprintsUpdatedFromServer(MetaManager.Instance.GetBlueprints());

        // The selection is cleared before the entry is removed, so no bound selection keeps
        // pointing at an entry that is no longer listed.
        Select(null);
        AllBlueprints.Remove(entry);
        Blueprints.Remove(entry);
        Ingame.Instance.MetaContext.UpdateTooManyBlueprints();
        // CanSell is recomputed so the remaining copies of the same name get a fresh count after
        // the sale.
        updateLastOfAType();
    }

    /// <summary>
    /// An entry can be sold only while the template dictionary holds more than one blueprint with
    /// its name. Two copies of a name make both sellable; a single copy is not. Teaser entries are
    /// counted by name the same way.
    /// </summary>
    private void updateLastOfAType()
    {
        foreach (BlueprintEntryContext entry in AllBlueprints)
        {
            Dictionary<string, BlueprintTemplate> blueprints = MetaManager.Instance.GetBlueprints();
            var sameBlueprints = blueprints.Where(e => entry.Name.Equals(e.Value.Name));
            int counts = sameBlueprints.Count();
            entry.CanSell = counts > 1;
        }
    }

    private void Merge(BlueprintEntryContext entry)
    {
        if (Ingame.Instance.MetaContext.HasNoInternetConnection(true))
        {
            return;
        }

        Debug.Log("Initiate merge " + entry.Name + entry.Stage);
        // Merge candidates come only from the entries shown in the active set, filtered with the
        // same rules as MergeAvailable.
        MergeableBlueprints = new Collection<BlueprintEntryContext>(Blueprints.Where(t => isMergeable(t.Template, entry.Template)));

        // The preview is built from CurrentSelection, not from the clicked entry, and
        // CurrentMergeSelection may still be null here, which shows the selection prompt.
        updateMergePreview();
        Ingame.Instance.MetaContext.OnMergeBlueprintClicked();
    }

    /// <summary>
    /// Needs both CurrentSelection and CurrentMergeSelection to be set. The server call reports
    /// back through the default callback. The local lists are left as they are; Update rebuilds
    /// them only once MetaVersion changes.
    /// </summary>
    public void ExecuteMerge()
    {
        Debug.Log("Merge " + CurrentSelection.Name + CurrentSelection.Stage + " level " + CurrentSelection.UpgradeLevel + " with " + CurrentMergeSelection.UpgradeLevel);
        // The summed upgrade level of both blueprints is sent only to tracking, as the event
        // value.
        int upgradeLevelTotal = CurrentSelection.UpgradeLevel + CurrentMergeSelection.UpgradeLevel;
        Tracking.Manager.TrackEvent(Tracking.Events.BlueprintMerged.ToString(), Tracking.EventCategories.GameProgress.ToString(), CurrentSelection.Name + CurrentSelection.Stage, upgradeLevelTotal);
        Ingame.Instance.MetaContext.SetTransactionInProgress(true);
        MetaManager.Instance.MergeBlueprints(CurrentSelection.Id, CurrentMergeSelection.Id, new MetaManager.OnServerAnswerCallback(Ingame.Instance.MetaContext.DefaultMetaRequestCallback));

        Ingame.Instance.MetaContext.OnMergeBlueprintClosed();

        Ingame.Instance.MetaContext.UpdateTooManyBlueprints();
    }

    public void CancelMerge()
    {
        Ingame.Instance.MetaContext.OnMergeBlueprintClosed();
    }

    /// <summary>
    /// Clears the merge partner and candidate list so the next popup starts fresh. CurrentSelection
    /// is kept.
    /// </summary>
    public void OnCloseMergePopup()
    {
        Debug.Log("OnCloseMergePopup");
        if (CurrentMergeSelection != null)
        {
            CurrentMergeSelection.IsSelected = false;
        }
        MergeableBlueprints = null;
        CurrentMergeSelection = null;
    }

    /// <summary>
    /// View model for one row. A row built with a template and a level above zero is owned and
    /// supports upgrade, sell, merge and split. Any other row is a teaser, whose text key and icon
    /// color explain why it is not owned.
    /// </summary>
    public class BlueprintEntryContext : Context
    {
        private readonly Property<LevelBuyContext> buyContextProperty = new Property<LevelBuyContext>();
        private readonly Property<string> nameProperty = new Property<string>();
        private readonly Property<string> iconProperty = new Property<string>();
        private readonly Property<string> stageProperty = new Property<string>();
        private readonly Property<int> upgradeLevelProperty = new Property<int>();
        private readonly Property<string> currentRevenueProperty = new Property<string>();
        private readonly Property<string> upgradedRevenueProperty = new Property<string>();
        private readonly Property<string> scoreProperty = new Property<string>();
        private readonly Property<double> upgradePriceProperty = new Property<double>();

        private readonly Property<bool> splitAvailableProperty = new Property<bool>();
        private readonly Property<bool> mergeAvailableProperty = new Property<bool>();

        private readonly Property<bool> upgradeAvailableProperty = new Property<bool>();
        private readonly Property<bool> upgradeFailColorProperty = new Property<bool>();
        private readonly Property<bool> equippedForWorkshopProperty = new Property<bool>();
        private readonly Property<bool> isSelectedProperty = new Property<bool>();
        private readonly Property<bool> canSellProperty = new Property<bool>();
        private readonly Property<bool> showConfirmSellProperty = new Property<bool>();
        private readonly Property<bool> showConfirmSplitProperty = new Property<bool>();

        private readonly Property<bool> highlightForMergeProperty = new Property<bool>();
        private readonly Property<int> sellRewardProperty = new Property<int>();
        private readonly Property<string> teaserTextProperty = new Property<string>();
        private readonly Property<Color> iconColorProperty = new Property<Color>();

        private readonly Property<SplitBlueprintReward> splitContextProperty = new Property<SplitBlueprintReward>();

        private BlueprintsContext parentContext;
        private BlueprintTemplate blueprintTemplate;
        private FactoryModel blueprintFactory;

        /// <summary>
        /// These start at -1 so the first Update finds a difference and fills in prices and split
        /// products.
        /// </summary>
        private long currentLore = -1;
        private int currentAmount = -1;
        private int inventoryVersion = -1;

        public BlueprintEntryContext(BlueprintsContext parentContext, BlueprintTemplate template, FactoryModel factory, IAPPopupContext iap)
        {
            this.parentContext = parentContext;

            BuyContext = new LevelBuyContext(this);
            blueprintTemplate = template;
            blueprintFactory = factory;

            // Owned blueprints get sell and split data. Split is offered only above stage 1, so a
            // stage 1 blueprint cannot be split.
            if (template != null && template.UpgradeLevel > 0)
            {
                SplitAvailable = template.Stage > 1;
                SellReward = template.SellReward;

                SplitContext = new SplitBlueprintReward(iap, this);

                IconColor = Color.white;
            }
            else
            {
                // A teaser with no factory, such as the placeholders made by the parent, shows
                // "TeaserInfoNotAdded".
                if (factory != null)
                {
                    if (factory.Template.Optional)
                    {
                        TeaserText = "TeaserInfoRare";
                        IconColor = Color.red;
                    }
                    else
                    {
                        // For non-optional factories, the teaser says whether any blueprint with
                        // the factory's name exists on the server ("Default") or none does
                        // ("Lost").
                        BlueprintTemplate isBought = null;
                        var blueprints = MetaManager.Instance.GetBlueprints();
                        if (blueprints != null)
                        {
                            isBought = blueprints.Values.FirstOrDefault(e => e.Name.Equals(factory.Template.Name));
                        }

                        if (isBought != null)
                        {
                            TeaserText = "TeaserInfoDefault";
                            IconColor = Color.white;
                        }
                        else
                        {
                            TeaserText = "TeaserInfoLost";
                            IconColor = Color.white;
                        }
                    }
                }
                else
                {
                    TeaserText = "TeaserInfoNotAdded";
                    IconColor = Color.white;
                }

                SplitAvailable = false;
            }
        }

        public BlueprintTemplate Template
        {
            get
            {
                return blueprintTemplate;
            }
        }

        public FactoryModel Factory
        {
            get
            {
                return blueprintFactory;
            }
        }

        public string Id { get; set; }

        public LevelBuyContext BuyContext
        {
            get
            {
                return buyContextProperty.Value;
            }
            set
            {
                buyContextProperty.Value = value;
            }
        }

        public string Name
        {
            get
            {
                return nameProperty.Value;
            }
            set
            {
                nameProperty.Value = value;
            }
        }

        public string Icon
        {
            get
            {
                return iconProperty.Value;
            }
            set
            {
                iconProperty.Value = value;
            }
        }

        public string Stage
        {
            get
            {
                return stageProperty.Value;
            }
            set
            {
                stageProperty.Value = value;
            }
        }

        public int UpgradeLevel
        {
            get
            {
                return upgradeLevelProperty.Value;
            }
            set
            {
                upgradeLevelProperty.Value = value;
            }
        }

        public string CurrentRevenue
        {
            get
            {
                return currentRevenueProperty.Value;
            }
            set
            {
                currentRevenueProperty.Value = value;
            }
        }

        public string UpgradedRevenue
        {
            get
            {
                return upgradedRevenueProperty.Value;
            }
            set
            {
                upgradedRevenueProperty.Value = value;
            }
        }

        public string Score
        {
            get
            {
                return scoreProperty.Value;
            }
            set
            {
                scoreProperty.Value = value;
            }
        }

        public double UpgradePrice
        {
            get
            {
                return upgradePriceProperty.Value;
            }
            set
            {
                upgradePriceProperty.Value = value;
            }
        }

        public bool SplitAvailable
        {
            get
            {
                return splitAvailableProperty.Value;
            }
            set
            {
                splitAvailableProperty.Value = value;
            }
        }

        public bool MergeAvailable
        {
            get
            {
                return mergeAvailableProperty.Value;
            }
            set
            {
                mergeAvailableProperty.Value = value;
            }
        }

        public bool UpgradeAvailable
        {
            get
            {
                return upgradeAvailableProperty.Value;
            }
            set
            {
                upgradeAvailableProperty.Value = value;
            }
        }

        public bool UpgradeFailColor
        {
            get
            {
                return upgradeFailColorProperty.Value;
            }
            set
            {
                upgradeFailColorProperty.Value = value;
            }
        }

        public bool EquippedForWorkshop
        {
            get
            {
                return equippedForWorkshopProperty.Value;
            }
            set
            {
                equippedForWorkshopProperty.Value = value;
            }
        }

        public bool IsSelected
        {
            get
            {
                return isSelectedProperty.Value;
            }
            set
            {
                isSelectedProperty.Value = value;
            }
        }

        public bool CanSell
        {
            get
            {
                return canSellProperty.Value;
            }
            set
            {
                canSellProperty.Value = value;
            }
        }

        public bool ShowConfirmSell
        {
            get
            {
                return showConfirmSellProperty.Value;
            }
            set
            {
                showConfirmSellProperty.Value = value;
            }
        }

        public bool ShowConfirmSplit
        {
            get
            {
                return showConfirmSplitProperty.Value;
            }
            set
            {
                showConfirmSplitProperty.Value = value;
            }
        }

        public bool HighlightForMerge
        {
            get
            {
                return highlightForMergeProperty.Value;
            }
            set
            {
                highlightForMergeProperty.Value = value;
            }
        }

        public int SellReward
        {
            get
            {
                return sellRewardProperty.Value;
            }
            set
            {
                sellRewardProperty.Value = value;
            }
        }

        public string TeaserText
        {
            get
            {
                return teaserTextProperty.Value;
            }
            set
            {
                teaserTextProperty.Value = value;
            }
        }

        public Color IconColor
        {
            get
            {
                return iconColorProperty.Value;
            }
            set
            {
                iconColorProperty.Value = value;
            }
        }

        public SplitBlueprintReward SplitContext
        {
            get
            {
                return splitContextProperty.Value;
            }
            set
            {
                splitContextProperty.Value = value;
            }
        }

        /// <summary>
        /// Returns at once for teasers. Otherwise it asks MultiBuyHelper how many levels the
        /// current lore buys in this mode and at what price. It stores the amount for Upgrade,
        /// shows the revenue and score after those levels, and enables upgrade only when the price
        /// is at most the current lore.
        /// </summary>
        public void UpdatePricesForMode(MultiBuyHelper.BuyMode newMode)
        {
            if (blueprintTemplate == null)
            {
                return;
            }

            currentLore = MetaManager.Instance.GetCurrentLore();
            double newPrice;
            MultiBuyHelper.AmountAndPriceForBuyMode(out currentAmount, out newPrice, newMode, blueprintTemplate.BasePrice, BlueprintTemplate.PRICE_FACTOR, UpgradeLevel, currentLore);
            UpgradePrice = newPrice;

            double revenueUpgraded = blueprintTemplate.GetUpgradedRevenue(currentAmount);
            string revenue = MIDEVIA.LocaHelper.AsExponentialString(revenueUpgraded, true, false, 2, 3, false, false);
            double scoreValue = BlueprintTemplate.CalcScore(revenueUpgraded, blueprintTemplate.OriginalRevenue);
            string score = MIDEVIA.LocaHelper.AsExponentialString(scoreValue, false, false, 2, 1, true, false);
            UpgradedRevenue = revenue + "/" + score;
            bool newSufficientFunds = UpgradePrice <= currentLore;
            // Written only on change, so bindings are not notified every time prices are
            // recalculated.
            if (newSufficientFunds != UpgradeAvailable)
            {
                UpgradeAvailable = newSufficientFunds;
            }
        }

        /// <summary>
        /// Polls the template and lore each frame and redoes only the work whose inputs have
        /// changed.
        /// </summary>
        public void Update(float elapsed)
        {
            if (blueprintTemplate == null)
            {
                return; //teaser
            }

            long newLore = MetaManager.Instance.GetCurrentLore();
            bool inWorkshop = blueprintTemplate.InWorkshop;
            if (EquippedForWorkshop != inWorkshop)
            {
                EquippedForWorkshop = inWorkshop;
            }

            // A level change also refreshes prices, because updateLevelAndScore ends with
            // UpdatePricesForMode.
            if (UpgradeLevel != blueprintTemplate.UpgradeLevel)
            {
                updateLevelAndScore();
            }
            if (currentLore != newLore)
            {
                UpdatePricesForMode(BuyContext.CurrentBuyMode);
            }

            int newInventoryVersion = PremiumManager.InventoryVersion;
            // The split product is refreshed only for blueprints above stage 1 and only when the
            // premium inventory version has moved. SplitContext can be null for rows built without
            // an owned level.
            if (blueprintTemplate.Stage > 1 && inventoryVersion != newInventoryVersion)
            {
                inventoryVersion = newInventoryVersion;
                if (SplitContext != null)
                {
                    SplitContext.UpdateProduct();
                }
            }
        }

        /// <summary>
        /// Copies the template's level, then reformats score and "revenue/score" the same way
        /// createBlueprintEntry does, so both paths show matching text.
        /// </summary>
        private void updateLevelAndScore()
        {
            UpgradeLevel = blueprintTemplate.UpgradeLevel;

            string score = MIDEVIA.LocaHelper.AsExponentialString(blueprintTemplate.ScoreValue, false, false, 2, 1, true, false);
            this.Score = score;
            string revenue = MIDEVIA.LocaHelper.AsExponentialString(blueprintTemplate.CurrentRevenue, true, false, 2, 3, false, false);
            CurrentRevenue = revenue + "/" + score;

            UpdatePricesForMode(BuyContext.CurrentBuyMode);
        }

        /// <summary>
        /// Works as a toggle. Clicking a selected row deselects it through the parent and also
        /// hides any open sell or split confirmation.
        /// </summary>
        public void Select()
        {
            if (!IsSelected)
            {
                parentContext.Select(this);
            }
            else
            {
                parentContext.Select(null);
                ShowConfirmSell = false;
                ShowConfirmSplit = false;
            }
        }

        /// <summary>
        /// Upgrades by the amount from the last UpdatePricesForMode call. If that isn't affordable,
        /// UpgradeFailColor is set and then its property reset to false.
        /// </summary>
        public void Upgrade()
        {
            if (blueprintTemplate == null)
            {
                return;
            }

            if (UpgradeAvailable)
            {
                parentContext.Upgrade(this, currentAmount);
            }
            else
            {
                UpgradeFailColor = true;
                upgradeFailColorProperty.Value = false;
            }
        }

        public void Merge()
        {
            if (blueprintTemplate == null)
            {
                return;
            }

            parentContext.Merge(this);
        }

        /// <summary>
        /// Selling takes two clicks. The first only shows the confirmation, and the second sends
        /// the sale through the parent.
        /// </summary>
        public void Sell()
        {
            if (blueprintTemplate == null)
            {
                return;
            }

            if (ShowConfirmSell)
            {
                parentContext.Sell(this);
            }
            else
            {
                ShowConfirmSell = true;
            }
        }

        /// <summary>
        /// Splitting also takes two clicks and is ignored at stage 1. The second click starts the
        /// gem purchase, whose ConsumePremiumCurrency sends the split to the server.
        /// </summary>
        public void Split()
        {
            if (blueprintTemplate == null)
            {
                return;
            }

            if (blueprintTemplate.Stage > 1)
            {
                if (ShowConfirmSplit)
                {
                    SplitContext.OnPurchaseClicked();
                }
                else
                {
                    ShowConfirmSplit = true;
                }
            }
        }

        /// <summary>
        /// Connects the shared multi-buy control to this row. A click runs the row's Upgrade, and a
        /// mode change recalculates prices for the new mode.
        /// </summary>
        public class LevelBuyContext : MultiBuyContext
        {
            private BlueprintEntryContext parent;

            public LevelBuyContext(BlueprintEntryContext parent)
            {
                this.parent = parent;
            }

            public override void OnClick()
            {
                parent.Upgrade();
            }

            protected override void onBuyModeChanged()
            {
                parent.UpdatePricesForMode(CurrentBuyMode);
            }
        }

        public class SplitBlueprintReward : GemPurchaseRewardContext
        {
            private BlueprintEntryContext parent;

            public SplitBlueprintReward(IAPPopupContext iapContext, BlueprintEntryContext parent) : base(iapContext)
            {
                this.parent = parent;
                ProductName = "SplitBlueprint";
            }

            public override void OnRewardValidated()
            {
            }

            /// <summary>
            /// Passes the result to the default meta callback first, and tracks the purchase only
            /// when the split succeeded.
            /// </summary>
            private void afterSplitCallback(bool success)
            {
                Ingame.Instance.MetaContext.DefaultMetaRequestCallback(success);
                if (success)
                {
                    TrackPurchase();
                }
            }

            /// <summary>
            /// Marks a transaction as in progress before calling the server. The split request
            /// carries this purchase's RewardIdentifier, and the result arrives in
            /// afterSplitCallback.
            /// </summary>
            protected override void ConsumePremiumCurrency()
            {
                Debug.Log("Split " + parent.Id);
                Tracking.Manager.TrackEvent(Tracking.Events.BlueprintSplit.ToString(), Tracking.EventCategories.GameProgress.ToString(), parent.Name + parent.Stage);
                Ingame.Instance.MetaContext.SetTransactionInProgress(true);
                MetaManager.Instance.SplitBlueprint(parent.Id, RewardIdentifier, afterSplitCallback);
            }
        }
    }

    /// <summary>
    /// Gem purchase offer for more blueprint capacity. The outer Update sets its ProductName from
    /// the current bonus level whenever the premium inventory changes.
    /// </summary>
    public class BlueprintCapacityUpgradeEntry : GemPurchaseRewardContext
    {
        private readonly Property<int> capacityIncreaseProperty = new Property<int>();

        public BlueprintCapacityUpgradeEntry(IAPPopupContext iapContext) : base(iapContext)
        {
            CapacityIncrease = 5;
        }

        public int CapacityIncrease
        {
            get
            {
                return capacityIncreaseProperty.Value;
            }
            set
            {
                capacityIncreaseProperty.Value = value;
            }
        }

        public override void OnRewardValidated()
        {
        }
    }
}
