/*
 * Draws a line from each source unit to one target unit on the board. Every cached array has
 * LineRenderers.Length + 1 slots: the source slots come first and the last slot, targetIndex, is
 * the target. init reads transport ids from the bound context, resolves them to ContextHolders
 * through TransportItemSetter.Targets, and forces a full redraw. Update re-runs init when the
 * context or its version changes, retries holders that are still missing, redraws only lines whose
 * endpoints moved, and syncs colors and visibility.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Control production line from Stock to ProductionModule
/// </summary>
public class ProductionUnitPath : MonoBehaviour, MIDEVIA.IActivatableInstance
{
    /// <summary>
    /// This is the gap left at the target end, scaled by the target's Diameter / 75; a diameter of
    /// 150 gives a gap of 68.
    /// </summary>
    const float DISTANCE_TO_POSITION = 34f;

    public RectTransform ParentTransform;
	public AnimatedTransportItemsSetter TransportItemSetter;
    public DpCanvasScaler Scaler;
    public MIDEVIA.UILineTextureRenderer[] LineRenderers;
    public Slash.Unity.DataBind.Core.Presentation.ContextHolder ContextHolder;

    //Caches all referenced Components and values for optimization
    BoardUnitBaseContext context;
    Slash.Unity.DataBind.Core.Presentation.ContextHolder[] contextHolderValues;
    string[] ids;
    Vector3[] positions;
    bool[] visibles;
    int contextVersion;
    bool isActive = true;

    int targetIndex => LineRenderers.Length;

    private Slash.Unity.DataBind.Core.Presentation.ContextHolder getContextHolder(int idx)
    {
        var id = ids[idx];
        // The result is null when the slot has no id or the id is not registered yet; Update
        // retries those slots every frame.
        return id != null && TransportItemSetter.Targets.ContainsKey(id)? TransportItemSetter.Targets[id] : null;
    }

    void Start()
    {
        ids = new string[LineRenderers.Length + 1];
        visibles = new bool[LineRenderers.Length + 1];
        positions = new Vector3[LineRenderers.Length + 1];
        contextHolderValues = new Slash.Unity.DataBind.Core.Presentation.ContextHolder[LineRenderers.Length + 1];
        // All flags start true, so the first updateVisible deactivates the lines that should be
        // hidden.
        for (var i = 0; i < visibles.Length; i++)
            visibles[i] = true;
        init();
    }

    void init()
    {
        context = ContextHolder.Context as BoardUnitBaseContext;

        // The factory case fills slots 0 and 1 with the left and right resources and slot 2 with
        // the factory itself; slot 2 is targetIndex only when there are two line renderers.
        if (context is FactoryBaseContext)
        {
            var fContext = (context as FactoryBaseContext);
            ids[0] = fContext.Model.LeftResource != null? fContext.Model.LeftResource.TransportIdentifier:null;
            ids[1] = fContext.Model.RightResource != null ? fContext.Model.RightResource.TransportIdentifier : null;
            ids[2] = fContext.TransportIdentifier;
        }
        else
        {
            var eContext = (context as ExpeditionUnitContext);

            var i = 0;
            foreach (var f in eContext.Model.NeedFactories.Values)
            {
                ids[i] = f.TransportIdentifier;
                // Expedition lines start black until updateColors sets their colors.
                LineRenderers[i].color = Color.black;
                i++;
            }
            // Unused source slots are cleared, so ids from a previous context do not remain.
            while (i < targetIndex)
                ids[i++] = null;

            ids[targetIndex] = eContext.Model.TransportIdentifier;
        }
		
		for (var i = 0; i < contextHolderValues.Length; i++)
            contextHolderValues[i] = getContextHolder(i);

        updateLines(force:true);
        updateColors(force: true);
        updateVisible(force:true);
        // The version is remembered so that Update re-runs init only on the next change.
        contextVersion = context.Version;
    }

    void Update()
    {
        if (!isActive)
            return;
        
        // Re-init happens when the holder's context is swapped or the model's version moves on.
        if ((ContextHolder != null ? ContextHolder.Context : null) != context || (context != null && contextVersion != context.Version))
            init();

        // Holders registered after init are picked up here.
        for (var i = 0; i < contextHolderValues.Length; i++)
            if (contextHolderValues[i] == null)
                contextHolderValues[i] = getContextHolder(i);

        updateLines();
        if (context.ColorDirty)
            updateColors();
        updateVisible();
    }

    private BoardUnitBaseContext getBoardContext(int i)
    {
        var cH = contextHolderValues[i];
        return cH != null? cH.Context as BoardUnitBaseContext : null;
    }

    private ExpeditionUnitContext getExpeditionContext(int i)
    {
        var cH = contextHolderValues[i];
        return cH != null ? cH.Context as ExpeditionUnitContext : null;
    }

    private void updateVisible(bool force = false)
    {
        for (var i = 0; i < LineRenderers.Length; i++)
        {
            var boardContext = getBoardContext(i);
            // A line is visible only when its source is resolved and visible and the target
            // expedition, if any, does not have production disabled.
            var isVisible = boardContext?.IsVisible ?? false;
            var eContext = getExpeditionContext(targetIndex);
            isVisible = isVisible && !(eContext?.ProductionDisabled ?? false);
            if (isVisible != visibles[i])
            {
                visibles[i] = isVisible;
                LineRenderers[i].gameObject.SetActive(isVisible);
            }   
        }
    }

    private void updateColors(bool force = false)
    {
        if (context is FactoryBaseContext)
        {
            var fContext = (context as FactoryBaseContext);

            if (force || fContext.ProductionContext.LeftLineColor != LineRenderers[0].color)
                LineRenderers[0].color = fContext.ProductionContext.LeftLineColor;
            if (force || fContext.ProductionContext.RightLineColor != LineRenderers[1].color)
                LineRenderers[1].color = fContext.ProductionContext.RightLineColor;

            fContext.ProductionContext.ColorDirty = false;
        }
        else if (context is ExpeditionUnitContext)
        {
            var eContext = (context as ExpeditionUnitContext);

            var i = 0;
            foreach(var id in eContext.Model.NeedFactories.Keys)
            {
                // Line i gets the color for the i-th key, which matches the factory init put in
                // slot i as long as the keys and the values enumerate in the same order.
                var color = eContext.LineColors[id];
                if (force || LineRenderers[i].color != color)
                    LineRenderers[i].color = color;
                i++;
            }

            eContext.ColorDirty = false;
        }
    }

    private void updateLines(bool force = false)
    {
        // Update target position
        var target = getBoardContext(targetIndex);
        // An unresolved target keeps its last position, so it never counts as moved.
        var targetPosition = target?.Position ?? positions[targetIndex];
        var isNewTargetPos = targetPosition != positions[targetIndex];
        if (isNewTargetPos)
            positions[targetIndex] = targetPosition;

        // Update sources position
        for (var i = 0; i < LineRenderers.Length; i++)
        {
            var source = getBoardContext(i);
            // A target move forces every source line to be redrawn; none is drawn before the
            // target resolves.
            var isNewSourcePos = source != null && target != null && (isNewTargetPos || source.Position != positions[i]);
            if (isNewSourcePos)
                positions[i] = source.Position;

            if (isNewSourcePos)
            {
                // target is non-null here: a source is only new once the target resolved.
                float distanceToPosition = DISTANCE_TO_POSITION * (target.Diameter / 75f);
                transformToZLine(LineRenderers[i], positions[i], positions[targetIndex], distanceToPosition);
            }
        }
    }

    private void transformToZLine(MIDEVIA.UILineTextureRenderer lineRenderer, Vector3 pointA, Vector3 pointB, float distanceToPosition)
    {
        //scale to cancel out dp scaling
        var scale = Scaler.transform.localScale;
        // Points are moved into the scaler's scaled space, with z fixed at 1.
        pointA = new Vector3(pointA.x * scale.x, pointA.y * scale.y, 1f);
        pointB = new Vector3(pointB.x * scale.x, pointB.y * scale.y, 1f);

        // We will be performing the rotation around this point
        lineRenderer.transform.position = pointB;

        // Aim the start and end points at the target
        Vector3 directionToA = pointA - pointB;
        // The offset is converted back to unscaled units, and the distance check uses it. For
        // example, at scale 1 with the source at (100, 0) and the target at (0, 0), the points are
        // (100, 0) and (34, 0), measured from the target.
        Vector3 distanceToATarget = new Vector3(directionToA.x / scale.x, directionToA.y / scale.y, directionToA.z / scale.z);
        var distanceToA = distanceToATarget.magnitude;

        // A source inside the gap gets no line at all.
        if (distanceToA > distanceToPosition)
        {
            // Add x pixels towards point b
            Vector3 positionAtDistanceFromPointB = directionToA.normalized * distanceToPosition;

            //first is target, second is source
            Vector2[] points = new Vector2[] {
                distanceToATarget,
                positionAtDistanceFromPointB,
            };
            lineRenderer.Points = points;
        }
        else
        {
            lineRenderer.Points = null;
        }
    }

    public void SetActive(bool active)
    {
        isActive = active;
        // Dropping the context makes the next active Update see a mismatch and run init again.
        if (!isActive)
            context = null;
    }
}
