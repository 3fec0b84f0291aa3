/*
 * Tracks a player's progress through an ordered tutorial, moving one step forward whenever the
 * game state meets that step's condition. Update is called with the elapsed time. It runs the step
 * switch repeatedly until a pass leaves the step unchanged, so every condition already met is
 * passed in one call. Each advance reports the finished step to Tracking, along with the seconds
 * since the previous advance, and then resets that timer. Cached factory positions let the drag
 * step detect a move. The game model comes from the constructor and is marked to be skipped by
 * JSON.
 */
using System;
using UnityEngine;
using Newtonsoft.Json;

public class FTUEManager{
	/// <summary>
	/// Steps are compared with &lt; and &gt;= and advanced by adding one, so member order defines
	/// the sequence and the FTUECompleted and FTUEProgressed thresholds.
	/// </summary>
	public enum Step{
		Start,
		Speedup,
		SellStorage,
		Upgrade,
		BuyClub,
		DragUnits,
		BuyArrows,
		LevelUp,
		Part1Completed,
		ResearchUnlocked,
		VendorsUnlocked,
		BlueprintsUnlocked,
		AutoBuildUnlocked,
		ExpeditionsUnlocked,
		Completed,
	}
	private float timeSinceLastStep = 0;
	private Vector2 woodPos;
	private Vector2 clubPos;
	/// <summary>
	/// Cleared by onComplete; CompleteIntroduction calls onComplete only while this is still true.
	/// </summary>
	private bool firstComplete = true;

	//Use instead of reference
	[JsonIgnore]
	private GameModel gameModel;

	public FTUEManager(GameModel gameModel){
		this.gameModel = gameModel;
		// Both positions start at the never-moved marker, so Update keeps reading the real
		// positions until they differ from it.
		woodPos = clubPos = new Vector2 (FactoryModel.NEVER_MOVED_POS, FactoryModel.NEVER_MOVED_POS);
	}

	//State
	public Step CurrentStep { get; set; }
	[JsonIgnore]
	public bool FTUECompleted{ get { return CurrentStep >= Step.Part1Completed; } }
	[JsonIgnore]
	public bool FTUEProgressed{ get { return CurrentStep >= Step.BuyArrows; } }

	//Methods:
	private void setFactoryPos(){
		FactoryModel woodFactory = gameModel.GetFactory (0);
		FactoryModel clubFactory = gameModel.GetFactory (1);

		woodPos = new Vector2 (woodFactory.XPos, woodFactory.YPos);
		clubPos = new Vector2 (clubFactory.XPos, clubFactory.YPos);	
	}

	public void RetrackLastStepComplete(){
		if (CurrentStep > Step.Start) {
			// Reports the step just finished: with CurrentStep at Upgrade, this tracks
			// "FTUE_SellStorage".
			string stepName = "FTUE_" + (CurrentStep - 1).ToString ();
			Tracking.Manager.TrackScreen(stepName);
		}
	}

	private void advanceToNextStep(){
		string stepName = "FTUE_" + CurrentStep.ToString ();
		// Sends the time gathered since the previous advance, before it is reset below.
		Tracking.Manager.SetCustomData (stepName, Tracking.CustomMetrics.SecondsSinceLastTime.ToString (),timeSinceLastStep);
		Tracking.Manager.TrackEvent (stepName, Tracking.EventCategories.FTUE.ToString (), null, -1);

		if (CurrentStep == Step.ExpeditionsUnlocked) {
			BaseTenjin tenjin = Tenjin.getInstance (TenjinSetup.API_KEY);
			tenjin.SendEvent (stepName);
		}
		timeSinceLastStep = 0;
		// Completion runs only when this increment lands on Part1Completed, that is, when leaving
		// LevelUp.
		CurrentStep += 1;
		if (CurrentStep == Step.Part1Completed) {
			onComplete ();
		}
		RetrackLastStepComplete ();
	}

	private void onComplete(){
		firstComplete = false;
		Ingame.Instance.Options.Music = false;
	}

