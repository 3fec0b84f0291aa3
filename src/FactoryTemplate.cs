using MIDEVIA;

/// <summary>
/// Static description of one factory kind; the cost growth and background derive only from Type.
/// </summary>
public class FactoryTemplate : IResourceTemplate {
	public enum ItemType{
		Ore,
		Ingot,
		SemiProduct,
		EarlyProduct,
		LateProduct,
		Blueprint,
	}

	//Fields:
	public string Name { get; set; }
	public string Icon { get; set; }
	public bool Optional { get; set; }
	public ItemType Type { get; set; }
	/// <summary>
	/// Cost multiplier per upgrade, rising by tier. Ore falls through the default to 1.07; e.g. an
	/// Ingot factory compounds by 1.08 per level, so ten levels cost about 2.16 times the first.
	/// </summary>
	public double CostIncreaseFactor {
		get {
			switch (Type) {
			default:
				return 1.07;
			case ItemType.Ingot:
				return 1.08;
			case ItemType.SemiProduct:
				return 1.09;
			case ItemType.EarlyProduct:
				return 1.1;
			case ItemType.LateProduct:
				return 1.11;
			}
		}
	}
	/// <summary>
	/// Board background per tier. Ore maps to r_bg1, so r_bg0 is reached only by Blueprint.
	/// </summary>
	public string Background {
		get {
			switch (Type) {
			default:
				return "Board/r_bg0";
			case ItemType.Ore:
				return "Board/r_bg1";
			case ItemType.Ingot:
				return "Board/r_bg2";
			case ItemType.SemiProduct:
				return "Board/r_bg3";
			case ItemType.EarlyProduct:
				return "Board/r_bg4";
			case ItemType.LateProduct:
				return "Board/r_bg5";
			}
		}
	}
	
	//Factory location:
	public int X { get; set; }
	public int Y { get; set; }

	//Requirements to build a factory
	public string LeftResourceType { get; set; }
	public int LeftResourceAmount { get; set; }
	public string RightResourceType { get; set; }
	public int RightResourceAmount { get; set; }

	//Definition of the products
	public string ProductType { get; set; }
	public int ProductAmount { get; set; }
	public double ProductPrice { get; set; }

	//Time a run will take
	public float Duration { get; set; }

	//Cost of upgrading to this product
	public double ConstructionPrice { get; set; }

	//Cost of unlocking this product
	public double DiscoveryPrice { get; set; }

	//Properties of the product
	public string[] Tags{ get; set; }
}
