// Stand-in for the Unity engine (UnityEngine.dll): Animator and Avatar; no controller or avatar is ever loaded here, so nothing plays.
namespace UnityEngine
{
    public enum HumanBodyBones
    {
        Hips = 0,
        LeftUpperLeg = 1,
        RightUpperLeg = 2,
        LeftLowerLeg = 3,
        RightLowerLeg = 4,
        LeftFoot = 5,
        RightFoot = 6,
        Spine = 7,
        Chest = 8,
        Neck = 9,
        Head = 10,
        LeftShoulder = 11,
        RightShoulder = 12,
        LeftUpperArm = 13,
        RightUpperArm = 14,
        LeftLowerArm = 15,
        RightLowerArm = 16,
        LeftHand = 17,
        RightHand = 18,
        LeftToes = 19,
        RightToes = 20,
        LeftEye = 21,
        RightEye = 22,
        Jaw = 23,
        UpperChest = 54,
        LastBone = 55
    }

    public class RuntimeAnimatorController : Object
    {
    }

    public class Avatar : Object
    {
        public bool isHuman { get; set; }
    }

    public class AnimatorControllerParameter
    {
        public string name { get; set; }
    }

    public class Animator : Behaviour
    {
        public float speed { get; set; } = 1f;
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public Avatar avatar { get; set; }
        public bool isHuman => avatar != null && avatar.isHuman;

        /// <summary>The controller's parameters: none without a controller.</summary>
        public AnimatorControllerParameter[] parameters => new AnimatorControllerParameter[0];

        public void SetBool(string name, bool value)
        {
        }

        public void SetTrigger(string name)
        {
        }

        /// <summary>No humanoid avatar maps bones here.</summary>
        public Transform GetBoneTransform(HumanBodyBones humanBoneId) => null;
    }
}
