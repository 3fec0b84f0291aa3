/*
 * Keeps ints and doubles in memory only in a scaled form. At construction, each slot gets its own
 * random multiplier from 1 to 999. The setters store the value times that multiplier, shifted by a
 * multiple of it, and the getters undo this. Values can only be read back through the same
 * instance's multipliers.
 */
using System;
using UnityEngine;

public class Obfuscator
{
    public enum Ints
    {
        VendorCount,
        ResearchPoints,
        LevelPoints,
        Level,
        MaxMoneyBase10,
        NumVendorsBought,
        NumScientistsBought,
        Persistency,
        SecondsToFirstMillion,
        SecondsToFirstTrillion,
        SecondsToFirstQuintillion,
        SecondsToCopperAge,
        SecondsToBronzeAge,
        SecondsToIronAge,

        Max
        // ... add Ints here
    }

    public enum Doubles
    {
        Money,//need to be converted to and from strings
        Max
        // ... add Doubles here
    }

    private const int MAX_MULTIPLIER = 1000;
    private int[] magicNumber;
    private int[] intValues          = new int[(int)Ints.Max];
    private double[] doubleValues  = new double[(int)Doubles.Max];

    public Obfuscator()
    {
        // Int slots come first and double slots after them, so double indexes are offset by
        // intValues.Length.
        magicNumber = new int[intValues.Length + doubleValues.Length];
        for (int i = 0; i < magicNumber.Length;i++)
        {
            magicNumber[i] = UnityEngine.Random.Range(1, MAX_MULTIPLIER);
        }
    }

    public int GetInt(int idx)
    {
        int mult = magicNumber[idx];
        // For v 5 and multiplier 7, SetInt stores 35 - 21 = 14, and GetInt returns (14 + 21) / 7 =
        // 5.
        return (intValues[idx] + 3 * mult) / mult;
    }

    public void SetInt(int idx, int v)
    {
        // 2147483 times the largest multiplier 999 is 2,145,335,517, which still fits in an int.
        v = Math.Min(v, 2147483);
        int mult = magicNumber[idx];
        intValues[idx] = v * mult - 3 * mult;
    }

    public double GetDouble(int idx)
    {
        int mult = magicNumber[idx+intValues.Length];
        return (doubleValues[idx] - 5 * mult) / mult;
    }

    public void SetDouble(int idx, double v)
    {
        int mult = magicNumber[idx + intValues.Length];
        doubleValues[idx] = v * mult + 5 * mult;
    }
}
