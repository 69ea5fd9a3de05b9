// The host's part, as the mod loader and the game would do it: start the plugin, run frames
// until its loading is done, and spawn bugs before and after.
using System;
using System.Linq;
using System.Threading;
using RedactedLootBug;
using UnityEngine;

RedactedLootBugPlugin plugin = new RedactedLootBugPlugin();
plugin.Awake();

AudioClip original = AudioClip.Create("original_chitter", 4410, 1, 44100, false);
HoarderBugAI early = new HoarderBugAI { chitterSFX = new[] { original } };
early.Start();

while (MonoBehaviour.RunFrame())
    Thread.Sleep(16);

HoarderBugAI late = new HoarderBugAI { chitterSFX = new[] { original } };
late.Start();
late.DetectAndLookAtPlayers();

Print("Bug spawned before loading", early);
Print("Bug spawned after loading", late);

static void Print(string label, HoarderBugAI bug)
{
    Console.WriteLine(label + ": " + string.Join(", ", bug.chitterSFX.Select(clip => clip.name + " (" + clip.samples + " frames)")));
}
