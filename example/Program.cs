/*
 * Drives the game from a console. Main builds the scene and runs frames until loading ends, then
 * reads standard input one line at a time and hands each split line to Run. Run maps the first
 * word to a Scene, Input, Engine or Application call and prints results through show. After most
 * commands it steps one frame. A failing command prints its error and the loop goes on, until
 * input ends or a quit is requested.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using UnityEngine;

/// <summary>
/// The start: builds the scene, steps the frame loop and takes one command a line on standard input.
/// </summary>
public static class Program
{
    const string HELP = @"commands (a path starts at Ingame, Loading or a scene object's name; collections index by number):
  get PATH               print the value at PATH
  call PATH.METHOD [ARG ...]  call a command method, as a button's binding does
  set PATH VALUE         set a bound value, as a toggle or slider does
  press ShowAdButton|BuyKredsButton PATH [promo]   press a button bound to the context at PATH
                         (promo: a buy button that may offer the conversion promo)
  key KEYCODE            press a key for one frame (Escape is the back button)
  drag PATH DX DY        drag the board tile of the unit at PATH with a finger moved by DX DY screen pixels
  pan DX DY              pan the board with a finger moved by DX DY screen pixels
  pinch D                zoom the board: two fingers move D pixels apart (together when negative)
  link URL               open a link (e.g. a friend's invite link) on the phone: the game receives it
  wait SECONDS           let time pass with the game running
  away SECONDS           pause, let time pass, resume
  pause | resume | quit";

    public static int Main(string[] args)
    {
        var scene = Scene.Build();
        // RunUntilLoaded is false on a loading error or a timeout, and then the loading screen's
        // error message is printed instead.
        Console.WriteLine(scene.RunUntilLoaded() ? "loaded: Running" : "loaded: " + scene.Get("Loading.ErrorMessage"));
        string line;
        while (!Engine.QuitRequested && (line = Console.ReadLine()) != null) {
            // RemoveEmptyEntries makes runs of spaces count as one separator.
            var words = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Blank lines and lines starting with # are skipped, so a command script can carry its
            // own comments.
            if (words.Length == 0 || words[0].StartsWith("#")) continue;
            try {
                Run(scene, words);
            } catch (Exception e) {
                // Call and Set go through reflection, which wraps a thrown exception in a
                // TargetInvocationException, so the inner message is printed to show the game's
                // own error.
                Console.WriteLine("error: " + (e.InnerException ?? e).Message);
            }
        }
        return 0;
    }

    static string show(object value)
    {
        if (value == null) return "null";
        // Collections other than strings print as a bracketed list, e.g. "[1, 2]", with each null
        // element shown as "null".
        if (value is IEnumerable && !(value is string))
            return "[" + string.Join(", ", ((IEnumerable)value).Cast<object>().Select(v => v == null ? "null" : v.ToString())) + "]";
        // Invariant culture keeps numbers such as 1.5 printing as "1.5" on any machine locale.
        return Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    /// <summary>Runs one command line, split into words.</summary>
    public static void Run(Scene scene, string[] words)
    {
        switch (words[0]) {
            case "get": Console.WriteLine(show(scene.Get(words[1]))); return;
            case "call":
                // Invoke returns null for a void method, so such calls print nothing.
                var result = scene.Call(words[1], words.Skip(2).ToArray());
                if (result != null) Console.WriteLine(show(result));
                break;
            // The remaining words are joined again, so a value may contain spaces.
            case "set": scene.Set(words[1], string.Join(" ", words.Skip(2))); break;
            case "press": scene.Press(words[1], words[2], words.Length > 3 && words[3] == "promo"); break;
            case "key": Input.Press((KeyCode)Enum.Parse(typeof(KeyCode), words[1])); break;
            case "drag": scene.Drag(words[1], float.Parse(words[2], CultureInfo.InvariantCulture), float.Parse(words[3], CultureInfo.InvariantCulture)); break;
            case "pan": scene.Pan(float.Parse(words[1], CultureInfo.InvariantCulture), float.Parse(words[2], CultureInfo.InvariantCulture)); break;
            case "pinch": scene.Pinch(float.Parse(words[1], CultureInfo.InvariantCulture)); break;
            case "link": Firebase.DynamicLinks.DynamicLinks.Open(words[1]); break;
            case "wait": Engine.Run(float.Parse(words[1], CultureInfo.InvariantCulture)); return;
            case "away":
                Engine.SendFocus(false);
                Engine.SendPause(true);
                // Focus is lost before the pause and regained after it, the reverse order on the
                // way back.
                Engine.Skip(double.Parse(words[1], CultureInfo.InvariantCulture));
                Engine.SendPause(false);
                Engine.SendFocus(true);
                break;
            case "pause": Engine.SendFocus(false); Engine.SendPause(true); break;
            case "resume": Engine.SendPause(false); Engine.SendFocus(true); break;
            case "quit": Application.Quit(); return;
            default: Console.WriteLine(HELP); return;
        }
        // Commands that change state fall through to one frame step, so the game reacts before the
        // next line. get, wait, quit and help return early, and wait skips it because Engine.Run
        // runs frames itself.
        Engine.Step();
    }
}
