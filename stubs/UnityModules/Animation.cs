// Stand-in for UnityEngine's Animator, RuntimeAnimatorController and AnimationClip: a controller
// holds clips; clips have no curves, so sampling one changes nothing.
namespace UnityEngine
{
    public class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController;
    }

    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips = new AnimationClip[0];
    }

    public class AnimationClip : Object
    {
        public float length;

        public void SampleAnimation(GameObject go, float time) { }
    }
}
