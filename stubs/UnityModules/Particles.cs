// Stand-in for UnityEngine's ParticleSystem: no particles exist, and nothing reads a system's
// state, so Play and the main module's settings keep none.
namespace UnityEngine
{
    public class ParticleSystem : Component
    {
        public struct MainModule
        {
            public bool loop { set { } }
        }

        public MainModule main => new MainModule();

        public void Play(bool withChildren = true)
        {
        }
    }

    public class ParticleSystemRenderer : Renderer
    {
    }
}
