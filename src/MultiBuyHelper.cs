/*
 * Computes upgrade costs for buying several levels at once, where each level costs the
 * construction price times the cost factor raised to that level. AmountAndPriceForBuyMode picks
 * the path: fixed modes add up that many level prices through CalcPrice, while Max walks level by
 * level until the money runs out. Update reads the modifier keys and stores the chosen mode in
 * static state, which GetBuyModeFromKeys returns, so the mode matches the keys only after Update
 * has run.
 */
using UnityEngine;

/// <summary>
/// Calculates price for multi buy and max buy.
/// </summary>
public static class MultiBuyHelper
{
    public enum BuyMode
    {
        Single = 1,
        Ten = 10,
        Fifty = 50,
        Max = -1
    }

    private static BuyMode currentMode;

    public static double CalcPriceForLevelUp(double constructionPrice, double costIncreaseFactor, int level)
    {
        // Example: price 100, factor 1.15 and level 2 give round(100 * 1.3225) = 132.
        return System.Math.Round(constructionPrice * System.Math.Pow(costIncreaseFactor, level));
    }

    public static double CalcPrice(int amount, double constructionPrice, double costIncreaseFactor, int level)
    {
        var buyPrice = 0.0;

        for (int i = 0; i < amount; i++)
        {
            buyPrice += CalcPriceForLevelUp(constructionPrice, costIncreaseFactor, level + i);
        }

        return buyPrice;
    }

    /// <summary>
    /// Returns the total price for as many levels as maxMoney covers and sets amount to that level
    /// count.
    /// </summary>
    public static double CalcMaxUpgrade(out int amount, double constructionPrice, double costIncreaseFactor, int level, double maxMoney)
    {
        // start at least with level 1
        var buyPrice = 0.0;
        var buyPriceMinusOne = 0.0;

        amount = 1;

        // buyPriceMinusOne keeps the sum before the latest level. Trace: price 100, factor 1,
        // level 0, money 250 gives sums 100, 200, 300; the loop stops at 300 and returns 200 with
        // amount 2.
        for (int i = 0; maxMoney >= buyPrice; i++)
        {
            buyPriceMinusOne = buyPrice;
            buyPrice += CalcPriceForLevelUp(constructionPrice, costIncreaseFactor, level + i);
            amount = i;
        }

        // If not even one level is affordable, the price of one level is returned with amount 1,
        // so the caller always has a single-level price to show.
        if (buyPriceMinusOne <= 0)
        {
            buyPriceMinusOne = buyPrice;
            amount = 1;
        }

        return buyPriceMinusOne;
    }

    public static void AmountAndPriceForBuyMode(out int amount, out double price, BuyMode buyMode, double constructionPrice, double costIncreaseFactor, int level, double maxMoney)
    {
        if (buyMode == BuyMode.Max)
        {
            price = CalcMaxUpgrade(out amount, constructionPrice, costIncreaseFactor, level, maxMoney);
        }
        else
        {
            // The fixed modes' enum values are their counts, so Ten casts to 10.
            amount = (int)buyMode;
            price = CalcPrice(amount, constructionPrice, costIncreaseFactor, level);
        }
    }

    public static BuyMode GetBuyModeFromKeys()
    {
        return currentMode;
    }

    public static void Update()
    {
        // Ctrl or Cmd together with Shift is checked first, because Shift alone would otherwise
        // select Ten.
        if ((Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl) || Input.GetKey(KeyCode.LeftCommand) || Input.GetKey(KeyCode.RightCommand)) && (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)))
        {
            currentMode = BuyMode.Max;
        }
        else if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
        {
            currentMode = BuyMode.Ten;
        }
        else if ((Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl) || Input.GetKey(KeyCode.LeftCommand) || Input.GetKey(KeyCode.RightCommand)))
        {
            currentMode = BuyMode.Fifty;
        }
        else
        {
            currentMode = BuyMode.Single;
        }
    }
}
