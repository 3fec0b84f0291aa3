/*
 * Drives the production view of one factory each frame: the progress bar, the input amounts, the
 * colors of the lines to its left and right input factories, speedup hover text and tutorial
 * finger hints. The constructor looks up the production contexts of the two input factories. While
 * this factory is selected, Update copies their speedup text and progress into the Left/Right
 * properties, and the Left/Right handlers forward hover and clicks to them. OnSpeedup triggers the
 * model's speedup only when both inputs are available and otherwise flashes the missing side.
 */
using Slash.Unity.DataBind.Core.Data;
using System;
using System.Linq;
using System.Text;
using UnityEngine;

public class FactoryProductionContext : Context
{
	/// <summary>
	/// Each instance writes Progress on every second Update; see instanceNumber.
	/// </summary>
	private const int PROGRESS_UPDATE_INTERVAL = 2;

	/// <summary>
	/// Counts instances constructed across all factories so that neighbouring instances start at
	/// different phases.
	/// </summary>
	private static int INSTANCE_COUNT = 0;

	/// <summary>
	/// After this many speedup clicks in a session, the idle finger hint stays hidden.
	/// </summary>
	private static int CLICKS_TO_HIDE_FINGER = 20;

	private static readonly Color MISSING_RESOURCE_COLOR = new Color(0.87058824f, 0.23137255f, 0.11764706f);

	private static readonly Color SOON_MISSING_RESOURCE_COLOR = new Color(1f, 0.59607846f, 0f);

	private static readonly Color AVAILABLE_RESOURCE_COLOR = new Color(0.5647059f, 0.8666667f, 0.17254902f);

	private readonly Property<double> leftAmountProperty = new Property<double>(0.0);

	private readonly Property<double> rightAmountProperty = new Property<double>(0.0);

	private readonly Property<double> productAmountProperty = new Property<double>(0.0);

	private readonly Property<float> progressProperty = new Property<float>(1f);

	private readonly Property<float> leftProgressProperty = new Property<float>(1f);

	private readonly Property<float> rightProgressProperty = new Property<float>(1f);

	private readonly Property<double> additionalAmountOnSpeedupProperty = new Property<double>();

	private readonly Property<string> speedupEffectProperty = new Property<string>();

	private readonly Property<string> leftSpeedupEffectProperty = new Property<string>();

	private readonly Property<string> rightSpeedupEffectProperty = new Property<string>();

	private readonly Property<bool> productionDisabledProperty = new Property<bool>();

	private readonly Property<bool> leftResourceMissingProperty = new Property<bool>();

	private readonly Property<bool> rightResourceMissingProperty = new Property<bool>();

	private readonly Property<Color> leftLineColorProperty = new Property<Color>(AVAILABLE_RESOURCE_COLOR);

	private readonly Property<Color> rightLineColorProperty = new Property<Color>(AVAILABLE_RESOURCE_COLOR);

	private readonly Property<bool> flashLeftResourceProperty = new Property<bool>(false);

	private readonly Property<bool> flashRightResourceProperty = new Property<bool>(false);

	private readonly Property<bool> showSpeedupFingerProperty = new Property<bool>(false);

	private readonly Property<bool> showLeftSpeedupFingerProperty = new Property<bool>(false);

	private readonly Property<bool> showRightSpeedupFingerProperty = new Property<bool>(false);

	private FactoryModel Model;

	private GameModel gameModel;

	/// <summary>
	/// Phase counter cycling modulo PROGRESS_UPDATE_INTERVAL; Progress is refreshed only when it is
	/// 0. The first and second instances constructed start at 0 and 1, so they refresh on alternate
	/// frames.
	/// </summary>
	private int instanceNumber;

	/// <summary>
	/// Speedup clicks counted by OnSpeedup; each click raises the idle threshold for the finger
	/// hint, and reaching CLICKS_TO_HIDE_FINGER hides it.
	/// </summary>
	private int clicksThisSession;

	private int level = -1;

	/// <summary>
	/// Accumulates Update's elapsed time while this factory stays selected; it is reset on
	/// deselection and on each speedup click.
	/// </summary>
	private float selectedIdleTime;

	/// <summary>
	/// Set by the hover handlers; SpeedupEffect is rebuilt for a built factory only while this is
	/// true.
	/// </summary>
	private bool mouseOverButton;

	/// <summary>
	/// Production contexts of the input factories; null when the model has no such input or no
	/// matching context was found.
	/// </summary>
	private FactoryProductionContext leftProduction;

	private FactoryProductionContext rightProduction;

	private GameViewContext parentView;

	/// <summary>
	/// Reused for the hover text so the builder isn't reallocated each frame.
	/// </summary>
	private StringBuilder builder = new StringBuilder(100);

