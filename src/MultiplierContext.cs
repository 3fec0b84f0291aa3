/*
 * Builds a data-bound list of bonus multipliers from a BonusManager and keeps each one's displayed
 * value and tooltip breakdown current. The constructor creates one entry per effect key except
 * effects at or above Max_Gold and, in some event games, Research_Production. It then calls Update
 * once. Update refreshes the manager when PremiumManager's inventory version changes. It rebuilds
 * an entry's text and tooltip lines only when that entry's value changed or a new inventory
 * arrived. Entries hold their parent so ToggleDetails can leave only the clicked entry expanded
 * and record it in CurrentDetails; DeselectMultiplier collapses it again.
 */
using Slash.Unity.DataBind.Core.Data;
using MIDEVIA;
using UnityEngine;

public class MultiplierContext : Context
{
    /// <summary>
    /// One row per bonus effect; Effect and CurrentMultiplierValue are plain fields that are not
    /// bound, while the properties feed the view.
    /// </summary>
    public class MultiplierEntry : Context
    {
        /// <summary>
        /// One name and value line in an entry's tooltip breakdown.
        /// </summary>
        public class MultiplierTooltipEntry : Context
        {
            private readonly Property<string> nameProperty = new Property<string>();
            private readonly Property<string> valueProperty = new Property<string>();

            public MultiplierTooltipEntry(string name, string value)
            {
                this.Name = name;
                this.Value = value;
            }

            public string Name
            {
                get { return this.nameProperty.Value; }
                set { this.nameProperty.Value = value; }
            }

            public string Value
            {
                get { return this.valueProperty.Value; }
                set { this.valueProperty.Value = value; }
            }
        }

        public BonusEffects Effect;

        /// <summary>
        /// Last value read from the manager; Update compares against it to skip rebuilding
        /// unchanged entries.
        /// </summary>
        public double CurrentMultiplierValue;

        private readonly Property<string> multiplierNameProperty = new Property<string>();

        private readonly Property<string> multiplierValueProperty = new Property<string>();

        private readonly Property<string> multiplierDescriptionProperty = new Property<string>();

        private readonly Property<Color> backgroundColorProperty = new Property<Color>();

        private readonly Property<bool> showDetailsProperty = new Property<bool>();

        private readonly Property<Collection<MultiplierTooltipEntry>> tooltipEntriesProperty =
            new Property<Collection<MultiplierTooltipEntry>>(new Collection<MultiplierTooltipEntry>());
        /// <summary>
        /// Lets ToggleDetails reach the sibling entries and the parent's CurrentDetails.
        /// </summary>
        private MultiplierContext parent;

        public MultiplierEntry(MultiplierContext context)
        {
            parent = context;
        }

        public string MultiplierName
        {
            get { return this.multiplierNameProperty.Value; }

            set { this.multiplierNameProperty.Value = value; }
        }

        public string MultiplierValue
        {
            get { return this.multiplierValueProperty.Value; }

            set { this.multiplierValueProperty.Value = value; }
        }

        public string MultiplierDescription
        {
            get { return this.multiplierDescriptionProperty.Value; }

            set { this.multiplierDescriptionProperty.Value = value; }
        }

        public Color BackgroundColor
        {
            get { return this.backgroundColorProperty.Value; }

            set { this.backgroundColorProperty.Value = value; }
        }

        public bool ShowDetails
        {
            get { return this.showDetailsProperty.Value; }

            set { this.showDetailsProperty.Value = value; }
        }

        public Collection<MultiplierTooltipEntry> TooltipEntries
        {
            get { return this.tooltipEntriesProperty.Value; }

            set { this.tooltipEntriesProperty.Value = value; }
        }

		public void ToggleDetails()
		{
            // Clicking an expanded entry collapses it and clears the parent's selection.
            if(this.ShowDetails)
            {
                this.ShowDetails = false;
                parent.CurrentDetails = null;
            }
            else
            {
                // Every entry's flag is set, so any previously expanded sibling closes while this
                // one opens.
                foreach(MultiplierEntry entry in parent.MultiplierEntries)
                {
                    entry.ShowDetails = entry == this;
                }

                parent.CurrentDetails = this;
            }
		}
    }

