// Stand-in for the Unity engine's web request loader: only the members that the plugin calls.
// It reads file: URIs off the calling thread and decodes OGG Vorbis with the NVorbis package.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using NVorbis;

namespace UnityEngine.Networking
{
    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
        {
            return new UnityWebRequest(uri);
        }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress,
            Success,
            ConnectionError
        }

        readonly string _uri;
        internal byte[] Data;

        internal UnityWebRequest(string uri)
        {
            _uri = uri;
        }

        // Seconds; the stand-in reads local files only, so nothing waits on it.
        public int timeout { get; set; }

        public Result result { get; private set; }

        public string error { get; private set; }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            return new UnityWebRequestAsyncOperation(Task.Run(Load));
        }

        void Load()
        {
            try
            {
                Data = File.ReadAllBytes(new Uri(_uri).LocalPath);
                result = Result.Success;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                result = Result.ConnectionError;
            }
        }

        public void Dispose()
        {
            Data = null;
        }
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation(Task work) : base(work)
        {
        }
    }

    public static class DownloadHandlerAudioClip
    {
        /// <summary>Decodes the downloaded OGG Vorbis data into a loaded clip; throws on anything else.</summary>
        public static AudioClip GetContent(UnityWebRequest www)
        {
            using (VorbisReader reader = new VorbisReader(new MemoryStream(www.Data), true))
            {
                List<float> samples = new List<float>();
                float[] buffer = new float[4096 * reader.Channels];
                int read;
                while ((read = reader.ReadSamples(buffer, 0, buffer.Length)) > 0)
                    samples.AddRange(new ArraySegment<float>(buffer, 0, read));
                AudioClip clip = AudioClip.Create("", samples.Count / reader.Channels, reader.Channels, reader.SampleRate, false);
                clip.SetData(samples.ToArray(), 0);
                return clip;
            }
        }
    }
}
