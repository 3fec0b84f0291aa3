/*
 * Holds the data-bindable state of one board unit, with each value backed by a Property so bound
 * views follow changes. The constructor fills one of two context slots with the unit itself,
 * chosen by its runtime type. Selection calls are forwarded to the owning GameViewContext, and
 * subclasses override the empty virtual hooks.
 */
using UnityEngine;

public class BoardUnitBaseContext : Slash.Unity.DataBind.Core.Data.Context, IWaitForView
{
	public BoardUnitBaseContext(GameViewContext parentView)
	{
		Version = 0;
		GameView = parentView;
		// Field initializers have already created the backing properties, so these setters have a
		// property to write to. An ExpeditionUnitContext points ExpeditionContext at itself and
		// leaves FactoryContext null, and any other subtype does the opposite, so a binding can
		// tell the two kinds apart by which slot is non-null.
		if (this is ExpeditionUnitContext)
		{
			ExpeditionContext = this;
		}
		if (!(this is ExpeditionUnitContext))
		{
			FactoryContext = this;
		}
	}

	public Vector3 Position
	{
		get
		{
			return positionProperty.Value;
		}
		set
		{
			positionProperty.Value = value;
		}
	}

	public int Level
	{
		get
		{
			return levelProperty.Value;
		}
		set
		{
			levelProperty.Value = value;
		}
	}

	public int Diameter
	{
		get
		{
			return diameterProperty.Value;
		}
		set
		{
			diameterProperty.Value = value;
		}
	}

	public bool IsVisible
	{
		get
		{
			return isVisibleProperty.Value;
		}
		set
		{
			isVisibleProperty.Value = value;
		}
	}

	public Slash.Unity.DataBind.Core.Data.Context ExpeditionContext
	{
		get
		{
			return expeditionContextProperty.Value;
		}
		set
		{
			expeditionContextProperty.Value = value;
		}
	}

	public Slash.Unity.DataBind.Core.Data.Context FactoryContext
	{
		get
		{
			return factoryContextProperty.Value;
		}
		set
		{
			factoryContextProperty.Value = value;
		}
	}

	/// <summary>
	/// Set to 0 in the constructor, and only this class or its subclasses can change it.
	/// </summary>
	public int Version { get; protected set; }

	public virtual bool ColorDirty { get; set; }

	/// <summary>
	/// Passes this unit to the parent view's Select instead of keeping any selection state here.
	/// </summary>
	public void OnSelect()
	{
		GameView.Select(this);
	}

	public void Select(string name)
	{
		GameView.Select(name);
	}

	public virtual void OnPositionChanged(Vector3 newPosition)
	{
	}

	/// <summary>
	/// The base returns null; subclasses may override it.
	/// </summary>
	public virtual string TransportIdentifier
	{
		get
		{
			return null;
		}
	}

	public virtual void ViewSent(string id, double amount)
	{
	}

	public virtual void ViewArrived(string id, double amount, bool isLast)
	{
	}

	public virtual void Update(float elapsed, bool completeUpdate)
	{
	}

	protected GameViewContext GameView;

	private readonly Slash.Unity.DataBind.Core.Data.Property<Vector3> positionProperty = new Slash.Unity.DataBind.Core.Data.Property<Vector3>();

	private readonly Slash.Unity.DataBind.Core.Data.Property<int> levelProperty = new Slash.Unity.DataBind.Core.Data.Property<int>(0);

	/// <summary>
	/// A unit has a diameter of 65 until a caller sets Diameter.
	/// </summary>
	private readonly Slash.Unity.DataBind.Core.Data.Property<int> diameterProperty = new Slash.Unity.DataBind.Core.Data.Property<int>(65);

	private readonly Slash.Unity.DataBind.Core.Data.Property<bool> isVisibleProperty = new Slash.Unity.DataBind.Core.Data.Property<bool>(false);

	private readonly Slash.Unity.DataBind.Core.Data.Property<Slash.Unity.DataBind.Core.Data.Context> expeditionContextProperty = new Slash.Unity.DataBind.Core.Data.Property<Slash.Unity.DataBind.Core.Data.Context>(null);

	private readonly Slash.Unity.DataBind.Core.Data.Property<Slash.Unity.DataBind.Core.Data.Context> factoryContextProperty = new Slash.Unity.DataBind.Core.Data.Property<Slash.Unity.DataBind.Core.Data.Context>(null);
}
