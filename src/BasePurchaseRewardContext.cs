/*
 * Holds the bindable price and reward of one premium product and works out the values shown to the
 * player. UpdateProduct reads the base price, reward and user bucket from PremiumManager, then
 * applies the sale's percentages when a "Sale" promotion lists this product. The setters keep
 * FinalPrice and FinalRewardAmount on either the sale value or the regular value. RewardIdentifier
 * joins product, bucket and sale, so each purchase is keyed by its group and sale.
 */
using System;
using Slash.Unity.DataBind.Core.Data;
using Slash.Unity.DataBind.Core.Presentation;

/// <summary>
/// Abstract base for purchasable products; subclasses supply OnRewardValidated, which
/// GemPurchaseRewardContext calls after a purchase succeeds.
/// </summary>
public abstract class BasePurchaseRewardContext : Slash.Unity.DataBind.Core.Data.Context, IPurchaseRewardProvider, IRewardProvider
{
    // Current reward / price for non-active sales
    private readonly Property<string> productNameProperty = new Property<string>();
    private readonly Property<string> priceStringProperty = new Property<string>();
    private readonly Property<int> priceProperty = new Property<int>();
    private readonly Property<int> finalPriceProperty = new Property<int>();
    private readonly Property<double> rewardAmountProperty = new Property<double>();
    private readonly Property<double> finalRewardAmountProperty = new Property<double>();

    // Current reward / price for sale
    private readonly Property<int> salePriceProperty = new Property<int>();
    private readonly Property<double> saleRewardAmountProperty = new Property<double>();

    // Flags indicating what parts of the purchase deal are in a sale
    private readonly Property<bool> priceSaleActiveProperty = new Property<bool>();
    private readonly Property<bool> rewardSaleActiveProperty = new Property<bool>();

    // Information about the current sale
    private readonly Property<string> currentSaleProperty = new Property<string>();

    // Which user group is this in
    private readonly Property<string> userBucketProperty = new Property<string>();

    protected BasePurchaseRewardContext()
    {
        // EMPTY BY DESIGN
    }

    public string ProductName
    {
        get { return this.productNameProperty.Value; }
        set
        {
            this.productNameProperty.Value = value;
            // Changing the product reloads all price, reward and sale data at once through
            // UpdateProduct.
            this.UpdateProduct();
        }
    }

    public string PriceString
    {
        get { return this.priceStringProperty.Value; }
        set { this.priceStringProperty.Value = value; }
    }

    public int Price
    {
        get { return this.priceProperty.Value; }
        set
        {
            this.priceProperty.Value = value;
            // Example: with the sale active and SalePrice 80, FinalPrice stays 80 whatever Price
            // is set to; with the sale inactive, FinalPrice follows Price.
            this.FinalPrice = this.PriceSaleActive ? this.SalePrice : value;
        }
    }

    public int FinalPrice
    {
        get { return this.finalPriceProperty.Value; }
        set { this.finalPriceProperty.Value = value; }
    }

    public double RewardAmount
    {
        get { return this.rewardAmountProperty.Value; }
        set
        {
            this.rewardAmountProperty.Value = value;
            this.FinalRewardAmount = this.RewardSaleActive ? this.SaleRewardAmount : value;
        }
    }

    public double FinalRewardAmount
    {
        get { return this.finalRewardAmountProperty.Value; }
        set { this.finalRewardAmountProperty.Value = value; }
    }

    public int SalePrice
    {
        get { return this.salePriceProperty.Value; }
        set
        {
            this.salePriceProperty.Value = value;
            this.FinalPrice = this.PriceSaleActive ? value : this.Price;
        }
    }

    public double SaleRewardAmount
    {
        get { return this.saleRewardAmountProperty.Value; }
        set
        {
            this.saleRewardAmountProperty.Value = value;
            this.FinalRewardAmount = this.RewardSaleActive ? value : this.RewardAmount;
        }
    }

    public bool PriceSaleActive
    {
        get { return this.priceSaleActiveProperty.Value; }
        set
        {
            this.priceSaleActiveProperty.Value = value;
            this.FinalPrice = value ? this.SalePrice : this.Price;
        }
    }

    public bool RewardSaleActive
    {
        get { return this.rewardSaleActiveProperty.Value; }
        set { this.rewardSaleActiveProperty.Value = value; }
    }

    public string CurrentSale
    {
        get { return this.currentSaleProperty.Value; }
        set { this.currentSaleProperty.Value = value; }
    }

    public string UserBucket
    {
        get { return this.userBucketProperty.Value; }
        set { this.userBucketProperty.Value = value; }
    }

    /// <summary>
    /// Identifies what is bought - if the A/B group or the current sale changes this needs to change as well to ensure
    /// different rewards do not get mixed up
    /// </summary>
    public string RewardIdentifier
    {
        get
        {
            // Example: product "gems_small" in bucket "B" with no sale gives "gems_small|B";
            // during sale "s1" it gives "gems_small|B|s1". A null ProductName or UserBucket joins
            // as empty text.
            return this.ProductName + "|" + this.UserBucket + (String.IsNullOrEmpty(this.CurrentSale) ? String.Empty : "|" + this.CurrentSale);
        }
    }

    public void UpdateProduct()
    {
        // Both flags are cleared first, so the Price and RewardAmount setters below set the final
        // values to the regular ones before any sale is looked at.
        this.PriceSaleActive = this.RewardSaleActive = false;

        var price = PremiumManager.GetProductPrice(this.ProductName);
        this.Price = price;

        var reward = PremiumManager.GetProductReward(this.ProductName);
        this.RewardAmount = reward;

        this.UserBucket = PremiumManager.GetProductUserBucket(this.ProductName);

        // Cleared so that RewardIdentifier has no sale part unless the product is found in a
        // running sale below.
        this.CurrentSale = null;

        // Only a promotion whose type is exactly "Sale" applies, and only its first promoted
        // product is checked; it affects this product only if that sale's item list contains it.
        if (PremiumManager.CurrentPromotionType != null && PremiumManager.CurrentPromotionType.Equals("Sale"))
        {
            var sale = PremiumManager.CurrentPromotedProducts[0];
            if (PremiumManager.GetProductItems(sale).Contains(this.ProductName))
            {
                this.CurrentSale = sale;

                var salePrice = PremiumManager.GetProductPrice(sale);
                // The sale product's price is a percentage of the regular price; 0 or less leaves
                // the price undiscounted.
                this.PriceSaleActive = salePrice > 0;
                if (this.PriceSaleActive)
                {
                    // Rounded up: price 15 at 70 percent gives 10.5, so SalePrice is 11.
                    // PriceSaleActive was set just before, so the SalePrice setter copies this
                    // into FinalPrice.
                    this.SalePrice = (int)Math.Ceiling(price*salePrice*0.01);
                }

                var saleReward = PremiumManager.GetProductReward(sale);
                // The flag is set before SaleRewardAmount because the SaleRewardAmount setter
                // reads it to choose FinalRewardAmount.
                this.RewardSaleActive = saleReward > 0;
                if (this.RewardSaleActive)
                {
                    // The sale reward is a bonus percentage on top: reward 50 with 25 gives 50 ×
                    // 1.25 = 62.5, rounded up to 63.
                    this.SaleRewardAmount = Math.Ceiling(reward*(1+saleReward*0.01));
                }
            }
        }

        var productString = Updater.Instance.PlatformManager.GetAsRealMoneyString(this.ProductName);
        // When the platform returns no price text, PriceString keeps its previous value.
        if (productString != null)
        {
            this.PriceString = productString;
        }
    }


    public abstract void OnRewardValidated();
}