    private readonly Property<Collection<MultiplierEntry>> multiplierEntriesProperty =
        new Property<Collection<MultiplierEntry>>(new Collection<MultiplierEntry>());

    private readonly Property<MultiplierEntry> currentDetailsProperty = new Property<MultiplierEntry>();

    private readonly Property<MultiplierEntry> researchMultiplierProperty =
        new Property<MultiplierEntry>();

    private readonly Property<MultiplierEntry> vendorMultiplierProperty =
        new Property<MultiplierEntry>();

    private BonusManager model;
    private GameViewContext parentContext;
    /// <summary>
    /// Starts at -1, so the first Update counts as a new inventory version unless the manager
    /// itself reports -1.
    /// </summary>
    private int currentInventoryVersion = -1;

    public MultiplierContext(BonusManager model, GameViewContext parentContext)
    {
        this.model = model;
        this.parentContext = parentContext;
        foreach (var ef in model.Multipliers.Keys)
        {
            // Effects ordered at or after Max_Gold in the enum get no entry.
            if (ef >= BonusEffects.Max_Gold)
                continue;

            // Research_Production is hidden in "EventGame" games whose active event has resets
            // disabled.
            if (ef == BonusEffects.Research_Production && parentContext.Model.GameType.Equals("EventGame") && !MetaManager.Instance.GetActiveEvent().Settings.ResetsEnabled)
                continue;

            var entry = new MultiplierEntry(this);
            entry.Effect = ef;
            entry.MultiplierName = ef.ToString();
            // The description key is the name with a suffix, e.g. Research_Speed gives
            // "Research_SpeedDescription".
            entry.MultiplierDescription = entry.MultiplierName + "Description";
            this.MultiplierEntries.Add(entry);
            entry.BackgroundColor = parentContext.HudSecondaryColor;
            // Direct references to the Research_Speed and Vendor_Revenue entries let them be bound
            // apart from the list.
            if (ef == BonusEffects.Research_Speed)
                ResearchMultiplier = entry;
            if(ef == BonusEffects.Vendor_Revenue)
                VendorMultiplier = entry;
        }

        // Fills every entry's text right away; the -1 version start also makes this call run
        // OnNewPremiumInventory.
        this.Update(0);
    }

    public Collection<MultiplierEntry> MultiplierEntries
    {
        get { return this.multiplierEntriesProperty.Value; }

        set { this.multiplierEntriesProperty.Value = value; }
    }

    public MultiplierEntry CurrentDetails
    {
        get { return this.currentDetailsProperty.Value; }

        set { this.currentDetailsProperty.Value = value; }
    }

    public MultiplierEntry ResearchMultiplier
    {
        get { return this.researchMultiplierProperty.Value; }

        set { this.researchMultiplierProperty.Value = value; }
    }

    public MultiplierEntry VendorMultiplier
    {
        get { return this.vendorMultiplierProperty.Value; }

        set { this.vendorMultiplierProperty.Value = value; }
    }

