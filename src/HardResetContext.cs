/*
 * Drives the hard-reset dialog: a checkbox flag, a cancel path and the reset request itself.
 * OnHardReset pauses the game, marks a transaction in progress and asks MetaManager to reset. On
 * success, the callback shows a completion message and starts a countdown of 10 that Update runs
 * down before quitting the application. On failure, it undoes the pause, the call block and the
 * transaction flag.
 */
using Slash.Unity.DataBind.Core.Data;
using UnityEngine;

public class HardResetContext : Context {

    public HardResetContext() {
    }

    public bool IgnoreMe {
        get;
        set;
    }

    private readonly Property<bool> hardResetCheckedProperty = new Property<bool>(false);
    public bool HardResetChecked {
        get { return this.hardResetCheckedProperty.Value; }
        set { this.hardResetCheckedProperty.Value = value; }
    }

    /// <summary>
    /// Zero means no quit is pending. Update subtracts elapsed on each call, so with 0.5 per call
    /// the quit comes on the 20th call.
    /// </summary>
    private float timeToKill;

    public void OnHardResetCheckedChanged(bool newValue) {
        this.HardResetChecked = newValue;
    }

    public void Update(float elapsed) {
        if (timeToKill > 0) {
            timeToKill -= elapsed;
            if (timeToKill <= 0) {
                quitGame();
            }
        }
    }

    private void quitGame() {
        Debug.Log("Application quit!");
        Application.Quit();
    }

    private void onHardResetComplete(bool success) {
        if (success) {
            Debug.Log("Hard reset executed!");
            Ingame.Instance.MetaContext.ShowTransactionMessage("HardResetComplete", null, false);
            timeToKill = 10f;
        } else {
            MetaManager.Instance.SetBlockCalls(false);
            Ingame.Instance.MetaContext.SetTransactionInProgress(false);
            Ingame.Instance.Running = true;
        }
    }

    public void OnOpened() {
        this.HardResetChecked = false;
    }

    public void OnHardReset() {
        Ingame.Instance.Running = false;
        Ingame.Instance.MetaContext.SetTransactionInProgress(true);
        
        MetaManager.Instance.ExecuteHardReset(this.onHardResetComplete);
        MetaManager.Instance.SetBlockCalls(true);
    }

    public void OnCancel() {
        Ingame.Instance.MetaContext.OnHardResetClosed();
    }
}
