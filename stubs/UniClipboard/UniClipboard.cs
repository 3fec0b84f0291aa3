// Stand-in for UniClipboard: the clipboard is a string kept in memory.
public static class UniClipboard
{
    static string text = string.Empty;

    public static void SetText(string str)
    {
        text = str;
    }
}
