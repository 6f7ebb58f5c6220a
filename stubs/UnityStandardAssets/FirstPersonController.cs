// Stand-in for Unity Standard Assets' FirstPersonController (as the game ships it): the camera jolt it is asked for.
using System;
using UnityEngine;

namespace UnityStandardAssets.Characters.FirstPerson
{
    public class FirstPersonController : MonoBehaviour
    {
        public FirstPersonController() { }
        public FirstPersonController(IntPtr pointer) : base(pointer) { }

        public bool enableMovement = true, enableLook = true;

        // The last jolt asked for: its direction, strength and speed.
        public Vector3 joltDirection { get; private set; }
        public float joltAmplitude { get; private set; }
        public float joltSpeed { get; private set; }

        public void JoltCamera(Vector3 direction, float amplitude, float speed)
        {
            joltDirection = direction; joltAmplitude = amplitude; joltSpeed = speed;
        }
    }
}