	public double LeftAmount
	{
		get => this.leftAmountProperty.Value;
		set => this.leftAmountProperty.Value = value;
	}

	public double RightAmount
	{
		get => this.rightAmountProperty.Value;
		set => this.rightAmountProperty.Value = value;
	}

	public double ProductAmount
	{
		get => this.productAmountProperty.Value;
		set => this.productAmountProperty.Value = value;
	}

	public float Progress
	{
		get => this.progressProperty.Value;
		set => this.progressProperty.Value = value;
	}

	public float LeftProgress
	{
		get => this.leftProgressProperty.Value;
		set => this.leftProgressProperty.Value = value;
	}

	public float RightProgress
	{
		get => this.rightProgressProperty.Value;
		set => this.rightProgressProperty.Value = value;
	}

	public double AdditionalAmountOnSpeedup
	{
		get => this.additionalAmountOnSpeedupProperty.Value;
		set => this.additionalAmountOnSpeedupProperty.Value = value;
	}

	public string SpeedupEffect
	{
		get => this.speedupEffectProperty.Value;
		set => this.speedupEffectProperty.Value = value;
	}

	public string LeftSpeedupEffect
	{
		get => this.leftSpeedupEffectProperty.Value;
		set => this.leftSpeedupEffectProperty.Value = value;
	}

	public string RightSpeedupEffect
	{
		get => this.rightSpeedupEffectProperty.Value;
		set => this.rightSpeedupEffectProperty.Value = value;
	}

	public bool ProductionDisabled
	{
		get => this.productionDisabledProperty.Value;
		set => this.productionDisabledProperty.Value = value;
	}

	public bool LeftResourceMissing
	{
		get => this.leftResourceMissingProperty.Value;
		set => this.leftResourceMissingProperty.Value = value;
	}

	public bool RightResourceMissing
	{
		get => this.rightResourceMissingProperty.Value;
		set => this.rightResourceMissingProperty.Value = value;
	}

	public Color LeftLineColor
	{
		get => this.leftLineColorProperty.Value;
		set => this.leftLineColorProperty.Value = value;
	}

	public Color RightLineColor
	{
		get => this.rightLineColorProperty.Value;
		set => this.rightLineColorProperty.Value = value;
	}

	public bool FlashLeftResource
	{
		get => this.flashLeftResourceProperty.Value;
		set => this.flashLeftResourceProperty.Value = value;
	}

	public bool FlashRightResource
	{
		get => this.flashRightResourceProperty.Value;
		set => this.flashRightResourceProperty.Value = value;
	}

	public bool ShowSpeedupFinger
	{
		get => this.showSpeedupFingerProperty.Value;
		set => this.showSpeedupFingerProperty.Value = value;
	}

	public bool ShowLeftSpeedupFinger
	{
		get => this.showLeftSpeedupFingerProperty.Value;
		set => this.showLeftSpeedupFingerProperty.Value = value;
	}

	public bool ShowRightSpeedupFinger
	{
		get => this.showRightSpeedupFingerProperty.Value;
		set => this.showRightSpeedupFingerProperty.Value = value;
	}

	/// <summary>
	/// Set true whenever a line color changes; nothing in this class resets it.
	/// </summary>
	public bool ColorDirty
	{
		get;
		set;
	}

	public FactoryProductionContext(GameModel gameModel, FactoryModel model, GameViewContext parentView)
	{
		this.instanceNumber = INSTANCE_COUNT++ % PROGRESS_UPDATE_INTERVAL;
		this.Model = model;
		this.gameModel = gameModel;
		this.parentView = parentView;
		this.ProductionDisabled = this.Model.ProductionDisabled;
		if (model.LeftResource != null)
		{
			// Matches by model reference against the contexts already in
			// parentView.FactoryContexts when this context is constructed.
			FactoryBaseContext leftFactory = parentView.FactoryContexts.FirstOrDefault((FactoryBaseContext e) => e.Model == model.LeftResource);
			leftProduction = leftFactory?.ProductionContext;
		}
		if (model.RightResource != null)
		{
			FactoryBaseContext rightFactory = parentView.FactoryContexts.FirstOrDefault((FactoryBaseContext e) => e.Model == model.RightResource);
			rightProduction = rightFactory?.ProductionContext;
		}
	}

