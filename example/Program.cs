// Starts the mod as its host would and plays the frames typed on standard input, one line a frame;
// the README lists the words.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;

// Reads standard input a line at a time. "scene NAME" loads a scene and "player N" adds a player.
// Any other line is one frame of held keys with an optional "mouse DX DY" movement, and an
// optional trailing "xN" plays that frame N times. After each line, and again after the mod is
// told the application quits at end of input, it prints one status line with the free camera,
// gameplay camera, time scale, cursor and canvases.
var host = new Host();
// A key word must match a keyboard key's name exactly, such as leftShift; any other word is
// reported and skipped.
HashSet<string> keyNames = Keyboard.current.allKeys.Select(k => k.name).ToHashSet();
string line;
while ((line = Console.ReadLine()) != null)
{
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 2 && words[0] == "scene")
    {
        host.LoadScene(words[1]);
    }
    else if (words.Length == 2 && words[0] == "player" && int.TryParse(words[1], out int id))
    {
        host.AddPlayer(id);
    }
    else
    {
        int repeat = 1;
        // "x5" plays the frame 5 times. If the number fails to parse, repeat becomes 0, the word
        // stays in the list and is then reported as unknown.
        if (words.Length > 0 && words[^1].StartsWith('x') && int.TryParse(words[^1][1..], out repeat))
        {
            words = words[..^1];
        }

        var held = new List<string>();
        Vector2 mouse = default;
        for (int i = 0; i < words.Length; i++)
        {
            // "mouse" needs two numbers after it, read with '.' as the decimal point whatever the
            // culture. Otherwise "mouse" alone is reported, and the numbers after it are tried as
            // keys. A later mouse group replaces an earlier one.
            if (words[i] == "mouse" && i + 2 < words.Length
                && float.TryParse(words[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out float dx)
                && float.TryParse(words[i + 2], NumberStyles.Float, CultureInfo.InvariantCulture, out float dy))
            {
                mouse = new Vector2(dx, dy);
                i += 2;
            }
            else if (keyNames.Contains(words[i]))
            {
                held.Add(words[i]);
            }
            else
            {
                Console.WriteLine($"unknown word '{words[i]}' skipped");
            }
        }

        // Math.Max means "x0", a negative count or a failed parse still plays one frame.
        for (int frame = 0; frame < Math.Max(repeat, 1); frame++)
        {
            host.Frame(held, mouse);
        }
    }

    PrintState();
}

// The state printed after this shows what the mod gave back on quitting.
host.Mod.OnApplicationQuit();
PrintState();

void PrintState()
{
    Camera free = host.FreeCam;
    string freeCam = free == null ? "free camera off" : $"free camera on at {free.transform.position}, euler "
        + $"{free.transform.eulerAngles}, " + (free.orthographic ? $"size {free.orthographicSize:0.##}" : $"fov {free.fieldOfView:0.##}");
    string gameplay = host.Gameplay == null ? "none" : host.Gameplay.enabled ? "enabled" : "disabled";
    IEnumerable<string> canvases = host.Canvases.Where(c => c != null)
        .Select(c => c.gameObject.name + (c.gameObject.activeSelf ? " shown" : " hidden"));
    Console.WriteLine($"> {freeCam} | gameplay camera {gameplay} | timeScale {Time.timeScale:0.##} | cursor "
        + $"{Cursor.lockState}, {(Cursor.visible ? "visible" : "hidden")} | {string.Join(", ", canvases)}");
}
