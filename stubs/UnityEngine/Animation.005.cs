// Stand-in for the Unity engine: the animator's playback speed and the body's velocity under its current name.
namespace UnityEngine
{
    public partial class Animator : Behaviour
    {
        public float speed { get; set; } = 1f;
    }

    public partial class Rigidbody
    {
        public Vector3 linearVelocity { get => velocity; set => velocity = value; }
    }
}
