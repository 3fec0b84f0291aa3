/*
 * Turns a button into a press-and-hold quick menu over a data-bound premium tab context. Pressing
 * collects the Buttons under this object, moves a pre-built panel to the hierarchy root and tweens
 * it out from the button. Once that tween ends, Update tracks which button the pointer is over.
 * Releasing tweens the panel back and acts on the button under the pointer. A release before the
 * panel finishes opening counts as a tap on the main button.
 */
using System.Collections.Generic;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Slash.Unity.DataBind.Core.Presentation;
using Slash.Unity.DataBind.Foundation.Setters;

public class QuickAccessButton : SingleSetter<ItemShopContext.PremiumTabContextWrapper>, IPointerDownHandler, IPointerUpHandler
{

    /// <summary>
    /// Static, so it is shared by every instance; it is true from the end of an open tween until
    /// release or disable.
    /// </summary>
    public static bool QuickAccessPressed=false;
    private const float DELAY = 0.1f;
    private const float DURATION = 0.15f;
    private const float OFFSCREEN_POS = 99999f;

    public GameObject PanelPrefab;
    public bool ShowPanelBelow;
    public bool ShowShopOnMainButton = true;
    private Vector3 START_SCALE = new Vector3(0.0001f,0.0001f,0.0001f);

    /// <summary>
    /// Refilled on each press, while the panel is still a child, so it holds the panel's buttons
    /// and this object's own Button.
    /// </summary>
    private List<Button> currentButtons = new List<Button>();
    private ScrollRect parentScrollRect;
    private ItemShopContext.PremiumTabContextWrapper currentContext;

    private GameObject panel;
    private bool isPressed;
    private Sequence openSequence;
    private Sequence closeSequence;

    private Vector3 buttonPos
    {
        get
        {
            return transform.position;
        }
    }
    public void Awake()
    {
        base.Awake();
        parentScrollRect = transform.GetComponentInParent<ScrollRect>();
        // The panel is created once and stays active, parked far offscreen at near-zero scale, so
        // its buttons exist whenever they are collected.
        panel = Instantiate(PanelPrefab, transform);
        panel.transform.position=new Vector3(OFFSCREEN_POS,OFFSCREEN_POS);
        panel.transform.localScale = START_SCALE;
        panel.SetActive(true);
    }
    public void OnDestroy()
    {
        Destroy(panel);
    }

    private void changeButtonColor(Button button, bool pressed)
    {
        Color newColor = pressed ? button.colors.pressedColor : button.colors.normalColor;
        // If the button has no Graphic, the first active child Image is used instead; that image
        // must exist.
        Graphic targetGraphic = button.GetComponent<Graphic>() ?? button.GetComponentInChildren<Image>(false).GetComponent<Graphic>();
        targetGraphic.CrossFadeColor(newColor, button.colors.fadeDuration, true, true);
    }

    private bool isPressedState(Button button)
    {
        Vector2 mousePos = Input.mousePosition;
        return RectTransformUtility.RectangleContainsScreenPoint(button.transform as RectTransform, mousePos);
    }
    public void Update()
    {
        if (isPressed)
        {
            // Runs only after the open tween ends; buttons with no BaseItemEntry context get no
            // colour change or hover calls.
            foreach (Button button in currentButtons)
            {
                ContextHolder contextHolder = button.GetComponent<ContextHolder>();
                var context = contextHolder != null ? contextHolder.Context as PremiumTabContext.BaseItemEntry : null;
                if (context == null) continue;

                bool newPressed = isPressedState(button);
                changeButtonColor(button, newPressed);
                if (newPressed)
                {
                    context.OnMouseIn();
                }
                else
                {
                    context.OnMouseOut();
                }
            }
        }
    }

    private void onOpenFinished()
    {
        openSequence = null;
        isPressed = true;
        QuickAccessPressed = true;
    }

    private void onCloseFinished()
    {
        // The panel goes back under this object only while the object's own active flag is set,
        // but it is parked offscreen either way.
        if (gameObject.activeSelf)
        {
            panel.transform.SetParent(transform);
        }
        panel.transform.position=new Vector3(OFFSCREEN_POS,OFFSCREEN_POS);
        closeSequence = null;
    }

