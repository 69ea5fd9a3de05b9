/*
 * Loads custom chatter clips from an Audio/Chatter folder next to the plugin and swaps them into
 * the chatter clip array of each HoarderBugAI object. Awake resolves the game type, its clip field
 * and two methods by reflection, then decodes WAV files at once through PcmWaveReader and
 * publishes them. If any OGG files exist, a coroutine loads them through UnityWebRequest and
 * publishes again. PublishClips copies the owned list into a static array, installs Harmony
 * prefixes on its first non-empty run, and writes the array into every bug already in the scene.
 * After that, the prefixes write it into bugs at Start and before detection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Networking;

namespace RedactedLootBug
{
    /// <summary>
    /// Holds interleaved samples scaled to [-1, 1); Samples has Frames * Channels entries, since
    /// the reader sizes it as dataBytes / 2 and dataBytes = Frames * Channels * 2.
    /// </summary>
    internal sealed class PcmWaveData
    {
        public readonly float[] Samples;
        public readonly int Channels;
        public readonly int SampleRate;
        public readonly int Frames;

        internal PcmWaveData(float[] samples, int channels, int sampleRate, int frames)
        {
            Samples = samples;
            Channels = channels;
            SampleRate = sampleRate;
            Frames = frames;
        }
    }

    internal static class PcmWaveReader
    {
        /// <summary>
        /// Walks the RIFF chunk list, keeps only the format and data chunks, and converts the data
        /// to floats after both are found, so the data chunk may come before the format chunk.
        /// </summary>
        internal static PcmWaveData Read(byte[] bytes)
        {
            if (bytes == null) throw new ArgumentNullException("bytes");
            if (bytes.Length < 12 || !HasId(bytes, 0, "RIFF") || !HasId(bytes, 8, "WAVE"))
                throw Invalid("Expected a RIFF/WAVE file.");

            // The RIFF size counts from after its own field, so the end is 8 plus that size; bytes
            // past this end are ignored.
            long fileEnd = 8L + U32(bytes, 4);
            if (fileEnd < 12 || fileEnd > bytes.Length) throw Invalid("The RIFF length exceeds the available file data.");

            int channels = 0, sampleRate = 0, blockAlign = 0, dataOffset = -1, dataBytes = 0;
            bool hasFormat = false;
            long chunkStart = 12;
            while (chunkStart < fileEnd)
            {
                // Chunk parsing needs 8 bytes for the id and size before it can read anything.
                if (fileEnd - chunkStart < 8) throw Invalid("A WAV chunk header is truncated.");

                // Cast fits because chunkStart < fileEnd <= bytes.Length.
                int chunkOffset = (int)chunkStart;
                uint size = U32(bytes, chunkOffset + 4);
                long payload = chunkStart + 8;
                // Odd-sized chunks carry one pad byte; e.g. a 3-byte chunk at 12 has its payload
                // at 20 and the next chunk at 24.
                long paddedEnd = payload + size + (size & 1u);
                // Sums are done in long, so a size near uint.MaxValue cannot wrap around and pass
                // the bounds check.
                if (payload + size > fileEnd || paddedEnd > fileEnd) throw Invalid("A WAV chunk or its padding exceeds the RIFF bounds.");

                if (HasId(bytes, chunkOffset, "fmt "))
                {
                    if (hasFormat) throw Invalid("Multiple WAV format chunks are not supported.");
                    if (size < 16) throw Invalid("The WAV format chunk is truncated.");
                    int f = (int)payload;
                    int format = U16(bytes, f);
                    channels = U16(bytes, f + 2);
                    uint rate = U32(bytes, f + 4);
                    uint byteRate = U32(bytes, f + 8);
                    blockAlign = U16(bytes, f + 12);
                    int bits = U16(bytes, f + 14);
                    // Only format tag 1 (integer PCM) with 16 bits per sample is accepted; the
                    // conversion below relies on 2-byte samples.
                    if (format != 1 || bits != 16) throw Invalid("Only uncompressed signed 16-bit PCM WAV audio is supported.");
                    if (channels == 0 || rate == 0 || rate > int.MaxValue) throw Invalid("The WAV channel count or sample rate is invalid.");
                    // Header fields must agree; e.g. stereo 44100 Hz needs blockAlign 4 and
                    // byteRate 176400.
                    if (blockAlign != channels * sizeof(short) || (long)rate * blockAlign != byteRate)
                        throw Invalid("The WAV block alignment or byte rate is invalid.");
                    sampleRate = (int)rate;
                    hasFormat = true;
                }
                else if (HasId(bytes, chunkOffset, "data"))
                {
                    if (dataOffset >= 0) throw Invalid("Multiple WAV data chunks are not supported.");
                    dataOffset = (int)payload;
                    // Cast fits because the size has already been checked against fileEnd, which
                    // is at most bytes.Length.
                    dataBytes = (int)size;
                }

                chunkStart = paddedEnd;
            }

            if (!hasFormat || dataOffset < 0) throw Invalid("The WAV requires format and data chunks.");
            // blockAlign is nonzero here because the format chunk rejected zero channels, so the
            // modulo cannot divide by zero.
            if (dataBytes == 0 || dataBytes % blockAlign != 0) throw Invalid("The WAV data is empty or does not contain complete sample frames.");

            float[] samples = new float[dataBytes / 2];
            for (int i = 0, offset = dataOffset; i < samples.Length; i++, offset += 2)
                samples[i] = (short)U16(bytes, offset) / 32768f;
            return new PcmWaveData(samples, channels, sampleRate, dataBytes / blockAlign);
        }

        static bool HasId(byte[] bytes, int offset, string id)
        {
            // Compares the four bytes with the ASCII characters of the chunk id.
            return bytes[offset] == id[0] && bytes[offset + 1] == id[1] && bytes[offset + 2] == id[2] && bytes[offset + 3] == id[3];
        }

        static int U16(byte[] bytes, int offset)
        {
            // Little-endian: the low byte comes first.
            return bytes[offset] | (bytes[offset + 1] << 8);
        }

        static uint U32(byte[] bytes, int offset)
        {
            // Little-endian; the cast back to uint keeps the top bit, so sizes above int.MaxValue
            // stay positive.
            return (uint)(bytes[offset] | (bytes[offset + 1] << 8) | (bytes[offset + 2] << 16) | (bytes[offset + 3] << 24));
        }

        static InvalidDataException Invalid(string message)
        {
            return new InvalidDataException(message);
        }
    }

    /// <summary>
    /// Replaces only the Hoarding Bug's normal chatter clips.
    /// It leaves the search detection, target selection,
    /// panic, attack, voice, animation, and hit sounds unchanged.
    /// </summary>
    [BepInPlugin(PluginGuid, "Redacted Loot Bug", "1.0.2")]
    public sealed class RedactedLootBugPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "fenmerix.redactedlootbug";

        /// <summary>
        /// Static so the static Harmony prefixes can log.
        /// </summary>
        static ManualLogSource _log;
        // Clips loaded from the chatter folder. They are kept for the whole
        // session so that bugs spawned later still find them.
        readonly List<AudioClip> _ownedClips = new List<AudioClip>();
        /// <summary>
        /// Starts empty so ApplyChatter does nothing until a publish happens; each publish swaps in
        /// a whole new array.
        /// </summary>
        static AudioClip[] _chatterClips = Array.Empty<AudioClip>();
        Harmony _harmony;
        Type _bugType;
        /// <summary>
        /// Static because ApplyChatter runs from the static prefixes.
        /// </summary>
        static FieldInfo _chitterField;
        MethodInfo _startMethod, _detectMethod;
        /// <summary>
        /// Each flag limits its message to one log entry per session.
        /// </summary>
        static bool _reportedApplyError, _reportedApplySuccess;

        public void Awake()
        {
            _log = Logger;
            Logger.LogInfo("Initializing Redacted Loot Bug 1.0.2.");
            try
            {
                _bugType = AccessTools.TypeByName("HoarderBugAI");
                _chitterField = _bugType == null ? null : AccessTools.Field(_bugType, "chitterSFX");
                _startMethod = _bugType == null ? null : AccessTools.DeclaredMethod(_bugType, "Start", Type.EmptyTypes);
                _detectMethod = _bugType == null ? null : AccessTools.DeclaredMethod(_bugType, "DetectAndLookAtPlayers", Type.EmptyTypes);
                // Checking the field type guarantees the AudioClip[] cast in ApplyChatter; if any
                // piece is missing, no files are read and nothing is patched.
                if (_chitterField == null || _chitterField.FieldType != typeof(AudioClip[]) ||
                    _startMethod == null || _detectMethod == null)
                {
                    Logger.LogError("Hoarding Bug chatter methods/field were not found. Sound replacement is disabled; check game compatibility.");
                    return;
                }

                string chatterDirectory = Path.Combine(Path.GetDirectoryName(Info.Location), "Audio", "Chatter");
                // Creates the folder if it does not exist, so a fresh install shows where clips
                // go.
                Directory.CreateDirectory(chatterDirectory);
                Logger.LogInfo("Reading chatter from: " + chatterDirectory);
                // Case-insensitive sorting gives a stable clip order in the published array.
                string[] files = Directory.GetFiles(chatterDirectory).OrderBy(path => path, StringComparer.OrdinalIgnoreCase).ToArray();
                foreach (string path in files.Where(IsWave)) LoadPcmWave(path);
                // Returns without patching if no WAV loaded, so patching can wait for the OGG
                // pass.
                PublishClips();

                string[] oggFiles = files.Where(path => string.Equals(Path.GetExtension(path), ".ogg", StringComparison.OrdinalIgnoreCase)).ToArray();
                // When OGGs exist, the empty-clip warning is left to the coroutine, which knows
                // the final count.
                if (oggFiles.Length > 0)
                {
                    StartCoroutine(LoadOgg(oggFiles));
                }
                else if (_chatterClips.Length == 0)
                {
                    Logger.LogWarning("No valid chatter clips found. Original game chatter is preserved.");
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("Could not initialize Redacted Loot Bug: " + ex);
            }
        }

        static bool IsWave(string path)
        {
            string extension = Path.GetExtension(path);
            return string.Equals(extension, ".wav", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(extension, ".wave", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A bad file is logged and skipped, and the clip is destroyed if it was already created,
        /// so one failure does not stop the others.
        /// </summary>
        void LoadPcmWave(string path)
        {
            AudioClip clip = null;
            try
            {
                PcmWaveData wave = PcmWaveReader.Read(File.ReadAllBytes(path));
                clip = AudioClip.Create("RedactedLootBug_" + Path.GetFileNameWithoutExtension(path),
                    wave.Frames, wave.Channels, wave.SampleRate, false);
                if (clip == null || !clip.SetData(wave.Samples, 0))
                    throw new InvalidDataException("Unity could not populate the audio clip.");
                if (clip.loadState != AudioDataLoadState.Loaded)
                    throw new InvalidDataException("Unity audio clip is not ready: " + clip.loadState);

                // HideAndDontSave keeps the clip out of scene saving and out of unused-asset
                // unloading, so it survives for the session.
                clip.hideFlags |= HideFlags.HideAndDontSave;
                _ownedClips.Add(clip);
                Logger.LogInfo("Decoded " + Path.GetFileName(path) + ": " + wave.Frames + " frames, " + wave.Channels + " channels, " + wave.SampleRate + " Hz, state=" + clip.loadState + ".");
            }
            catch (Exception ex)
            {
                if (clip != null) Destroy(clip);
                Logger.LogError("Could not load " + Path.GetFileName(path) + ": " + ex);
            }
        }

        /// <summary>
        /// Loads files one at a time, waiting on each request before the next, and publishes once
        /// at the end.
        /// </summary>
        IEnumerator LoadOgg(string[] files)
        {
            foreach (string path in files)
            {
                UnityWebRequest request = null;
                UnityWebRequestAsyncOperation operation;
                try
                {
                    // Turns the full path into a file URI so the web request reads the local file.
                    request = UnityWebRequestMultimedia.GetAudioClip(new Uri(Path.GetFullPath(path)).AbsoluteUri, AudioType.OGGVORBIS);
                    // Timeout is in seconds.
                    request.timeout = 30;
                    operation = request.SendWebRequest();
                }
                catch (Exception ex)
                {
                    // The using block has not started yet, so a request that fails during setup is
                    // disposed here.
                    if (request != null) request.Dispose();
                    Logger.LogWarning("Could not open " + Path.GetFileName(path) + ": " + ex.Message);
                    continue;
                }

                // Yielding inside using keeps the request alive across frames; continue still
                // disposes it.
                using (request)
                {
                    yield return operation;
                    if (request.result != UnityWebRequest.Result.Success)
                    {
                        Logger.LogWarning("Could not load " + Path.GetFileName(path) + ": " + request.error);
                        continue;
                    }

                    AudioClip clip;
                    try { clip = DownloadHandlerAudioClip.GetContent(request); }
                    catch (Exception ex)
                    {
                        Logger.LogWarning("Could not decode " + Path.GetFileName(path) + ": " + ex.Message);
                        continue;
                    }
                    // Zero-length or unloaded clips are rejected and destroyed rather than
                    // published.
                    if (clip == null || clip.samples <= 0 || clip.loadState != AudioDataLoadState.Loaded)
                    {
                        if (clip != null) Destroy(clip);
                        Logger.LogWarning("Skipping empty or unready OGG clip: " + Path.GetFileName(path));
                        continue;
                    }

                    clip.name = "RedactedLootBug_" + Path.GetFileNameWithoutExtension(path);
                    clip.hideFlags |= HideFlags.HideAndDontSave;
                    _ownedClips.Add(clip);
                }
                // `using` ran here, after the operation completed and the clip data was read.
                request = null;
            }

            // Copies the whole list, so WAV clips published earlier stay in the new array
            // alongside the OGGs.
            PublishClips();
            if (_chatterClips.Length == 0)
                Logger.LogWarning("No valid chatter clips found. Original game chatter is preserved.");
        }

        void PublishClips()
        {
            if (_ownedClips.Count == 0)
                return;

            // Publish a fresh array so bugs never hold the list that is still growing.
            _chatterClips = _ownedClips.ToArray();

            // Patches are installed once; later publishes only replace the array and rescan.
            if (_harmony == null)
            {
                _harmony = new Harmony(PluginGuid);

                // Run first so the original Start works with our clips.
                HarmonyMethod start = new HarmonyMethod(typeof(RedactedLootBugPlugin),
                    nameof(HoarderStartPrefix));
                start.priority = Priority.First;
                _harmony.Patch(_startMethod, prefix: start);

                // Also apply before the original chatter detection, so bugs that
                // started before late-loaded clips were published get them too.
                HarmonyMethod detect = new HarmonyMethod(typeof(RedactedLootBugPlugin),
                    nameof(HoarderDetectPrefix));
                // Last priority makes this assignment run after other prefixes on the method.
                detect.priority = Priority.Last;
                _harmony.Patch(_detectMethod, prefix: detect);
                Logger.LogInfo("Patched " + _bugType.Assembly.GetName().Name + ": HoarderBugAI.Start and DetectAndLookAtPlayers.");
            }

            // Bugs that already ran Start would otherwise wait until their next detection call.
            foreach (UnityEngine.Object bug in FindObjectsOfType(_bugType))
                ApplyChatter(bug, "existing bug scan");

            Logger.LogInfo("Loaded " + _chatterClips.Length + " chatter clip(s). Only normal Hoarding Bug chatter is replaced.");
        }

        /// <summary>
        /// Harmony fills __instance by parameter name; typing it as object avoids a compile-time
        /// reference to the game type.
        /// </summary>
        static void HoarderStartPrefix(object __instance)
        {
            ApplyChatter(__instance, "Start prefix");
        }

        static void HoarderDetectPrefix(object __instance)
        {
            ApplyChatter(__instance, "chatter detection prefix");
        }

        static void ApplyChatter(object bug, string reason)
        {
            // Skips work until a non-empty publish has happened.
            if (bug == null || _chatterClips.Length == 0) return;
            try
            {
                var current = (AudioClip[])_chitterField.GetValue(bug);
                // Reference comparison skips a redundant write on each detection call; after a
                // republish the new array differs, so the bug gets it.
                if (current != _chatterClips)
                    _chitterField.SetValue(bug, _chatterClips);
                if (!_reportedApplySuccess)
                {
                    _reportedApplySuccess = true;
                    _log.LogInfo("Applied custom chatter to a Hoarding Bug (" + reason + "); first clip=" + _chatterClips[0].name +
                        ", state=" + _chatterClips[0].loadState + ".");
                }
            }
            catch (Exception ex)
            {
                // Only the first failure is logged, since detection may fail again on every call.
                if (!_reportedApplyError)
                {
                    _reportedApplyError = true;
                    _log.LogError("Could not replace Hoarding Bug chatter: " + ex);
                }
            }
        }
    }
}
