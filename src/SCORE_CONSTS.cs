/// <summary>
/// Holds fixed score tables and figures, all assigned in the static constructor. Each *_UPGRADE
/// array lists ascending thresholds, and its *_BONUS partner has exactly one more entry. So any
/// count of thresholds reached, from zero up to the threshold array's length, is a valid index into
/// the bonus array. LEVEL_BONUS and NEEDED_XP stand alone, and the constants hold level, money and
/// blueprint figures. readonly fixes only the array references; their elements can still be
/// assigned.
/// </summary>
public class SCORE_CONSTS
{
	/// <summary>
	/// Built by a loop rather than a literal, holding MAX_LEVEL entries.
	/// </summary>
	public static readonly int[] NEEDED_XP;
	/// <summary>
	/// 61 entries, with indices 0 and 1 both holding 1.
	/// </summary>
	public static readonly double[] LEVEL_BONUS;
	public static readonly int[] EVENT_MEDALS_UPGRADE;
    public static readonly double[] EVENT_MEDALS_BONUS;
	public static readonly int[] ORDER_OF_MAGNITUDE_UPGRADE;
    public static readonly double[] ORDER_OF_MAGNITUDE_BONUS;
	public static readonly int[] NUM_VENDORS_UPGRADE;
    public static readonly double[] NUM_VENDORS_BONUS;
	public static readonly int[] NUM_SCIENTISTS_UPGRADE;
    public static readonly double[] NUM_SCIENTISTS_BONUS;
    public static readonly int[] PERSISTENCY_UPGRADE;
    public static readonly double[] PERSISTENCY_BONUS;

	public static readonly int[] GEM_SET_UPGRADE;
	public static readonly double[] GEM_SET_BONUS;

	public static readonly int[] RENAISSANCE_SET_UPGRADE;
	public static readonly double[] RENAISSANCE_SET_BONUS;

	public static readonly int[] INDUSTRIAL_SET_UPGRADE;
	public static readonly double[] INDUSTRIAL_SET_BONUS;

	public static readonly int[] EXPLORATION_SET_UPGRADE;
	public static readonly double[] EXPLORATION_SET_BONUS;

	public static readonly int[] MODERN_WEAPONS_SET_UPGRADE;
	public static readonly double[] MODERN_WEAPONS_SET_BONUS;

    /// <summary>
    /// Sets the length of NEEDED_XP.
    /// </summary>
    public const int MAX_LEVEL = 100;
    public const int MAX_MONEYBASE10 = 250;

    public const int BLUEPRINT_SETS_PREMIUM_ACHIEVEMENT_COUNT = 10;
    public const int BLUEPRINT_SETS_ACHIEVEMENT_COUNT = 20;
    public const int BLUEPRINT_TOTALSCORE_ACHIEVEMENT_COUNT = 40;

    public const double BLUEPRINT_SETS_COST_FACTOR = 1.6;
    public const double BLUEPRINT_TOTALSCORE_COST_FACTOR = 1.26;

    public const int BLUEPRINT_WOOD_SET_BLUEPRINT_COUNT = 6;
    public const int BLUEPRINT_LEATHER_SET_BLUEPRINT_COUNT = 6;
    public const int BLUEPRINT_COPPER_SET_BLUEPRINT_COUNT = 6;
    public const int BLUEPRINT_BRONZE_SET_BLUEPRINT_COUNT = 7;
    public const int BLUEPRINT_IRON_SET_BLUEPRINT_COUNT = 12;
    public const int BLUEPRINT_LUXURY_SET_BLUEPRINT_COUNT = 10;
    public const int BLUEPRINT_MINING_SET_BLUEPRINT_COUNT = 4;
    public const int BLUEPRINT_RESEARCH_SET_BLUEPRINT_COUNT = 4;
    public const int BLUEPRINT_GEMS_SET_BLUEPRINT_COUNT = 4;
    public const int BLUEPRINT_EVENT_SET_BLUEPRINT_COUNT = 3;

