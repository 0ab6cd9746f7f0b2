// Stand-in for UnityEngine's ParticleSystem: plays from Play until Stop, or for its duration of
// Time.time when it does not loop. No particles exist.
using System;

namespace UnityEngine
{
    public class ParticleSystem : Component
    {
        bool looping = true;
        float length = 5f;
        [NonSerialized] bool playing;
        [NonSerialized] float startedAt;

        // Like Unity's, a view on the system: its setters write back to it.
        public struct MainModule
        {
            readonly ParticleSystem ps;
            internal MainModule(ParticleSystem ps) { this.ps = ps; }
            public bool loop { get => ps.looping; set => ps.looping = value; }
            public float duration { get => ps.length; set => ps.length = value; }
        }

        public MainModule main => new MainModule(this);

        public bool isPlaying => playing && (looping || Time.time - startedAt < length);

        public void Play(bool withChildren = true)
        {
            foreach (ParticleSystem ps in withChildren ? GetComponentsInChildren<ParticleSystem>() : new[] { this })
            {
                ps.playing = true;
                ps.startedAt = Time.time;
            }
        }

        public void Stop(bool withChildren = true)
        {
            foreach (ParticleSystem ps in withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this })
                ps.playing = false;
        }
    }

    public class ParticleSystemRenderer : Renderer
    {
    }
}
