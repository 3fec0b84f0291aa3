/*
 * Lets a UI unit be dragged inside its parent rect and snaps it to a 20-unit grid, reporting the
 * snapped position to its BoardUnitBaseContext. During a drag the object follows the pointer
 * freely while UnitBackground is offset to preview the snap target; on release the object itself
 * snaps. Update re-runs init when the holder's context or its Version changes, or when the unit
 * becomes visible, and passes snapped-position changes to OnPositionChanged. SetActive(false)
 * stops Update and drops the context, so reactivation runs init again.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using MIDEVIA;
using Slash.Unity.DataBind.Core.Presentation;

public class DraggableFactory : MonoBehaviour, IDragHandler, IInitializePotentialDragHandler, IEndDragHandler, IActivatableInstance {
	public const float GRID_SIZE = 20;

	public Camera Cam;
	public RectTransform UnitBackground;

	private float objectHalfWidth;
	private float objectHalfHeight;
	private ContextHolder contextHolder;
	/// <summary>
	/// currentPos is the last position reported to the context and clampedGridPos the latest snap
	/// target from dragging; Update reports whenever they differ.
	/// </summary>
	private Vector3 currentPos;
	private Vector3 clampedGridPos;
	private BoardUnitBaseContext context;
	private bool wasVisible;
	private int contextVersion;
	private bool isActive = true;

	private void Start() {
		contextHolder = GetComponent<ContextHolder>();
		init();
	}

	private void init() {
		context = contextHolder.Context as BoardUnitBaseContext;
		objectHalfWidth = (transform as RectTransform).rect.width * 0.5f;
		objectHalfHeight = (transform as RectTransform).rect.height * 0.5f;
		// A coordinate equal to NEVER_MOVED_POS means no stored position; both must differ for the
		// stored one to be used.
		if (context.Position.x != FactoryModel.NEVER_MOVED_POS && context.Position.y != FactoryModel.NEVER_MOVED_POS) {
			// Load position from model (fixed or UI)
			transform.localPosition = clamp (context.Position.x, context.Position.y);
		} else if (context.IsVisible) {
			// Choose position on screen
			transform.localPosition = clamp (Cam.transform.position.x + transform.localPosition.x, Cam.transform.position.y + transform.localPosition.y);
		}
		// Setting both to the same value stops Update from reporting again; this reports only for
		// visible units.
		currentPos = clampedGridPos = transform.localPosition;
		if (context.IsVisible) {
			context.OnPositionChanged (currentPos);
		}
		wasVisible = context.IsVisible;
		contextVersion = context.Version;
	}

	private void Update() {
		if (!isActive) {
			return;
		}
		// A context that is null after SetActive(false), swapped in the holder, or bumped in
		// Version triggers a full re-initialisation.
		if (context == null || context != contextHolder.Context || contextVersion != context.Version) { // Context switch!!
			init();
		}
		if (currentPos != clampedGridPos) {
			currentPos = clampedGridPos;
			context.OnPositionChanged (currentPos);
		}
		// A unit that just became visible is brought to the front, and init may place it inside
		// the current view.
		if (!wasVisible && context.IsVisible) {
			// New visible factories must come to the front
			transform.SetAsLastSibling ();
			init();
			wasVisible = true;
		}
	}

	public void OnDrag (PointerEventData eventData) {
		Vector2 p;
		RectTransformUtility.ScreenPointToLocalPointInRectangle (transform as RectTransform, eventData.position, eventData.pressEventCamera, out p);
		Vector2 prevPos;
		// The previous pointer position is mapped through the same rect, so their difference is
		// the pointer movement in local units.
		RectTransformUtility.ScreenPointToLocalPointInRectangle (transform as RectTransform, eventData.position - eventData.delta, eventData.pressEventCamera, out prevPos);
		float newX = transform.localPosition.x + (p.x - prevPos.x);
		float newY = transform.localPosition.y + (p.y - prevPos.y);
		transform.localPosition = new Vector3 (newX, newY);
		if (Ingame.Instance != null) {
			Ingame.Instance.GameViewContext.Deselect ();
		}

		// Clamping to fixed grid
		float gridNewX = (float)System.Math.Round (newX / GRID_SIZE) * GRID_SIZE;
		float gridNewY = (float)System.Math.Round (newY / GRID_SIZE) * GRID_SIZE;
		clampedGridPos = clamp (gridNewX, gridNewY);
		// The background is offset by snapped minus actual, so it sits on the snap target while
		// the object follows the pointer.
		UnitBackground.localPosition = new Vector3 (clampedGridPos.x - newX, clampedGridPos.y - newY);
	}

	private Vector3 clamp(float newX, float newY) {
		// Clamp to borders
		float parentWidth = (transform.parent as RectTransform).rect.width * 0.5f;
		float parentHeight = (transform.parent as RectTransform).rect.height * 0.5f;
		// Keeps the whole object inside its parent: parent half-width 500 and object half-width 50
		// limit x to −450…450.
		if (newX < -parentWidth + objectHalfWidth) {
			newX = -parentWidth + objectHalfWidth;
		} else if (newX > parentWidth - objectHalfWidth) {
			newX = parentWidth - objectHalfWidth;
		}
		if (newY < -parentHeight + objectHalfHeight) {
			newY = -parentHeight + objectHalfHeight;
		} else if (newY > parentHeight - objectHalfHeight) {
			newY = parentHeight - objectHalfHeight;
		}
		return new Vector3 (newX, newY, 0);
	}

	public void OnInitializePotentialDrag(PointerEventData eventData)
	{
		transform.SetAsLastSibling();
	}

	public void OnEndDrag(PointerEventData eventData)
	{
		//Clamping to closest grid position on release
		transform.localPosition = clamp((float)System.Math.Round (transform.localPosition.x / GRID_SIZE) * GRID_SIZE, (float)System.Math.Round (transform.localPosition.y / GRID_SIZE) * GRID_SIZE);
		UnitBackground.localPosition = Vector3.zero;
	}

	public void SetActive(bool active) {
		isActive = active;
		if (!isActive) {
			context = null;
		}
	}
}
