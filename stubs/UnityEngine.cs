// Stand-in for the Unity engine: only the members that the plugin and the host call. The
// host runs frames itself through MonoBehaviour.RunFrame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideAndDontSave = 1
    }

    public enum AudioDataLoadState
    {
        Unloaded,
        Loaded
    }

    public enum AudioType
    {
        OGGVORBIS
    }

    public class Object
    {
        // Every object that exists and has not been destroyed, as the engine's scene would hold it.
        static readonly List<Object> _live = new List<Object>();

        protected Object()
        {
            _live.Add(this);
        }

        public string name { get; set; }

        public HideFlags hideFlags { get; set; }

        public static void Destroy(Object obj)
        {
            _live.Remove(obj);
        }

        public static Object[] FindObjectsOfType(Type type)
        {
            return _live.Where(type.IsInstanceOfType).ToArray();
        }
    }

    public class MonoBehaviour : Object
    {
        static readonly List<IEnumerator> _coroutines = new List<IEnumerator>();

        public void StartCoroutine(IEnumerator routine)
        {
            // The routine runs to its first yield at once, as in the engine.
            if (routine.MoveNext())
                _coroutines.Add(routine);
        }

        /// <summary>
        /// Runs one frame: each coroutine takes one more step, unless it waits on an operation
        /// that is not done. Returns whether any coroutine is still running.
        /// </summary>
        public static bool RunFrame()
        {
            foreach (IEnumerator routine in _coroutines.ToArray())
            {
                AsyncOperation operation = routine.Current as AsyncOperation;
                if (operation != null && !operation.isDone)
                    continue;
                if (!routine.MoveNext())
                    _coroutines.Remove(routine);
            }
            return _coroutines.Count > 0;
        }
    }

    public class AsyncOperation
    {
        readonly Task _work;

        internal AsyncOperation(Task work)
        {
            _work = work;
        }

        public bool isDone
        {
            get { return _work.IsCompleted; }
        }
    }

    public sealed class AudioClip : Object
    {
        float[] _data;
        int _channels;

        AudioClip()
        {
        }

        // Length in frames: samples per channel.
        public int samples { get; private set; }

        public AudioDataLoadState loadState { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip
            {
                name = name,
                samples = lengthSamples,
                _channels = channels,
                _data = new float[lengthSamples * channels],
                loadState = AudioDataLoadState.Loaded
            };
        }

        /// <summary>Stores interleaved samples from the frame offsetSamples on; false when they don't fit.</summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            long start = (long)offsetSamples * _channels;
            if (data == null || offsetSamples < 0 || start + data.Length > _data.Length)
                return false;
            Array.Copy(data, 0, _data, start, data.Length);
            return true;
        }
    }
}