    protected override void OnDisable()
    {
        base.OnDisable();

        if (openSequence != null) openSequence.Kill();
        if (closeSequence != null) closeSequence.Kill();
        // The finish handlers clear the sequence fields and park the panel; onOpenFinished raises
        // the pressed flags, so they are cleared again below.
        onOpenFinished();
        onCloseFinished();

        isPressed = false;
        QuickAccessPressed = false;
        if (parentScrollRect != null)
        {
            parentScrollRect.enabled = true;
        }
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        if (openSequence != null)
        {
            openSequence.Kill();
            openSequence = null;
        }
        if (closeSequence != null)
        {
            // Completing with callbacks runs onCloseFinished, which puts the panel back under this
            // object before its buttons are collected.
            closeSequence.Complete(true);
        }

        if (parentScrollRect != null)
        {
            parentScrollRect.enabled = false;
        }
        currentButtons.Clear();
        GetComponentsInChildren<Button>(currentButtons);

        currentContext.TabContext.OnMouseIn();
        panel.transform.SetParent(transform.root);
        Vector3 startPos = buttonPos;
        panel.transform.position=startPos;
        panel.transform.localScale = START_SCALE;

        // The scale of the canvas scaler's transform is the panel's target scale.
        RectTransform rt = GetComponentInParent<DpCanvasScaler>().transform as RectTransform;

        openSequence = DOTween.Sequence();
        openSequence.Insert(DELAY,panel.transform.DOScale(rt.localScale,DURATION).SetEase(Ease.InQuart));
        // Half the combined widths plus a 5 unit gap puts the panel beside the button: at scale 1,
        // a 200 wide panel and a 100 wide button give (200+100+5)/2 = 152.5.
        float offsetX = ((panel.transform as RectTransform).rect.width*rt.localScale.x + (transform as RectTransform).rect.width + 5f)*rt.localScale.x/2;
        float offsetY = ((panel.transform as RectTransform).rect.height*rt.localScale.y + (transform as RectTransform).rect.height + 5f)*rt.localScale.y/2;
        // The panel goes straight down when below is set, to the left when the button is right of
        // the canvas centre, and otherwise to the right.
        if (ShowPanelBelow)
        {
            offsetX = 0f;
            offsetY *=-1;
        }
        else if(transform.position.x > transform.root.GetComponent<Canvas>().pixelRect.width/2)
        {
            offsetY = 0;
            offsetX *= -1;
        }
        else
        {
            offsetY = 0;
        }
        Vector3 endOffset = new Vector3(offsetX,offsetY);
        openSequence.Insert(DELAY,panel.transform.DOMove(startPos+endOffset,DURATION).SetEase(Ease.InQuart));
        openSequence.AppendCallback(onOpenFinished);

        eventData.Use();
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        bool wasHit = false;
        Button hit = null;
        Button mainButton = GetComponent<Button>();
        // The open tween has not finished, so this is a tap: the panel is reset at once and the
        // main button counts as hit.
        if (!isPressed)
        {
            if (openSequence != null) openSequence.Kill();
            onOpenFinished();
            onCloseFinished();

            hit = mainButton;
            wasHit = true;
        }
        else
        {
            closeSequence = DOTween.Sequence();
            closeSequence.Insert(0f,panel.transform.DOScale(0f,DURATION).SetEase(Ease.InQuart));
            closeSequence.Insert(0f,panel.transform.DOMove(buttonPos,DURATION).SetEase(Ease.InQuart));
            closeSequence.AppendCallback(onCloseFinished);
            
            // The first collected button under the pointer wins; the main button is checked only
            // if none matched.
            foreach (Button button in currentButtons)
            {
                if (isPressedState(button))
                {
                    hit = button;
                    wasHit = true;
                    break;
                }
            }
            if (hit == null && isPressedState(mainButton))
            {
                hit = mainButton;
                wasHit = true;
            }
        }

        isPressed = false;
        QuickAccessPressed = false;
        if (wasHit)
        {
            if (hit == mainButton)
            {
                if(ShowShopOnMainButton)currentContext.TabContext.OpenItemShopTab();
            }
            else
            {
                ContextHolder contextHolder = hit.GetComponent<ContextHolder>();
                
                var context = contextHolder != null ? contextHolder.Context as PremiumTabContext.BaseItemEntry : null;
                if (context != null)
                {
                    var premium = context as PremiumTabContext.PremiumItemEntry;
                    if (premium != null)
                    {
                        // Premium entries are used directly; any other entry clicks the
                        // ShowAdButton found under the hit button.
                        premium.UseInCurrentTab();
                    }
                    else
                    {
                        var show = hit.GetComponentInChildren<ShowAdButton>();

                        show.OnClick();
                    }

                }
            }
        }
        // Releases the hover state set on the tab context in OnPointerDown.
        currentContext.TabContext.OnMouseOut();

        if (parentScrollRect != null)
        {
            parentScrollRect.enabled = true;
        }

        eventData.Use();
    }

    protected override void OnValueChanged(ItemShopContext.PremiumTabContextWrapper newValue)
    {
        currentContext = newValue;
    }

}
