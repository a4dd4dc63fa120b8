// Stand-in for the Unity engine: the animator, holding the triggers set on it (nothing is played).
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Animator : Behaviour
    {
        private HashSet<string> _triggers;
        public void SetTrigger(string name) => (_triggers ??= new HashSet<string>()).Add(name);
        /// <summary>True while the trigger or bool parameter is set.</summary>
        public bool GetBool(string name) => _triggers != null && _triggers.Contains(name);
    }
}
