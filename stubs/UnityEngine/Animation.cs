// Stand-in for Unity's Animator: keeps the parameters its controller declares (set from the
// placeholder bundle) and the values set on them, and its speed. It plays nothing, so no state or
// clip is ever current.
using System.Collections.Generic;

namespace UnityEngine
{
    public class AnimationClip : Object { }

    public struct AnimatorClipInfo { public AnimationClip clip; }

    public struct AnimatorStateInfo
    {
        public float normalizedTime;
        public int fullPathHash;
        public bool IsName(string name) => false;
    }

    public class AnimatorControllerParameter { public string name = ""; }

    public class Animator : Behaviour
    {
        public float speed { get; set; } = 1f;
        public AnimatorControllerParameter[] parameters { get; set; } = new AnimatorControllerParameter[0];
        /// <summary>Every value set, by parameter name; a trigger is stored as true.</summary>
        public readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public void SetTrigger(string name) => values[name] = true;
        public void SetBool(string name, bool value) => values[name] = value;
        public void SetFloat(string name, float value) => values[name] = value;
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => new AnimatorStateInfo();
        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex) => new AnimatorClipInfo[0];
    }
}
