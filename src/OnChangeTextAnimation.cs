/*
 * Shows each new non-empty bound string as floating text. OnValueChanged only records the latest
 * value; Update, once no text is running, takes a pooled object, sets its text and tweens it
 * upward, and the tween's end returns it to the pool. Only one text floats at a time, so values
 * that arrive during an animation overwrite each other and only the newest is shown next.
 */
using UnityEngine;
using Slash.Unity.DataBind.Foundation.Setters;
using DG.Tweening;
using TMPro;
using UnityEngine.UI;
using Lean;
using MIDEVIA;

public class OnChangeTextAnimation : SingleSetter<string>
{
    const float yMove = 30f;
    public TextPool Pool;
    public float Duration = 0.5f;
    
    string nextString;
    GameObject currentTarget;
    
    protected override void OnValueChanged(string newValue)
    {
        // Empty values are ignored, so they never cancel a string that is still waiting to be
        // shown.
        if (string.IsNullOrEmpty(newValue))
            return;
        
        nextString = newValue;
    }
     
    void pushCurrentTarget()
    {
        Pool.PushInstance(currentTarget);
        currentTarget = null;
    }
    
    void scaleCurrentTarget()
    {
        var s = GetComponentInParent<DpCanvasScaler> ().transform.localScale;
        // This divides by the canvas scaler's scale to cancel it; a scale of 2 gives 0.5, so the
        // text keeps its size on screen.
        currentTarget.transform.localScale = new Vector3 (1/s.x, 1/s.y, 1/s.z);
    }
     
    void playAnim()
    {
        if (currentTarget != null)
        {
            var target = currentTarget.GetComponent<TextMeshProUGUI> ();
            if (target != null)
                target.text = nextString;
            
            currentTarget.transform.position = transform.position;
            currentTarget.transform.localScale = Vector3.one;
            scaleCurrentTarget();
            var s = DOTween.Sequence ();
            if (s != null)
            {
                s.Append (currentTarget.transform.DOLocalMoveY (currentTarget.transform.localPosition.y + yMove, Duration).SetEase(Ease.InCubic));
                // Returning the object also clears currentTarget, and that is what lets Update
                // start the next text.
                s.AppendCallback (pushCurrentTarget);
            } else {
                // Without a sequence, the object goes straight back, so Update is not blocked
                // forever.
                pushCurrentTarget ();
            }
        }
    }
    
    void Update()
    {
        // A non-null currentTarget means an animation is still running.
        if (string.IsNullOrEmpty(nextString) || currentTarget != null)
        	return;
        
        var freeInstance = Pool.PopInstance();
        // When the pool is empty, nextString is kept, and the next frame tries again.
        if (freeInstance == null)
            return;
            
        currentTarget = freeInstance;
        if (transform.root != currentTarget.transform.root)
            currentTarget.transform.SetParent(transform.root);
        
        playAnim();
        
        // Clearing the string means each value plays once, unless a new value arrives.
        nextString = null;
    }
}