	public void Update(float elapsed){
		if (CurrentStep == Step.Completed) {
			return;
		}
		// Past 31536000 seconds (365 days), the step is set directly without advanceToNextStep, so
		// nothing is tracked and onComplete does not run.
		if (CurrentStep < Step.Part1Completed && gameModel.Score.SecondsAfterFirstStart > 31536000) {
			CurrentStep = Step.Part1Completed;
		}


		timeSinceLastStep += elapsed;
		// Reads the positions again while a factory's tile has not placed it yet, so DragUnits can tell whether a
		// factory was moved.
		if (woodPos.x == FactoryModel.NEVER_MOVED_POS || clubPos.x == FactoryModel.NEVER_MOVED_POS) {
			setFactoryPos ();
		}

		// Turns music on at every update until BuyArrows; onComplete turns it off.
		if (CurrentStep < Step.BuyArrows) {
			Ingame.Instance.Options.Music = true;
		}

		Step before;
		// For example, a save at Speedup with Score.Level 3 passes every Level > 1 check and
		// ResearchUnlocked's Level > 2 check. It stops at VendorsUnlocked in this single call.
		do {
			before = CurrentStep;

			switch (CurrentStep) {
			case Step.Start:
				Tracking.Manager.TutorialStart ();
				advanceToNextStep ();
				break;
			case Step.Speedup:
				if ((Ingame.Instance != null && Ingame.Instance.Options.SpeedUps > 0) || gameModel.Score.Level > 1) {
					advanceToNextStep ();
				}
				break;
			case Step.SellStorage:
				if ((Ingame.Instance != null && Ingame.Instance.Options.Sells > 0) || gameModel.Score.Level > 1) {
					advanceToNextStep ();
				}
				break;
			case Step.Upgrade:
				if ((Ingame.Instance != null && Ingame.Instance.Options.Buys > 0) || gameModel.Score.Level > 1) {
					advanceToNextStep ();
					// CurrentStep is already BuyClub here, so PrepareWorkshopForTutorial also
					// researches factories 1 to 3.
					PrepareWorkshopForTutorial ();
				}
				break;
			case Step.BuyClub:
				if (gameModel.GetFactory (1).Level > 0 || gameModel.Score.Level > 1) {
					advanceToNextStep ();
					// Records the baseline positions, so only moves made after this point satisfy
					// DragUnits.
					setFactoryPos ();
				}
				break;
			case Step.DragUnits:
				FactoryModel woodFactory = gameModel.GetFactory (0);
				FactoryModel clubFactory = gameModel.GetFactory (1);

				// Any position change of either factory advances the step, as does building
				// factory 2 or reaching a level above 1, since dragging is then moot.
				if (woodFactory.XPos != woodPos.x || woodFactory.YPos != woodPos.y
					|| clubFactory.XPos != clubPos.x || clubFactory.YPos != clubPos.y 
					|| gameModel.GetFactory (2).Level > 0 || gameModel.Score.Level > 1) {
					advanceToNextStep ();
				}
				break;
			case Step.BuyArrows:
				if (gameModel.GetFactory (2).Level > 0 || gameModel.Score.Level > 1) {
					advanceToNextStep ();
				}
				break;
			case Step.LevelUp:
				if (gameModel.Money >= 10000 || gameModel.Score.Level > 1) {
					Tracking.Manager.TutorialEnd ();
					advanceToNextStep ();
				}
				break;
			case Step.Part1Completed:
				if (gameModel.Score.Level > 1) {
					advanceToNextStep ();
					// Guarantees at least one research point without lowering a larger balance.
					gameModel.ResearchManager.ResearchPoints = Math.Max(gameModel.ResearchManager.ResearchPoints, 1);
					gameModel.ResearchManager.FactoryResearched(gameModel.GetFactory(0));
				}
				break;
			case Step.ResearchUnlocked:
				if (gameModel.Score.Level > 2) {
					advanceToNextStep ();
				}
				break;
			case Step.VendorsUnlocked:
				if (gameModel.Score.Level > 3) {
					advanceToNextStep ();
				}
				break;
			case Step.BlueprintsUnlocked:
				if (gameModel.Score.Level > 4) {
					advanceToNextStep ();
				}
				break;
			case Step.AutoBuildUnlocked:
				if (gameModel.Score.Level > 5) {
					advanceToNextStep ();
				}
				break;
			case Step.ExpeditionsUnlocked:
				if (gameModel.Score.Level > 6) {
					advanceToNextStep ();
				}
				break;
			}
		} while(before != CurrentStep);
	}

	public void CompleteIntroduction(){
		// Sends the step at which the skip happened as the event label.
		Tracking.Manager.TrackEvent (Tracking.Events.FTUESkipped.ToString (), Tracking.EventCategories.FTUE.ToString (), CurrentStep.ToString(), -1);
		if (firstComplete) {
			onComplete ();
		}
	}

	public void PrepareWorkshopForTutorial(){
		// Does nothing from ResearchUnlocked onward. Wood gets level 1 and money is set to 10 only
		// while wood is unbuilt, so repeated calls don't reset the money.
		if (CurrentStep < Step.ResearchUnlocked) {
			//Make wood the only one available and establish money to upgrade it
			FactoryModel woodFactory = gameModel.GetFactory (0);

			if (woodFactory.Level < 1) {
				woodFactory.InvestInResearch (woodFactory.Template.DiscoveryPrice);
				woodFactory.Upgrade (1, 0);
				gameModel.Money = 10;
			}

			if (CurrentStep >= Step.BuyClub) {
				FactoryModel factory = gameModel.GetFactory (1);
				factory.InvestInResearch (factory.Template.DiscoveryPrice);
				gameModel.ResearchManager.FactoryResearched (factory);

				factory = gameModel.GetFactory (2);
				factory.InvestInResearch (factory.Template.DiscoveryPrice);
				gameModel.ResearchManager.FactoryResearched (factory);

				factory = gameModel.GetFactory (3);
				factory.InvestInResearch (factory.Template.DiscoveryPrice);
				gameModel.ResearchManager.FactoryResearched (factory);
			}
		}
	}
}
