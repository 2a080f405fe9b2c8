// The example start: plays the BepInEx loader inside the game. Loads the split mod (unless --no-split) and the
// add-on through the Chainloader stand-in, steps frames, quits; the log shows on the console.
// Options: --no-split, --plugin PATH (another plug-in file, loaded before the add-on; repeatable),
// --config DIR (default BepInEx/config beside Host.dll), --frames N (default 120).
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Bootstrap;

bool split = true;
string configDir = null;
int frames = 120;
var extra = new List<string>();
for (int i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--no-split": split = false; break;
        case "--plugin" when i + 1 < args.Length: extra.Add(args[++i]); break;
        case "--config" when i + 1 < args.Length: configDir = args[++i]; break;
        case "--frames" when i + 1 < args.Length: frames = int.Parse(args[++i]); break;
        default:
            Console.Error.WriteLine($"unknown option {args[i]}; use --no-split, --plugin PATH, --config DIR, --frames N");
            return 2;
    }
}
string dir = AppContext.BaseDirectory;
var plugins = new List<string>();
if (split) plugins.Add(Path.Combine(dir, "PeakSplitScreen.dll"));
plugins.AddRange(extra);
plugins.Add(Path.Combine(dir, "SplitScreenPlus.dll"));
Chainloader.Start(plugins, configDir ?? Path.Combine(dir, "BepInEx", "config"));
UnityEngine.Host.Frames(frames);
UnityEngine.Host.Quit();
return 0;
