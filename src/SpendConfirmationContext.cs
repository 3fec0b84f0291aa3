/*
 * Asks the player to confirm spending when the remote setting ConfirmationNeeded is on.
 * ShowConfirm either fills the dialog, stores the action and enables the dialog, or runs the
 * action right away. OnConfirm runs a stored action once and OnAbort hides the dialog; each tracks
 * an event.
 */
using System;
using Slash.Unity.DataBind.Core.Data;
using static Tracking;

public class SpendConfirmationContext : Slash.Unity.DataBind.Core.Data.Context
{
	private readonly Property<bool> enabledProperty = new Property<bool>(false);
	private readonly Property<string> productNameProperty = new Property<string>();
	private readonly Property<string> descriptionProperty = new Property<string>();
	private readonly Property<int> priceProperty = new Property<int>();

	private Action action;
	/// <summary>
	/// Refreshed from the remote bool on each Update. It is false until the first Update, so
	/// ShowConfirm runs actions directly before then.
	/// </summary>
	private bool confirmationNeeded;

	public SpendConfirmationContext()
	{
		// EMPTY BY DESIGN
	}

	public bool Enabled
	{
		get { return this.enabledProperty.Value; }
		set { this.enabledProperty.Value = value; }
	}

	public string ProductName
	{
		get { return this.productNameProperty.Value; }
		set { this.productNameProperty.Value = value; }
	}

	public string Description
	{
		get { return this.descriptionProperty.Value; }
		set { this.descriptionProperty.Value = value; }
	}

	public int Price
	{
		get { return this.priceProperty.Value; }
		set { this.priceProperty.Value = value; }
	}

	public void Update(float elapsed)
	{
		this.confirmationNeeded = MIDEVIA.Constants.Instance.GetRemoteBool("ConfirmationNeeded");
	}

	public void ShowConfirm( string productName, int price, Action action )
	{
		if (this.confirmationNeeded)
		{
		    this.ProductName = productName;
		    // Example: product "Boost" gets the description "BoostText".
		    this.Description = productName + "Text";
		    this.Price = price;
		    this.action = action;
		    this.Enabled = true;
		    Manager.TrackEvent("SpendConfirmShown", "General");
		}
		else
		{
		    action.Invoke();
			Manager.TrackEvent("SpendConfirmAction", "General");
		}
	}

	public void OnConfirm()
	{
		if (this.action != null)
		{
			this.action.Invoke();
			// Cleared after running so that a repeated confirm does not run the action twice.
			this.action = null;
			Manager.TrackEvent("SpendConfirmAction", "General");
			Manager.TrackEvent("SpendConfirmConfirmed", "General");
		}
		this.Enabled = false;
	}

	public void OnAbort()
	{
		this.Enabled = false;
		Manager.TrackEvent("SpendConfirmAbort", "General");
	}
}