    public void Update(float elapsed)
    {
        var newInventoryVersion = PremiumManager.InventoryVersion;
        bool newInventoryVersionPresent = currentInventoryVersion != newInventoryVersion;
        if (newInventoryVersionPresent)
        {
            currentInventoryVersion = newInventoryVersion;
            model.OnNewPremiumInventory();
        }

        foreach (MultiplierEntry multiplierEntry in this.MultiplierEntries)
        {
            var val = model.GetMultiplier(multiplierEntry.Effect);

            // A new inventory forces every entry to rebuild, even when its total is unchanged.
            if (val != multiplierEntry.CurrentMultiplierValue || newInventoryVersionPresent)
            {
                // Only Generic and Vendor_Capacity are not shown as percentages.
                bool isPercentile = multiplierEntry.Effect != BonusEffects.Generic &&
                                    multiplierEntry.Effect != BonusEffects.Vendor_Capacity;

                multiplierEntry.CurrentMultiplierValue = val;

                if (multiplierEntry.Effect == BonusEffects.Vendor_Capacity)
                {
                    // Capacity is truncated to an integer, e.g. 12.7 shows "12".
                    multiplierEntry.MultiplierValue = ((int)(multiplierEntry.CurrentMultiplierValue)).ToString();
                }
				else if(isPercentile)
				{
					multiplierEntry.MultiplierValue = LocaHelper.AsExponentialString(multiplierEntry.CurrentMultiplierValue, false, isPercentile, 2, 1, true, false);
				}
				else
				{
					multiplierEntry.MultiplierValue = "x" + LocaHelper.AsExponentialString(multiplierEntry.CurrentMultiplierValue, false, false, 2, 1, true, false);
				}

                var effects = model.GetMultipliersForEffect(multiplierEntry.Effect);

                // The tooltip is rebuilt from scratch each time, so old lines never pile up.
                multiplierEntry.TooltipEntries.Clear();

                double firstEntry = 0;

				for(int i=0;i<effects.Count;i++)
				{
					var effect = effects[i];

					// Every BaseTemplate, and any effect met while firstEntry is still 0, is shown
					// without an "x" prefix, formatted like the entry's total; if the first amount
					// is 0, the next effect also takes this branch.
					if(effect is BaseTemplate || firstEntry == 0)
					{
						firstEntry = effect.EffectAmount;
						multiplierEntry.TooltipEntries.Add(
							new MultiplierEntry.MultiplierTooltipEntry(effect.BonusName,LocaHelper.AsExponentialString(effect.EffectAmount, false, isPercentile, 2, 1, true, false)));
						continue;
					}

					if(effect is AchievementTemplate)
					{
						// Achievement amounts are rounded to two decimals, e.g. 1.2567 shows
						// "x1.26".
						string str = "x" + System.Math.Round(effect.EffectAmount, 2);

						multiplierEntry.TooltipEntries.Add(
							new MultiplierEntry.MultiplierTooltipEntry(effect.BonusName, str));
					}
					else if(effect is BonusTemplate && (effect as BonusTemplate).IsActive)
					{
						// Only active bonuses are listed, highlighted in green at a larger size,
						// under the bonus name plus "Bonus".
						string str = "<color=green><size=+8>x" + LocaHelper.AsExponentialString(effect.EffectAmount, false, false, 2, 1, true, false) + "</size></color>";

						multiplierEntry.TooltipEntries.Add(
							new MultiplierEntry.MultiplierTooltipEntry(effect.BonusName + "Bonus", str));
					}
                    else if (effect is PersistentTemplate && !string.IsNullOrEmpty((effect as PersistentTemplate).BonusName))
                    {
                        string str = "<color=green><size=+8>x" + LocaHelper.AsExponentialString(effect.EffectAmount, false, false, 2, 1, true, false) + "</size></color>";

                        multiplierEntry.TooltipEntries.Add(
                            new MultiplierEntry.MultiplierTooltipEntry(effect.BonusName, str));
					}
					else if(effect is FriendTemplate && !string.IsNullOrEmpty((effect as FriendTemplate).BonusName))
					{
						string str = "x" + LocaHelper.AsExponentialString(effect.EffectAmount, false, false, 2, 1, true, false);

						multiplierEntry.TooltipEntries.Add(
							new MultiplierEntry.MultiplierTooltipEntry(effect.BonusName, str));
					}
				}
            }
        }
    }

    /// <summary>
    /// Used to collapse whichever entry is expanded from outside the entries; does nothing when
    /// none is.
    /// </summary>
    public void DeselectMultiplier()
    {
        if (this.CurrentDetails != null)
        {
            this.CurrentDetails.ShowDetails = false;
            this.CurrentDetails = null;
        }
    }
}
