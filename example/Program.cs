// The start: loads the plug-in as the loader does, opens the lobby, then reads typed commands, one
// a line, from standard input. The host's part is done by the stand-in host in stubs/.
using System;
using System.Globalization;
using RoR2BaseDefense;
using StandIn;
using UnityEngine;

public static class Program
{
    /// <summary>
    /// Runs until standard input ends, then returns 0; each command is echoed after "&gt; " before
    /// its output, and a command that fails to parse prints "? " with the message instead of
    /// stopping.
    /// </summary>
    public static int Main(string[] args)
    {
        Console.OutputEncoding = System.Text.Encoding.UTF8;
        int players = 1;
        // The loop stops one short of the end so that a value always follows the flag; a count of
        // 0 or below gives 1, and a value that is not a number throws here, outside the handler
        // below.
        for (int i = 0; i < args.Length - 1; i++)
            if (args[i] == "--players") players = Math.Max(1, int.Parse(args[i + 1]));

        Driver.Output = Console.Out;
        Driver.LoadPlugin<BaseDefensePlugin>();
        Driver.OpenLobby();
        // Steps one frame so the lobby has run once before the first command is read.
        Driver.Step();

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            string[] w = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Blank lines and lines opening with # are skipped without an echo, so a script can
            // carry notes.
            if (w.Length == 0 || w[0].StartsWith("#")) continue;
            Console.WriteLine("> " + line.Trim());
            // Only format, argument and index errors are caught; "wait" with no number, for
            // example, fails on w[1] and prints its message, while any other exception leaves
            // Main.
            try { Run(w, line.Trim(), players); }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is IndexOutOfRangeException)
            {
                Console.WriteLine("? " + e.Message);
            }
        }
        return 0;
    }

    private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    private static void Run(string[] w, string line, int players)
    {
        switch (w[0])
        {
            case "play": Driver.StartRun(players); Driver.Step(); break;
            case "wait": Driver.Wait(F(w[1])); break;
            case "press": Driver.Press(Key(w[1])); Driver.Step(); break;
            case "hold": Driver.Hold(Key(w[1])); Driver.Step(); break;
            case "release": Driver.Release(Key(w[1])); Driver.Step(); break;
            case "click":
                if (w.Length == 1) Driver.Click(Screen.width * 0.5f, Screen.height * 0.5f);
                else if (w.Length == 3 && float.TryParse(w[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                         && float.TryParse(w[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float y)) Driver.Click(x, y);
                else if (!Driver.Click(line.Substring(5).Trim())) { Console.WriteLine("? nothing on the screen holds that text"); break; }
                Driver.Step();
                break;
            case "rclick": Driver.RightClick(); Driver.Step(); break;
            case "scroll": Driver.Scroll(w.Length > 1 ? F(w[1]) : 10f); Driver.Step(); break;
            case "aim": Driver.Aim(new Vector3(F(w[1]), F(w[2]), F(w[3]))); Driver.Step(); break;
            case "screen": Console.Write(Driver.ScreenText()); break;
            case "attack": Console.WriteLine($"monsters hit their targets: {Driver.MonstersAttack(F(w[1]))}"); Driver.Step(); break;
            case "shoot": Console.WriteLine($"monsters hit: {Driver.PlayerShoot(F(w[1]))}"); Driver.Step(); break;
            default: Console.WriteLine("? commands: play, wait S, press KEY, hold KEY, release KEY, click [X Y | TEXT], rclick, scroll D, aim X Y Z, screen, attack N, shoot N"); break;
        }
    }

    /// <summary>
    /// Names match KeyCode members ignoring case, so "space" gives Space; an unknown name throws
    /// ArgumentException, which Main reports.
    /// </summary>
    private static KeyCode Key(string name) => (KeyCode)Enum.Parse(typeof(KeyCode), name, true);
}
