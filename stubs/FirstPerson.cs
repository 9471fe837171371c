// Stand-in for the separate first-person camera plug-in that src finds by reflection
// (AskaFirstPerson.FirstPersonBehaviour): only the fields and LateUpdate that src reflects on.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace AskaFirstPerson
{
    public class FirstPersonBehaviour : MonoBehaviour
    {
        public FirstPersonBehaviour() { }
        public FirstPersonBehaviour(nint pointer) : base(pointer) { }
        public static bool IsFirstPerson;
        // Public, so the host can set the head and tests can read the smoothing state.
        public Transform _headBone;
        public Vector3 _stableBasePos;
        public Vector3 _smoothVelocity;

        /// <summary>In first person, the camera (this object) sits at the head bone.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LateUpdate()
        {
            if (!IsFirstPerson || _headBone == null) return;
            _stableBasePos = _headBone.position;
            transform.position = _stableBasePos;
        }
    }
}
