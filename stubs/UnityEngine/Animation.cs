// Stand-in for the Unity engine: the animator, holding its playback speed and the triggers set on it (nothing is played), and the body's velocity under its current name.
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Animator : Behaviour
    {
        private HashSet<string> _triggers;
        public float speed { get; set; } = 1f;
        public void SetTrigger(string name) => (_triggers ??= new HashSet<string>()).Add(name);
        /// <summary>True while the trigger or bool parameter is set.</summary>
        public bool GetBool(string name) => _triggers != null && _triggers.Contains(name);
    }

    public partial class Rigidbody
    {
        public Vector3 linearVelocity { get => velocity; set => velocity = value; }
    }
}
