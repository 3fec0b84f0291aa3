/*
 * Keeps a private running money total that starts from the model. The total changes as amounts are
 * sent or arrive through IWaitForView, and ReloadMoney resets it from the model. Update copies
 * that total into VisibleMoney, clamped at zero, when the two differ, and then reformats the
 * display strings and order of magnitude. It also mirrors offline mode and both per-minute incomes
 * into bound properties, writing them only on change. The nested storage context reports "Storage"
 * as its transport identifier and ignores all amounts.
 */
using System;
using Slash.Unity.DataBind.Core.Data;

public class MoneyContext : Context, IWaitForView
{
    public class StorageWaitForViewContext : Context, IWaitForView
    {
        public StorageWaitForViewContext()
        {
        }

        public string TransportIdentifier
        {
            get { return "Storage"; }
        }

        public void ViewArrived(string id, double amount, bool isLast)
        {
        }

        public void ViewSent(string id, double amount)
        {
        }
    }

    private GameModel model;
    /// <summary>
    /// Running total, which may run ahead of or below VisibleMoney until the next Update copies it
    /// over.
    /// </summary>
    private double money;

    private readonly Property<StorageWaitForViewContext> storageContextProperty =
        new Property<StorageWaitForViewContext>(new StorageWaitForViewContext());

    /// <summary>
    /// The -1 default is replaced in the constructor before any formatting happens.
    /// </summary>
    private readonly Property<double> visibleMoneyProperty = new Property<double>(-1);
    private readonly Property<string> detailedMoneyProperty = new Property<string>();
    private readonly Property<string> textMoneyProperty = new Property<string>();
    private readonly Property<int> orderOfMagnitudeProperty = new Property<int>();

    private readonly Property<double> onlineIncomePerMinuteProperty = new Property<double>();
    private readonly Property<double> timeWarpIncomePerMinuteProperty = new Property<double>();
    private readonly Property<bool> showOfflineModeProperty = new Property<bool>(false);

    public MoneyContext(GameModel model)
    {
        this.model = model;
        this.money = model.Money;
        // Set directly so updateMoney can format the starting amount before the first Update.
        this.visibleMoneyProperty.Value = this.money;
        updateMoney();
    }

    public StorageWaitForViewContext StorageContext
    {
        get { return this.storageContextProperty.Value; }
        set { this.storageContextProperty.Value = value; }
    }

    public double VisibleMoney
    {
        get { return this.visibleMoneyProperty.Value; }
        set { this.visibleMoneyProperty.Value = value; }
    }

    public string DetailedMoney
    {
        get { return this.detailedMoneyProperty.Value; }
        set { this.detailedMoneyProperty.Value = value; }
    }

    public string TextMoney
    {
        get { return this.textMoneyProperty.Value; }
        set { this.textMoneyProperty.Value = value; }
    }

    public int OrderOfMagnitude
    {
        get { return this.orderOfMagnitudeProperty.Value; }
        set { this.orderOfMagnitudeProperty.Value = value; }
    }

    public double OnlineIncomePerMinute
    {
        get { return this.onlineIncomePerMinuteProperty.Value; }
        set { this.onlineIncomePerMinuteProperty.Value = value; }
    }

    public double TimeWarpIncomePerMinute
    {
        get { return this.timeWarpIncomePerMinuteProperty.Value; }
        set { this.timeWarpIncomePerMinuteProperty.Value = value; }
    }

    public bool ShowOfflineMode
    {
        get { return this.showOfflineModeProperty.Value; }
        set { this.showOfflineModeProperty.Value = value; }
    }

    public string TransportIdentifier
    {
        get { return "Money"; }
    }


    public void ViewSent(string id, double amount)
    {
        // Can drive the total below zero. Update then shows 0.
        this.money -= amount;
    }

    public void ViewArrived(string id, double amount, bool isLast)
    {
        this.money += amount;
    }

    /// <summary>
    /// Drops the sent and arrived adjustments. The display follows at the next Update.
    /// </summary>
    public void ReloadMoney()
    {
        this.money = this.model.Money;
    }

    private void updateMoney() 
    {
        this.DetailedMoney = MIDEVIA.LocaHelper.AsExponentialString(this.VisibleMoney, true, false, 6, 1, true, false);
        // Money below 1, zero included, counts as magnitude 0; example 12345 gives 4.
        this.OrderOfMagnitude = (int)Math.Log10(Math.Max(this.VisibleMoney, 1));
        string lowerString = MIDEVIA.LocaHelper.AsTextNumberString(this.VisibleMoney, true, 2, 0, false);
        // Wraps the text form in parentheses, or clears it when the formatter returns nothing.
        this.TextMoney = string.IsNullOrEmpty(lowerString) ? null : "(" + lowerString + ")";
    }

    public void Update(float elapsed, double vendorRevenuePerMinute, double timeWarpRevenuePerMinute)
    {
        bool offlineMode = this.model.OfflineMode;
        if (this.ShowOfflineMode != offlineMode)
        {
            this.ShowOfflineMode = offlineMode;
        }
        if (vendorRevenuePerMinute != this.OnlineIncomePerMinute)
        {
            this.OnlineIncomePerMinute = vendorRevenuePerMinute;
        }
        if (timeWarpRevenuePerMinute != this.TimeWarpIncomePerMinute)
        {
            this.TimeWarpIncomePerMinute = timeWarpRevenuePerMinute;
        }
        // While money is negative, VisibleMoney is clamped to 0 and still differs from money, so
        // updateMoney runs on every call.
        if (this.VisibleMoney != this.money)
        {
            this.VisibleMoney = Math.Max(0, this.money);

            updateMoney();
        }
    }
}
