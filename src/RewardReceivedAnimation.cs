/*
 * Plays a fly-to-inventory animation for a reward icon driven by a data-bound string. A non-empty
 * value only stores the identifier and loads its sprite, first from the asset bundle and then from
 * Resources, keeping the previous sprite if both fail. Setting the value back to empty starts the
 * animation: the icon pops up at its spawn position, then shrinks and moves toward the
 * RectTransform that the identifier selects, and finishAnim hides it. The sequence field is
 * static, so all instances share one running animation, and starting a new one completes the old
 * one first.
 */
using System;
using Slash.Unity.DataBind.Foundation.Setters;
using UnityEngine.UI;
using UnityEngine;
using DG.Tweening;
using MIDEVIA;

public class RewardReceivedAnimation : ComponentSingleSetter<Image, string>
{

	/// <summary>
	/// Identifier from the last non-empty value; it is cleared once an animation starts, so one
	/// stored reward plays at most once.
	/// </summary>
	private String currentValue;
	private Sprite sprite;
	private float duration = 1.25f;
	private Vector3 spawnPos;
	public RectTransform TimeWarpItemsPos;
	public RectTransform ClickerItemsPos;
	public RectTransform MerchantItemsPos;
	public RectTransform OfflineItemsPos;
	public RectTransform ResearchItemsPos;
	public RectTransform DynastyPos;
	public RectTransform GemsPos;
	private static Sequence currentSequence;

	protected void Awake()
    {
		base.Awake();
		// The start position is captured before the icon is hidden and is reused to reset the icon
		// for every animation.
		spawnPos = Target.transform.position;
		Target.gameObject.SetActive(false);
	}

	void finishAnim()
    {
		currentSequence.Kill();
		currentSequence = null;
		Target.gameObject.SetActive(false);
	}

	protected override void OnValueChanged(string newValue)
	{
		if (!string.IsNullOrEmpty(newValue))
        {
			currentValue = newValue;

			Sprite loadedSprite;
			if (currentValue.Contains("Premium") || currentValue.Contains("Gems"))
				loadedSprite = AssetBundleLoader.LoadSprite("Assets/GemShopUI/HandFullOfGems.png");
			else
				loadedSprite = AssetBundleLoader.LoadSprite("Assets/" + currentValue + ".png");

			if (loadedSprite == null)
				loadedSprite = Resources.Load<Sprite>(currentValue);
			// If neither source finds a sprite, the sprite from an earlier reward is kept and
			// shown instead.
			sprite = loadedSprite ?? sprite;
		}
		//killed value used to trigger animation when value canged to null from set value set in object
		else if (currentValue != null && sprite != null)
		{
			if (Ingame.Instance.NoRewardAnim)
            {
				currentValue = null;
				return;
			}
			if (currentSequence != null)
            {
				// Completed first, so the running animation's finish hides its icon.
				currentSequence.Kill(true);
				currentSequence = null;
			}
			Target.sprite = sprite;


			RectTransform reward;
			if (currentValue.Contains("Premium") || currentValue.Contains("Gems"))
				reward = GemsPos;
			else if (currentValue.Contains("TimeWarp"))
				reward = TimeWarpItemsPos;
			else if (currentValue.Contains("ClickBoost"))
				reward = ClickerItemsPos;
			else if (currentValue.Contains("OfflineBoost"))
				reward = OfflineItemsPos;
			else if (currentValue.Contains("ResearchBoost"))
				reward = ResearchItemsPos;
			else if (currentValue.Contains("MerchantBoost"))
				reward = MerchantItemsPos;
			else
				reward = DynastyPos;

			// If the chosen target is unassigned, nothing is shown and currentValue stays set, so
			// a later empty value tries again.
			if (reward == null)
				return;

			Target.transform.position = spawnPos;
			Target.transform.localScale = Vector3.one;
			Target.gameObject.SetActive(true);
			// Timing example with duration 1.25: the icon scales up to 2 over 0.5 s, then shrinks
			// to 0.3 and moves for 0.75 s, and finishAnim runs after a 0.1 s pause, about 1.35 s
			// in all.
			float firstHalf = 0.5f;

			currentSequence = DOTween.Sequence();
			currentValue = null;
			currentSequence.Insert(0f, Target.transform.DOScale(2f, firstHalf).SetEase(Ease.OutCirc));
			currentSequence.Insert(firstHalf, Target.transform.DOScale(0.3f, duration-firstHalf).SetEase(Ease.InQuad));
			currentSequence.Insert(firstHalf, Target.transform.DOMove(reward.position, duration-firstHalf, false).SetEase(Ease.InQuad));
			currentSequence.AppendInterval(0.1f);
			currentSequence.AppendCallback(finishAnim);
		}
	}
}
