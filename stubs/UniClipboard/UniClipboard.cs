// Stand-in for UniClipboard: there is no clipboard, so nothing is copied.
public static class UniClipboard
{
    public static void SetText(string str)
    {
    }
}
