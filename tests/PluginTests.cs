using System;
using System.IO;
using System.Linq;
using System.Threading;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace RedactedLootBug.Tests
{
    public class PluginTests
    {
        // Harmony's patches and the plugin's static clips last for the whole process, so one
        // test walks the stages in the order a user would: no clips, then WAV, then OGG.
        [Fact]
        public void ReplacesChatterWithTheFilesInTheChatterFolder()
        {
            string chatter = Path.Combine(Path.GetDirectoryName(typeof(RedactedLootBugPlugin).Assembly.Location), "Audio", "Chatter");
            if (Directory.Exists(chatter))
                Directory.Delete(chatter, true);
            TextWriter console = Console.Out;
            StringWriter log = new StringWriter();
            Console.SetOut(log);
            try
            {
                AudioClip original = AudioClip.Create("original", 10, 1, 8000, false);

                // No clips: the folder is made, the game's own chatter stays and nothing is patched.
                Start();
                HoarderBugAI first = Spawn(original);
                Assert.True(Directory.Exists(chatter));
                Assert.Contains("Reading chatter from: " + chatter, log.ToString());
                Assert.Contains("No valid chatter clips found", log.ToString());
                Assert.Same(original, Assert.Single(first.chitterSFX));
                Assert.False(Harmony.HasAnyPatches(RedactedLootBugPlugin.PluginGuid));

                // WAV: good files in name order, the bad one skipped, the bug already there updated.
                Wav.Write(Path.Combine(chatter, "b.wav"), 2, 8000, 1, 2);
                Wav.Write(Path.Combine(chatter, "a.wave"), 1, 8000, 3);
                File.WriteAllBytes(Path.Combine(chatter, "c_bad.wav"), Wav.Riff(Wav.Format(1, 8000, bits: 8), Wav.Data(1)));
                Start();
                string[] wavNames = { "RedactedLootBug_a", "RedactedLootBug_b" };
                Assert.Equal(wavNames, Names(first));
                Assert.Equal(wavNames, Names(Spawn(original)));
                Assert.Contains("Could not load c_bad.wav", log.ToString());

                // The detection prefix hands the clips to a bug whose chatter was set after Start.
                first.chitterSFX = new[] { original };
                first.DetectAndLookAtPlayers();
                Assert.Equal(wavNames, Names(first));

                // OGG: loaded over later frames, then handed to bugs spawned before and after.
                File.Copy(Path.Combine(AppContext.BaseDirectory, "data", "chatter.ogg"), Path.Combine(chatter, "d_song.ogg"));
                File.WriteAllText(Path.Combine(chatter, "e_bad.ogg"), "not vorbis");
                Start();
                HoarderBugAI early = Spawn(original);
                Assert.Equal(wavNames, Names(early));
                Assert.True(SpinWait.SpinUntil(() => !MonoBehaviour.RunFrame(), TimeSpan.FromSeconds(10)));
                string[] allNames = { "RedactedLootBug_a", "RedactedLootBug_b", "RedactedLootBug_d_song" };
                Assert.Equal(allNames, Names(early));
                Assert.Equal(allNames, Names(Spawn(original)));
                Assert.Equal(2205, early.chitterSFX[2].samples);
                Assert.Contains("Could not decode e_bad.ogg", log.ToString());
            }
            finally
            {
                Console.SetOut(console);
            }
        }

        static void Start()
        {
            new RedactedLootBugPlugin().Awake();
        }

        static HoarderBugAI Spawn(AudioClip original)
        {
            HoarderBugAI bug = new HoarderBugAI { chitterSFX = new[] { original } };
            bug.Start();
            return bug;
        }

        static string[] Names(HoarderBugAI bug)
        {
            return bug.chitterSFX.Select(clip => clip.name).ToArray();
        }
    }
}
