// Starts the scene, then reads one command a line (see README.md) and prints what the screen shows.
using System;
using System.Globalization;
using System.Threading;
using UnityEngine;

// Builds the scene and runs one frame so each behaviour gets Start, then prints its state. Each
// input line is split on spaces, dispatched on its first word and word count, then echoed with an
// error or the new state. The invariant culture keeps int parsing and Describe's numbers on a dot.
Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
var scene = new Scene();
scene.Frame();
Console.WriteLine(scene.Describe());

string line;
while ((line = Console.ReadLine()) != null)
{
    string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (w.Length == 0) continue;
    // Parses word i. A word that is no number throws FormatException, caught below, as does a bad
    // count for frames.
    float At(int i) => float.Parse(w[i], CultureInfo.InvariantCulture);
    string error = null;
    try
    {
        switch (w[0])
        {
            case "press" when w.Length == 2: error = scene.Press(w[1]); break;
            case "set" when w.Length == 3: error = scene.Set(w[1], At(2)); break;
            case "frames" when w.Length == 2: scene.Frames(int.Parse(w[1])); break;
            case "click" when w.Length == 3: scene.Click(At(1), At(2)); break;
            case "drag" when w.Length == 5: scene.Drag(At(1), At(2), At(3), At(4)); break;
            case "scroll" when w.Length == 2: scene.Frame(false, At(1)); break;
            case "pinch" when w.Length == 5: scene.Pinch(At(1), At(2), At(3), At(4)); break;
            default: error = "unknown command: " + line; break;
        }
    }
    catch (FormatException) { error = "not a number in: " + line; }
    Console.WriteLine("> " + line);
    Console.WriteLine(error ?? scene.Describe());
}
// Sends OnDisable and OnDestroy to every behaviour once input ends.
PlayerLoop.Quit();