    public const int BLUEPRINT_TOTAL_BLUEPRINT_COUNT = 60;

    /// <summary>
    /// readonly statics without initializers can be assigned only here; C# runs this once, before
    /// the first access to any static member.
    /// </summary>
    static SCORE_CONSTS()
    {
        // Values double within each run and jump where a new run starts: 512 to 2000, 1024000 to
        // 4000000, 2048000000 to 10000000000, and so on. Integer literals past int range are long
        // and past long range ulong. The last one exceeds even ulong, so it carries the d suffix
        // to compile as a double.
        LEVEL_BONUS = new double[] {1,1,2,4,8,16,32,64,128,256,512,2000,4000,8000,16000,32000,64000,128000,256000,512000,
            1024000, 4000000, 8000000, 16000000, 32000000, 64000000, 128000000, 256000000, 512000000, 1024000000,
            2048000000, 10000000000, 20000000000, 40000000000, 80000000000, 160000000000, 320000000000, 640000000000, 1280000000000, 2560000000000, 5120000000000,
            20000000000000, 40000000000000, 80000000000000, 160000000000000, 320000000000000, 640000000000000, 1280000000000000, 2560000000000000, 5120000000000000, 10240000000000000,
            40000000000000000, 80000000000000000, 160000000000000000, 320000000000000000, 640000000000000000, 1280000000000000000, 2560000000000000000, 5120000000000000000, 10240000000000000000, 20480000000000000000d};

        // The sequence must stay ascending.
        EVENT_MEDALS_UPGRADE = new int[] {
            1, 2, 3, 5, 7,
            9, 12, 16, 20, 25,
            30, 36, 42, 49, 56,
            65, 74, 83, 92, 101,
            110, 125, 140, 155, 170
        };

        // 26 bonuses for 25 thresholds. The f on 3.5f is harmless, since 3.5 is exact in float and
        // widening to double keeps it.
        EVENT_MEDALS_BONUS = new double[] {
            1, 1.1, 1.2, 1.4, 1.6,
            1.8, 2, 2.3, 2.6, 3,
            3.5f, 4, 5, 6, 7,
            8, 9, 10, 11, 12,
            13, 14, 15, 16, 17,
            18
        };

        // Steps of 3 up to 36, then steps of 6.
        ORDER_OF_MAGNITUDE_UPGRADE = new int[] {
            3, 6, 9, 12,
            15, 18, 21, 24, 27,
            30, 33, 36, 42, 48,
            54, 60, 66, 72, 78,
            84, 90, 96, 102, 108,
            114, 120
        };

        // 27 bonuses for 26 thresholds: 0.125 steps up to 2.50 at index 12, then 0.25 steps to
        // 6.00. The step widens at index 12, just as the thresholds widen after their twelfth, 36.
        // Every value is a multiple of 0.125, so the f suffix loses nothing.
        ORDER_OF_MAGNITUDE_BONUS = new double[] { 
            1.00f, 1.125f, 1.25f, 1.375f, 1.50f,
            1.625f, 1.75f, 1.875f, 2.00f, 2.125f,
            2.25f, 2.375f, 2.50f, 2.75f, 3.00f,
            3.25f, 3.50f, 3.75f, 4.00f, 4.25f,
            4.50f, 4.75f, 5.00f, 5.25f, 5.50f,
            5.75f,
            6.00f
        };

        // The sequence rises by 10 and then by 20.
        NUM_VENDORS_UPGRADE = new int[] {
            10, 20, 30, 40, 50,
            60, 70, 90, 110, 130,
            150, 170, 190, 210, 230,
            250
        };

        // 17 bonuses for 16 thresholds, rising by 0.25 from 1.00 to 5.00; every f value here is
        // exact in float.
        NUM_VENDORS_BONUS = new double[] {
            1.00f, 1.25f, 1.50f, 1.75f, 2.00f,
            2.25f, 2.50f, 2.75f, 3.00f, 3.25f,
            3.50f, 3.75f, 4.00f, 4.25f, 4.50f,
            4.75f, 5.00f
        };

        // 42 thresholds pair with 43 bonuses.
        NUM_SCIENTISTS_UPGRADE = new int[] { 
            25, 50, 75, 100, 125,
            150, 175, 200, 225, 250,
            275, 300, 325, 350, 375,
            400, 425, 450, 475, 500,
            550, 600, 650, 700, 750,
            800, 850, 900, 950, 1000,
            1050, 1100, 1150, 1200, 1250,
            1300, 1400, 1500, 1600, 1700,
            1800, 1900
        };

        // The step widens as the index grows: 0.05 up to 1.40, 0.10 up to 2.20, 0.20 up to 3.00,
        // 0.50 up to 8.00, then 1.00 up to 20.00.
        NUM_SCIENTISTS_BONUS = new double[] {
            1.00, 1.05, 1.10, 1.15, 1.20,
            1.25, 1.30, 1.35, 1.40, 1.50,
            1.60, 1.70, 1.80, 1.90, 2.00,
            2.10, 2.20, 2.40, 2.60, 2.80,
            3.00f, 3.50f, 4.00f, 4.50f, 5.00f,
            5.50f, 6.00f, 6.50f, 7.00f, 7.50f,
            8.00f, 9.00f, 10.00f, 11.00f, 12.00f,
            13.00f, 14.00f, 15.00f, 16.00f, 17.00f,
            18.00f, 19.00f, 20.00f
        };

        // 50 thresholds pair with the 51 bonuses below.
        PERSISTENCY_UPGRADE = new int[] { 
            2, 3, 4, 5, 6,
            7, 8, 9, 10, 11, 
            12, 13, 14, 15, 16, 
            17, 18, 19, 20, 21, 
            28, 35, 42, 49, 56, 
            63, 70, 77, 84, 91, 
            105, 119, 133, 147, 161, 
            180, 210, 240, 270, 300, 
            330, 360, 450, 540, 630, 
            720, 810, 900, 990, 1080
        };

        // Rises by 0.25 up to 6.00 at index 20, then by 0.50 up to 9.00, then by 1.00 up to 33.00
        // at index 50. The first 20 thresholds step by 1 from 2 to 21, so 6.00 is the entry
        // reached once all of them are passed.
        PERSISTENCY_BONUS = new double[] {
            1.00f, 1.25f, 1.50f, 1.75f, 2.00f,
            2.25f, 2.50f, 2.75f, 3.00f, 3.25f,
            3.50f, 3.75f, 4.00f, 4.25f, 4.50f,
            4.75f, 5.00f, 5.25f, 5.50f, 5.75f,
            6.00f, 6.50f, 7.00f, 7.50f, 8.00f,
            8.50f, 9.00f, 10.00f, 11.00f, 12.00f,
            13.00f, 14.00f, 15.00f, 16.00f, 17.00f,
            18.00f, 19.00f, 20.00f, 21.00f, 22.00f,
            23.00f, 24.00f, 25.00f, 26.00f, 27.00f,
            28.00f, 29.00f, 30.00f, 31.00f, 32.00f,
            33.00f
        };

        // 10 thresholds, from 75 to 15000000, pair with 11 bonuses.
        GEM_SET_UPGRADE = new int[] { 
            75, 300, 800, 2500, 10000, 
            40000, 200000, 1000000, 4000000, 15000000
        };

        // Rises by exactly 1.00 per step, from 1.00 to 11.00.
        GEM_SET_BONUS = new double[] {
            1.00f, 2.00f, 3.00f, 4.00f, 5.00f,
            6.00f, 7.00f, 8.00f, 9.00f, 10.00f,
            11.00f
        };

        // The four set tables share identical thresholds and bonuses, 25 against 26.
        RENAISSANCE_SET_UPGRADE = new int[] { 
            100, 300, 1200, 2000, 4000, 
            8000, 20000, 40000, 60000, 100000,
            200000, 400000, 600000, 1000000, 3000000,
            5000000, 8000000, 15000000, 30000000, 50000000,
            80000000, 150000000, 300000000, 500000000, 1500000000
        };

        // Rises by 0.50 per step up to 13.00 at index 24, then by 1.00 to the final 14.00.
        RENAISSANCE_SET_BONUS = new double[] {
            1.00f, 1.50f, 2.00f, 2.50f, 3.00f,
            3.50f, 4.00f, 4.50f, 5.00f, 5.50f,
            6.00f, 6.50f, 7.00f, 7.50f, 8.00f,
            8.50f, 9.00f, 9.50f, 10.00f, 10.50f,
            11.00f, 11.50f, 12.00f, 12.50f, 13.00f,
            14.00f
        };

        // This is a separate array instance from the renaissance one, so changing an element here
        // leaves the other tables untouched.
        INDUSTRIAL_SET_UPGRADE = new int[] {
            100, 300, 1200, 2000, 4000,
            8000, 20000, 40000, 60000, 100000,
            200000, 400000, 600000, 1000000, 3000000,
            5000000, 8000000, 15000000, 30000000, 50000000,
            80000000, 150000000, 300000000, 500000000, 1500000000
        };

        INDUSTRIAL_SET_BONUS = new double[] {
            1.00f, 1.50f, 2.00f, 2.50f, 3.00f,
            3.50f, 4.00f, 4.50f, 5.00f, 5.50f,
            6.00f, 6.50f, 7.00f, 7.50f, 8.00f,
            8.50f, 9.00f, 9.50f, 10.00f, 10.50f,
            11.00f, 11.50f, 12.00f, 12.50f, 13.00f,
            14.00f
        };

        EXPLORATION_SET_UPGRADE = new int[] {
            100, 300, 1200, 2000, 4000,
            8000, 20000, 40000, 60000, 100000,
            200000, 400000, 600000, 1000000, 3000000,
            5000000, 8000000, 15000000, 30000000, 50000000,
            80000000, 150000000, 300000000, 500000000, 1500000000
        };

        EXPLORATION_SET_BONUS = new double[] {
            1.00f, 1.50f, 2.00f, 2.50f, 3.00f,
            3.50f, 4.00f, 4.50f, 5.00f, 5.50f,
            6.00f, 6.50f, 7.00f, 7.50f, 8.00f,
            8.50f, 9.00f, 9.50f, 10.00f, 10.50f,
            11.00f, 11.50f, 12.00f, 12.50f, 13.00f,
            14.00f
        };

        // The largest threshold, 1500000000, still fits in int, whose maximum is 2147483647.
        MODERN_WEAPONS_SET_UPGRADE = new int[] {
            100, 300, 1200, 2000, 4000,
            8000, 20000, 40000, 60000, 100000,
            200000, 400000, 600000, 1000000, 3000000,
            5000000, 8000000, 15000000, 30000000, 50000000,
            80000000, 150000000, 300000000, 500000000, 1500000000
        };

        MODERN_WEAPONS_SET_BONUS = new double[] {
            1.00f, 1.50f, 2.00f, 2.50f, 3.00f,
            3.50f, 4.00f, 4.50f, 5.00f, 5.50f,
            6.00f, 6.50f, 7.00f, 7.50f, 8.00f,
            8.50f, 9.00f, 9.50f, 10.00f, 10.50f,
            11.00f, 11.50f, 12.00f, 12.50f, 13.00f,
            14.00f
        };

        // Sized by MAX_LEVEL, so valid indices run from 0 to 99.
        NEEDED_XP = new int[MAX_LEVEL];

        for (int i = 0; i < MAX_LEVEL; i++)
        {
            // Index 0 gets 4 and index 99 gets 103, one more for each step.
            NEEDED_XP[i] = i + 4;
        }

    }
}