	public void OnSpeedup()
	{
		// A level-0 factory ignores speedup clicks entirely, and the click count doesn't change
		// either.
		if (this.Model.Level > 0)
		{
			// A click on a disabled factory re-enables production in both the model and the bound
			// flag.
			if (ProductionDisabled)
			{
				this.Model.SetProductionDisabled(false);
				this.ProductionDisabled = false;
			}
			bool canSpeedupLeft = this.Model.LeftResourceState != FactoryModel.ResourceState.NotAvailable;
			bool canSpeedupRight = this.Model.RightResourceState != FactoryModel.ResourceState.NotAvailable;
			// A speedup needs both inputs to be other than NotAvailable and the cycle to be
			// unfinished; a finished cycle with both inputs present takes the else branch but
			// flashes neither side.
			if (canSpeedupLeft && canSpeedupRight && this.Model.TimeInvested < this.Model.Duration)
			{
				this.Model.Speedup();
				if (Ingame.Instance != null)
				{
					Ingame.Instance.Options.SpeedUp();
				}
			}
			else
			{
				FlashLeftResource = !canSpeedupLeft;
				FlashRightResource = !canSpeedupRight;
			}
			// Reset immediately so each click produces a fresh flash pulse.
			flashLeftResourceProperty.Value = false;
			flashRightResourceProperty.Value = false;
			selectedIdleTime = 0f;
			// Counted whether or not a speedup happened.
			clicksThisSession++;
		}
	}

	private Color setResourceColor(FactoryModel model)
	{
		// Warns when the input factory needs more than it produces; a disabled input counts as
		// producing 0. With 12 needed and 10 produced this returns SOON_MISSING_RESOURCE_COLOR,
		// and equal values return AVAILABLE_RESOURCE_COLOR.
		if (model.ProductsNeededForProduction > ((!model.ProductionDisabled) ? model.FullProductionAmount : 0))
		{
			return SOON_MISSING_RESOURCE_COLOR;
		}
		return AVAILABLE_RESOURCE_COLOR;
	}

