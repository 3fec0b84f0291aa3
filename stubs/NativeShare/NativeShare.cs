// Stand-in for NativeShare: no share sheet; Share prints what would be shared.
using UnityEngine;

public class NativeShare
{
    string subject, text, title;

    public NativeShare SetSubject(string subject) { this.subject = subject; return this; }
    public NativeShare SetText(string text) { this.text = text; return this; }
    public NativeShare SetTitle(string title) { this.title = title; return this; }

    public void Share()
    {
        Debug.Log("Share [" + title + "] " + subject + ": " + text);
    }
}
