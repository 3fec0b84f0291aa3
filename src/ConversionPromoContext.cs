/*
 * Works out a promoted gem package from a completed purchase and fills the bound promo header and
 * text from it. OnPurchase reads a one-digit tier from the order id, records the matching parent
 * package as DefaultPackage, and points PromotedPackage at a tier product. It then refreshes both
 * packages and writes the header and a text comparing their gem amounts and prices.
 * minimumPromotedTier keeps the tier of the first successful purchase, so later cheaper purchases
 * are promoted to that tier.
 */
using UnityEngine;
using Slash.Unity.DataBind.Core.Data;
using MIDEVIA;

public class ConversionPromoContext : Context {

    /// <summary>
    /// Source of GemPackages and owner of the promoted package; DefaultPackage stays null until
    /// OnPurchase succeeds.
    /// </summary>
    private IAPPopupContext parentContext;

    private readonly Property<IAPPopupContext.GemPackageEntry> defaultPackageProperty = new Property<IAPPopupContext.GemPackageEntry>();
    public IAPPopupContext.GemPackageEntry DefaultPackage { get { return this.defaultPackageProperty.Value; } set { this.defaultPackageProperty.Value = value; } }

    private readonly Property<IAPPopupContext.GemPackageEntry> promotedPackageProperty = new Property<IAPPopupContext.GemPackageEntry>();
	public IAPPopupContext.GemPackageEntry PromotedPackage { get { return this.promotedPackageProperty.Value; } set { this.promotedPackageProperty.Value = value; } }

    private readonly Property<string> promoTextProperty = new Property<string>();
	public string PromoText { get { return this.promoTextProperty.Value; } set { this.promoTextProperty.Value = value; } }

    private readonly Property<string> promoHeaderProperty = new Property<string>();
	public string PromoHeader { get { return this.promoHeaderProperty.Value; } set { this.promoHeaderProperty.Value = value; } }

    /// <summary>
    /// Set by the first successful purchase and never lowered afterwards; -1 means no purchase has
    /// been handled yet.
    /// </summary>
    int minimumPromotedTier = -1;


    public ConversionPromoContext(IAPPopupContext parentContext) {
        this.parentContext = parentContext;
        PromotedPackage = new IAPPopupContext.GemPackageEntry(parentContext);
    }

    public void Update(float elapsed) {
        // Nothing to do here
    }

    public bool OnPurchase(string orderId) {
        // The tier is the single character just before '|'; for "pack3|xyz" the bar is at 5 and
        // tierStr is "3".
        int dashPos = orderId.IndexOf('|');
        // A missing '|' (-1) or one at index 0 leaves no character for the tier.
        if (dashPos < 1) {
            return false;
        }
        string tierStr = orderId.Substring(dashPos - 1, 1);
        int tier;
        // Tiers need a non-empty promo key and a parsed value above zero; only one digit is read,
        // so tiers run 1 to 9.
        if (!string.IsNullOrEmpty(PremiumManager.ConversionPromo) && int.TryParse(tierStr, out tier) && tier > 0) {
            var prodId = "ConversionPromoTier" + tier;
            // The price check uses the purchased tier's product, even if a higher minimum tier is
            // promoted below.
            if (PremiumManager.GetProductPrice(prodId) <= 0) {
                // Product isn't provided by server
                return false;
            }
            // Remember which package was purchased,
            // so we can calculate the promotion
            DefaultPackage = parentContext.GemPackages[tier - 1];;

            // First purchase tier 3 sets the minimum to 3; a later tier 2 purchase promotes tier
            // 3, while a later tier 4 promotes tier 4 itself.
            if (minimumPromotedTier > 0 && tier < minimumPromotedTier) {
                prodId = "ConversionPromoTier" + minimumPromotedTier;
            } else if (minimumPromotedTier <= 0) {
                minimumPromotedTier = tier;
            }
            PromotedPackage.ProductName = prodId;
            PromotedPackage.UpdateProduct();
            DefaultPackage.UpdateProduct();
            PromoHeader = Lean.LeanLocalization.GetTranslationText(PremiumManager.ConversionPromo) ?? PremiumManager.ConversionPromo;
            double defaultGems = DefaultPackage.FinalRewardAmount;
            // The header text shows the promoted package's extra gems over the purchased one,
            // together with the price difference from the platform manager.
            double gemsDiff = PromotedPackage.FinalRewardAmount - defaultGems;
            string gemsStr = gemsDiff.AsExponentialString(false, false, 2, 1, true, false);
            string priceDiffText = Updater.Instance.PlatformManager.GetAsRealMoneyDiffString(DefaultPackage.ProductName, PromotedPackage.ProductName);
            PromoText = string.Format(Lean.LeanLocalization.GetTranslationText("ConversionPromoText"), gemsStr, priceDiffText);
            Debug.Log(PromoText + "\n" + priceDiffText);
            return true;
        }
        return false;
    }
}
