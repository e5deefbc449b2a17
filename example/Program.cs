// The engine's frame loop: runs the scene of GameScene on typed keys, one step a frame.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

public static class Program
{
    private const string usage = "usage: dotnet run --project example -- [--seed N] KEYS:FRAMES ...\n"
        + "  KEYS: - for none, or names joined by + (w+a, q, e, tab, escape, 1, 2, 3, mousex=N, mousey=N)\n"
        + "  FRAMES: how many frames of 0.02 s they are held; with no steps, 30 s untouched";

    /// <summary>
    /// Every argument is parsed into a step before any frame runs, so a bad argument prints the
    /// usage and returns 2 with nothing run. Each step then holds its keys for its frames, and a
    /// report prints whenever game time passes a whole second and once more at the end.
    /// </summary>
    public static int Main(string[] args)
    {
        List<(string[] keys, float mouse_x, float mouse_y, int frames)> steps = new List<(string[], float, float, int)>();
        for (int i = 0; i < args.Length; i++)
        {
            // When --seed lacks an int after it, the word falls through to the KEYS:FRAMES parse
            // and fails there, since it has no colon.
            if (args[i] == "--seed" && i + 1 < args.Length && int.TryParse(args[i + 1], out int seed))
            {
                UnityEngine.Random.InitState(seed);
                i++;
                continue;
            }
            string[] parts = args[i].Split(':');
            if (parts.Length != 2 || !int.TryParse(parts[1], out int frames) || frames < 0 || parts[0] == "")
            {
                Console.Error.WriteLine(usage);
                return 2;
            }
            List<string> keys = parts[0] == "-" ? new List<string>() : parts[0].Split('+').ToList();
            float[] mouse = { 0, 0 };
            // ToList copies the mouse entries first, because removing from keys while enumerating
            // it directly would throw.
            foreach (string key in keys.Where(k => k.StartsWith("mouse")).ToList())
            {
                string[] axis = key.Split('=');
                if (axis.Length != 2 || (axis[0] != "mousex" && axis[0] != "mousey")
                    || !float.TryParse(axis[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
                {
                    Console.Error.WriteLine(usage);
                    return 2;
                }
                mouse[axis[0] == "mousex" ? 0 : 1] = value;
                keys.Remove(key);
            }
            steps.Add((keys.ToArray(), mouse[0], mouse[1], frames));
        }
        if (steps.Count == 0)
        {
            // 1500 frames of 0.02 s make the 30 s named in the usage text.
            steps.Add((new string[0], 0, 0, 1500));
        }

        Engine.Reset();
        LevelScript level = GameScene.Build();
        int second = 0;
        foreach ((string[] keys, float mouse_x, float mouse_y, int frames) in steps)
        {
            Input.Hold(keys, mouse_x, mouse_y);
            for (int frame = 0; frame < frames; frame++)
            {
                Engine.Step();
                // The 0.001 slack lets a sum of 0.02 steps that lands just under a whole second
                // still count. While timeScale is 0, time stands still and no reports print.
                if (Mathf.FloorToInt(Time.time + 0.001f) > second)
                {
                    second = Mathf.FloorToInt(Time.time + 0.001f);
                    Console.WriteLine(GameScene.Report(level));
                }
            }
        }
        Console.WriteLine(GameScene.Report(level));
        return 0;
    }
}