	public void Update(float elapsed)
	{
		int newLevel = this.Model.Level;
		bool leftMissing = this.Model.LeftResourceState == FactoryModel.ResourceState.NotAvailable;
		if (leftMissing != LeftResourceMissing)
		{
			LeftResourceMissing = leftMissing;
		}
		if (this.Model.LeftResource != null)
		{
			// Priority: a missing resource wins, then a disabled factory shows the available
			// color, and otherwise the input's supply decides.
			Color leftColor = (!LeftResourceMissing) ? ((!ProductionDisabled) ? setResourceColor(this.Model.LeftResource) : AVAILABLE_RESOURCE_COLOR) : MISSING_RESOURCE_COLOR;
			if (leftColor != LeftLineColor)
			{
				LeftLineColor = leftColor;
				ColorDirty = true;
			}
		}
		bool rightMissing = this.Model.RightResourceState == FactoryModel.ResourceState.NotAvailable;
		if (rightMissing != RightResourceMissing)
		{
			RightResourceMissing = rightMissing;
		}
		if (this.Model.RightResource != null)
		{
			Color rightColor = (!RightResourceMissing) ? ((!ProductionDisabled) ? setResourceColor(this.Model.RightResource) : AVAILABLE_RESOURCE_COLOR) : MISSING_RESOURCE_COLOR;
			if (rightColor != RightLineColor)
			{
				RightLineColor = rightColor;
				ColorDirty = true;
			}
		}
		FactoryBaseContext selected = parentView.SelectedFactoryContext as FactoryBaseContext;
		bool isSelected = selected != null && selected.ProductionContext == this;
		// An unbuilt factory shows only the not-built text and skips the rest of the update unless
		// it is selected.
		if (!this.Model.IsBuilt)
		{
			SpeedupEffect = Lean.LeanLocalization.GetTranslationText("SpeedupNotPossibleNotBuilt");
			if (!isSelected)
			{
				return;
			}
		}
		if (instanceNumber == 0)
		{
			// Clamped to 1 so an over-invested cycle still shows a full bar.
			Progress = (float)Math.Min(this.Model.TimeInvested / this.Model.Duration, 1.0);
		}
		instanceNumber = (instanceNumber + 1) % PROGRESS_UPDATE_INTERVAL;
		selectedIdleTime = isSelected ? (selectedIdleTime + elapsed) : 0f;
		if (AdditionalAmountOnSpeedup != this.Model.AdditionalAmountOnSpeedup)
		{
			AdditionalAmountOnSpeedup = this.Model.AdditionalAmountOnSpeedup;
		}
		ShowLeftSpeedupFinger = (leftMissing && this.Model.LeftResource.IsBuilt);
		ShowRightSpeedupFinger = (rightMissing && this.Model.RightResource.IsBuilt);
		// The idle threshold grows with clicks: after 3 clicks the finger appears once
		// selectedIdleTime exceeds 8. It also needs both inputs present, fewer than
		// CLICKS_TO_HIDE_FINGER clicks, at most 10 points to lore, and a tutorial step outside
		// SellStorage through DragUnits.
		ShowSpeedupFinger = (selectedIdleTime > 5 + clicksThisSession && !leftMissing && !rightMissing && clicksThisSession < CLICKS_TO_HIDE_FINGER && MetaManager.Instance.GetPointsToLore() <= 10 && (gameModel.FTUEManager.CurrentStep < FTUEManager.Step.SellStorage || gameModel.FTUEManager.CurrentStep > FTUEManager.Step.DragUnits));
		if (mouseOverButton && this.Model.IsBuilt)
		{
			if (!leftMissing && !rightMissing)
			{
				builder.Length = 0;
				// The click-bonus line is added only while the speedup is unused and the bonus is
				// positive.
				if (!this.Model.SpeedupUsed)
				{
					double additional = this.Model.AdditionalAmountOnSpeedup;
					if (additional > 0.0)
					{
						MIDEVIA.StringBuilderExtensions.ConcatFormat(builder, Lean.LeanLocalization.GetTranslationText("ClickBonusFormat"), (int)additional, Lean.LeanLocalization.GetTranslationText(this.Model.Template.Name) ?? this.Model.Template.Name);
					}
				}
				// Half the remaining time, so Duration 10 and TimeInvested 4 give 3.
				float speedupBonus = (float)(this.Model.Duration - this.Model.TimeInvested) * 0.5f;
				MIDEVIA.StringBuilderExtensions.ConcatFormat(builder, Lean.LeanLocalization.GetTranslationText("SpeedupFormat"), speedupBonus);
				SpeedupEffect = builder.ToString();
			}
			else
			{
				SpeedupEffect = Lean.LeanLocalization.GetTranslationText("SpeedupNotPossibleNoResources");
			}
		}
		// Recomputed on a level change or when the model's full output differs. Input amounts
		// scale with the level: 2 per level at level 5 gives 10.
		if (level != newLevel || ProductAmount != this.Model.FullProductionAmount)
		{
			int buildings = this.Model.Level;
			LeftAmount = this.Model.Template.LeftResourceAmount * buildings;
			RightAmount = this.Model.Template.RightResourceAmount * buildings;
			ProductAmount = this.Model.FullProductionAmount;
			level = newLevel;
		}
		if (this.Model.ProductionDisabled != ProductionDisabled)
		{
			ProductionDisabled = this.Model.ProductionDisabled;
		}
		if (isSelected && leftProduction != null)
		{
			// An unbuilt input is never the selected context here, so its Update stops right after
			// setting its not-built SpeedupEffect; this call refreshes that text before it is
			// mirrored below.
			if (!this.Model.LeftResource.IsBuilt)
			{
				leftProduction.Update(elapsed);
			}
			LeftSpeedupEffect = leftProduction.SpeedupEffect;
			LeftProgress = leftProduction.Progress;
		}
		if (isSelected && rightProduction != null)
		{
			if (!this.Model.RightResource.IsBuilt)
			{
				rightProduction.Update(elapsed);
			}
			RightSpeedupEffect = rightProduction.SpeedupEffect;
			RightProgress = rightProduction.Progress;
		}
	}

	public void OnEnterForSpeedUp()
	{
		mouseOverButton = true;
	}

	public void OnLeaveForSpeedUp()
	{
		mouseOverButton = false;
	}

	/// <summary>
	/// Hover over the left input is forwarded so that context's Update builds the text mirrored
	/// into LeftSpeedupEffect.
	/// </summary>
	public void OnEnterLeftForSpeedUp()
	{
		leftProduction.OnEnterForSpeedUp();
	}

	public void OnLeaveLeftForSpeedUp()
	{
		leftProduction.OnLeaveForSpeedUp();
	}

	public void OnSpeedupLeft()
	{
		leftProduction.OnSpeedup();
		// Also resets this context's idle time, because the input's OnSpeedup only resets its own.
		selectedIdleTime = 0f;
	}

	public void OnEnterRightForSpeedUp()
	{
		rightProduction.OnEnterForSpeedUp();
	}

	public void OnLeaveRightForSpeedUp()
	{
		rightProduction.OnLeaveForSpeedUp();
	}

	public void OnSpeedupRight()
	{
		rightProduction.OnSpeedup();
		selectedIdleTime = 0f;
	}

	public void OnProductionDisabledToggled()
	{
		// Toggles from the bound flag, then reads back the model's actual state.
		this.Model.SetProductionDisabled(!ProductionDisabled);
		this.ProductionDisabled = this.Model.ProductionDisabled;
		// Disabling production also removes every placed vendor.
		if (ProductionDisabled && this.Model.PlacedVendors > 0)
		{
			this.Model.DecreaseVendors(this.Model.PlacedVendors);
		}
	}
}
