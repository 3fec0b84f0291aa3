/*
 * Pans and zooms an orthographic camera over a board. Drag events store up to two pointer
 * positions in newTouchesOnCanvas, and Update turns them into one-finger panning or two-finger
 * pinch zoom, then adds key and mouse-wheel zoom. Every camera move goes through clampCameraPos,
 * which keeps the view inside the board's RectTransform plus UI margins and saves position and
 * zoom into the game options for the current game type. When the game type changes, Update
 * restores that type's saved view. In the editor, holding Control makes the mouse act as the
 * second pointer.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

public class DraggableBoard : MonoBehaviour, IDragHandler, IInitializePotentialDragHandler, IEndDragHandler, IPointerEnterHandler, IPointerExitHandler {
	/// <summary>
	/// Scales each zoom step: a key press (step 0.5) changes orthographic size by 0.5 × 0.75 =
	/// 0.375 of its current value.
	/// </summary>
	private const float MOUSE_WHEEL_STEP = 0.75f;
	private const float KEY_STEP = 0.5f;
	/// <summary>
	/// Zoom limits in unscaled units; both are multiplied by the root canvas scale before
	/// orthographicSize is clamped.
	/// </summary>
	private const float MIN_ZOOM = 100;
	private const float MAX_ZOOM = 1100;
	private const float UI_WIDTH = 120;

	public Camera Cam;

	public Vector3 CurrentPosition { get { return Cam.transform.position; } }
	/// <summary>
	/// World units per screen pixel, since orthographic size is half the view height in world
	/// units: size 540 with pixelHeight 1080 gives 540 / 540 = 1.
	/// </summary>
	public float CurrentZoom { get { return Cam.orthographicSize / (Cam.pixelHeight / 2); } }

	/// <summary>
	/// Previous-frame positions; slot 1 is non-null only during a pinch, which is how Update tells
	/// a new gesture from a continuing one.
	/// </summary>
	private Vector2?[] oldTouchPositions = new Vector2?[2];
	private Vector2 oldTouchVector;
	private float oldTouchDistance;
	/// <summary>
	/// Current positions for pointer ids 0 and 1, written by OnDrag and set to null by OnEndDrag
	/// when that pointer stops dragging.
	/// </summary>
	private Vector2?[] newTouchesOnCanvas = new Vector2?[2];

	private Transform rootTransform;
	private bool mouseOverWorkshop;
	private string currentGameType;

	private bool isDebugPointer {
		get {
			return Application.isEditor && (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl));
		}
	}

	private int touchCount {
		get {
			return (newTouchesOnCanvas[0] != null ? 1 : 0) + (newTouchesOnCanvas[1] != null ? 1 : 0);
		}
	}

	private Vector2 getTouchPosition(int i) {
		// With Control held in the editor, slot 1 is reported 100 pixels to the right of its
		// stored position, so a single mouse can drive a pinch.
		if (i == 1 && isDebugPointer) {
			return (Vector2)newTouchesOnCanvas[i] + new Vector2(100, 0);
		} else {
			return (newTouchesOnCanvas[i] != null) ? (Vector2)newTouchesOnCanvas[i] : Vector2.zero;
		}
	}
	private int getPointerId(PointerEventData eventData) {
		// On mobile the touch's own id selects the slot; on desktop the mouse uses slot 0, or slot
		// 1 with Control held in the editor.
		if(Application.isMobilePlatform) {
			return eventData.pointerId;
		} else {
			return isDebugPointer ? 1 : 0;
		}
	}

	private void Start() {
		rootTransform = GetComponentInParent<DpCanvasScaler>().transform;
		// Example: a root scale of 0.5 gives 120 / 0.5 = 240, so with pixelHeight 1080 the
		// starting orthographic size is (1080 − 240) / 2 = 420.
		float uiWidthScaled = UI_WIDTH / rootTransform.localScale.y;
		Cam.orthographicSize = (Cam.pixelHeight - uiWidthScaled) / 2; // Left bar UI
	}

	private void Update() {
		// Comparing with currentGameType loads the saved view once per game type change; the
		// null-conditional chain skips this until a game model exists.
		if (Ingame.Instance?.GameModel?.GameType != null && !Ingame.Instance.GameModel.GameType.Equals(currentGameType)) {
			// Init view options for new game type (board view, game view)
			initViewFromOptions();
		}
		//Touchscreen Zoomcam
		if (touchCount == 0) {
			oldTouchPositions [0] = null;
			oldTouchPositions [1] = null;
		} else {
			if (touchCount == 1) {
				// The one pointer left may be in either slot, e.g. the second finger of a pinch.
				int slot = newTouchesOnCanvas [0] != null ? 0 : 1;
				// A fresh one-finger gesture, from rest or after a pinch lost a finger, only
				// records a start point so the camera does not jump.
				if (oldTouchPositions [0] == null || oldTouchPositions [1] != null) {
					oldTouchPositions [0] = getTouchPosition (slot);
					oldTouchPositions [1] = null;
				} else {
					// Move camera:
					var newTouchesPos = getTouchPosition (slot);
					// The pixel delta times orthographicSize × 2 / pixelHeight gives world units,
					// and old minus new moves the camera opposite to the finger so the board
					// follows it.
					clampCameraPos(Cam.transform.position + Cam.transform.TransformDirection ((Vector3)((oldTouchPositions [0] - newTouchesPos) * Cam.orthographicSize / Cam.pixelHeight * 2)));
					// Save state:
					oldTouchPositions [0] = newTouchesPos;
				}
			} else {
				if (oldTouchPositions [1] == null) {
					// First touch happened so just save state:
					oldTouchPositions [0] = getTouchPosition (0);
					oldTouchPositions [1] = getTouchPosition (1);
					oldTouchVector = (Vector2)(oldTouchPositions [0] - oldTouchPositions [1]);
					oldTouchDistance = oldTouchVector.magnitude;
				} else {
					// Zoom camera:
					Vector2[] newTouches = new Vector2[] { getTouchPosition (0), getTouchPosition (1) };
					var newTouchVector = newTouches [0] - newTouches [1];
					// Floored at 1 so two fingers on the same spot cannot divide by zero.
					float newTouchDistance = Math.Max (newTouchVector.magnitude, 1);
					float oldZoom = Cam.orthographicSize;
					// Zoom is inverse to finger spread: spreading from 200 to 400 pixels halves
					// the size, for example 600 to 300.
					float newZoom = oldZoom * oldTouchDistance / newTouchDistance;
					if (newZoom != Cam.orthographicSize) {
						// Calculate zoom shift center for all pointers:
						var screenSize = new Vector2 (Cam.pixelWidth, Cam.pixelHeight);
						// The camera moves to the old pinch midpoint at the old size, the size
						// changes, then it moves back by the new midpoint at the new size, keeping
						// the world point between the fingers under them.
						Cam.transform.position += Cam.transform.TransformDirection ((Vector3)((oldTouchPositions [0] + oldTouchPositions [1] - screenSize) * Cam.orthographicSize / screenSize.y));
						Cam.orthographicSize = Mathf.Clamp (newZoom, MIN_ZOOM * rootTransform.localScale.y, MAX_ZOOM * rootTransform.localScale.y);
						clampCameraPos(Cam.transform.position - Cam.transform.TransformDirection ((newTouches [0] + newTouches [1] - screenSize) * Cam.orthographicSize / screenSize.y));
					}
					// Save state:
					oldTouchPositions [0] = newTouches [0];
					oldTouchPositions [1] = newTouches [1];
					oldTouchVector = newTouchVector;
					// Works out to newTouchDistance, because newZoom was computed from it.
					oldTouchDistance = oldZoom * oldTouchDistance / newZoom;
				}
			}
		}

		// Key zoom
		float zoomStep = 0;
		if (Input.GetKeyDown (KeyCode.Plus) || Input.GetKeyDown (KeyCode.KeypadPlus)) {
			zoomStep = -KEY_STEP;
		} else if (Input.GetKeyDown (KeyCode.Minus) || Input.GetKeyDown (KeyCode.KeypadMinus)) {
			zoomStep = +KEY_STEP;
		} else if (mouseOverWorkshop) {
			// The wheel works only while the pointer is over the board; it is negated so scrolling
			// up gives a negative step and zooms in.
			zoomStep = -Input.GetAxis ("Mouse ScrollWheel"); // scrolling up and down
		}

		if (zoomStep != 0) {
			float zoomScale = Cam.orthographicSize * zoomStep * MOUSE_WHEEL_STEP;
			float newZoom = Mathf.Clamp (Cam.orthographicSize + zoomScale, MIN_ZOOM * rootTransform.localScale.y, MAX_ZOOM * rootTransform.localScale.y);
			if (newZoom != Cam.orthographicSize) {
				// Computed before the size changes: shifting the camera away from the cursor's
				// world point by zoomScale / oldSize of its offset keeps that point under the
				// cursor whenever the zoom was not clamped.
				float shiftStep = 1 / Cam.orthographicSize * zoomScale;
				// Calculate zoom shift position for mouse:
				var mousePosBefore = Cam.ScreenToWorldPoint (Input.mousePosition);
				Cam.orthographicSize = newZoom;
				clampCameraPos(Cam.transform.position - (mousePosBefore - Cam.transform.position) * shiftStep);
			}
		}
	}

	private void clampCameraPos(Vector3 newPos) {
		// Clamp to borders
		float currentZoom = CurrentZoom;
		// Margins are in screen pixels, converted to world units through the current zoom.
		float uiWidthScaled = UI_WIDTH * currentZoom * rootTransform.localScale.y;
		Vector2 size = (transform as RectTransform).sizeDelta * rootTransform.localScale.y;
		Vector2 camSizeHalf = new Vector2 (Cam.pixelWidth/2 * currentZoom, Cam.pixelHeight/2 * currentZoom);
		// The bounds keep the camera's half-extent inside the board, allowing 2.8 UI widths of
		// extra travel toward negative x and one UI width toward positive y.
		float minX = -size.x / 2 - uiWidthScaled*2.8f + camSizeHalf.x; // Right scrolling bar
		float maxX = +size.x / 2 + uiWidthScaled*0 - camSizeHalf.x; // Left bar UI
		float minY = -size.y / 2 - uiWidthScaled*0 + camSizeHalf.y; // Bottom bar UI
		float maxY = +size.y / 2 + uiWidthScaled*1 - camSizeHalf.y; // Upper scrolling bar
		// When the view is larger than the allowed range, the camera is centred between the bounds
		// instead of clamped.
		float clampPosX = (minX >= maxX) ? (minX + maxX) / 2 : Mathf.Clamp (newPos.x, minX, maxX);
		float clampPosY = (minY >= maxY) ? (minY + maxY) / 2 : Mathf.Clamp (newPos.y, minY, maxY);
		Cam.transform.position = new Vector3 (clampPosX, clampPosY, newPos.z);
		// Each clamped move saves the view, so the options hold the camera's latest placement.
		updateViewInOptions();
	}

	//Mouse Dragcam
	public void OnDrag (PointerEventData eventData) {
		int pointerId = getPointerId (eventData);
		if (pointerId >= 0 && pointerId <= 1) {
			newTouchesOnCanvas [pointerId] = eventData.position;
		}
	}
	public void OnEndDrag (PointerEventData eventData) {
		int pointerId = getPointerId (eventData);
		if (pointerId >= 0 && pointerId <= 1) {
			newTouchesOnCanvas [pointerId] = null;
		}
	}
	/// <summary>
	/// Any press on the board clears the current selection in the game view.
	/// </summary>
	public void OnInitializePotentialDrag (PointerEventData eventData) {
		if (Ingame.Instance != null && Ingame.Instance.GameViewContext != null) {
			Ingame.Instance.GameViewContext.Deselect ();
		}
	}

	public void OnPointerEnter(PointerEventData eventData)
	{
		mouseOverWorkshop = true;
	}

	public void OnPointerExit(PointerEventData eventData)
	{
		mouseOverWorkshop = false;
	}

	private void initViewFromOptions() {
		currentGameType = Ingame.Instance.GameModel.GameType;
		// CoreGame uses the workshop slot and every other type the event slot; values look like
		// "12.50;-3.00;540.00" for x, y and zoom.
		string viewValue = currentGameType.Equals("CoreGame") ? Ingame.Instance.Options.WorkshopViewPos : Ingame.Instance.Options.EventViewPos;
		var viewVars = viewValue?.Split(';');
		if (viewVars?.Length >= 3) {
			float x = float.Parse(viewVars[0]);
			float y = float.Parse(viewVars[1]);
			float zoom = float.Parse(viewVars[2]);
			if (!float.IsNaN(x) && !float.IsNaN(y) && !float.IsNaN(zoom)) {
				// Zoom is applied before clamping because the bounds depend on CurrentZoom.
				Cam.orthographicSize = zoom;
				clampCameraPos(new Vector3(x, y, Cam.transform.position.z));
			}
		}
	}
	private void updateViewInOptions() {
		currentGameType = Ingame.Instance.GameModel.GameType;
		string viewValue = Cam.transform.position.x.ToString("0.00") + ";" + Cam.transform.position.y.ToString("0.00") + ";" + Cam.orthographicSize.ToString("0.00");
		if (currentGameType.Equals("CoreGame")) {
			Ingame.Instance.Options.WorkshopViewPos = viewValue;
		} else {
			Ingame.Instance.Options.EventViewPos = viewValue;
		}
	}
}
