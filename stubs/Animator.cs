// Stand-in for Unity's Animator (UnityEngine): the controller's parameters as the bundle lists them,
// set and read by hash or name, triggers that last one frame, a current state picked by the bool
// parameters the bundle maps to states, a humanoid bone map, and each frame the pose of the bones
// under it written back (the clip's pose is the one they had when it woke) before LateUpdate.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public class AnimatorControllerParameter
    {
        public string name;
        public AnimatorControllerParameterType type;
        public int nameHash => Animator.StringToHash(name);
    }

    public struct AnimatorStateInfo
    {
        internal int stateHash;
        public float normalizedTime;
        public bool IsName(string name) => Animator.StringToHash(name) == stateHash;
    }

    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, LeftFoot, RightFoot, Spine, Chest, UpperChest, Head,
        LeftUpperArm, RightUpperArm, LeftHand, RightHand
    }

    public class Animator : Behaviour
    {
        /// <summary>The controller's parameters, "Name:Type" separated by commas.</summary>
        public string controllerParameters = "";
        /// <summary>Bool parameters that put the controller in a state, "Parameter>State" separated by commas,
        /// the first one set winning; otherwise the state is "Idle". Each state's clip lasts a second.</summary>
        public string controllerStates = "";
        private readonly Dictionary<int, float> values = new Dictionary<int, float>();
        private readonly HashSet<int> triggers = new HashSet<int>();
        private readonly Dictionary<HumanBodyBones, Transform> bones = new Dictionary<HumanBodyBones, Transform>();
        private AnimatorControllerParameter[] defined;
        private (Transform bone, Vector3 position, Quaternion rotation)[] pose;
        private int state;
        private float stateSince;

        public static int StringToHash(string name)
        {
            unchecked
            {
                int h = (int)2166136261;
                foreach (char c in name) h = (h ^ c) * 16777619;
                return h;
            }
        }

        public AnimatorControllerParameter[] parameters => defined ??= controllerParameters
            .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Split(':'))
            .Select(p => new AnimatorControllerParameter { name = p[0].Trim(), type = (AnimatorControllerParameterType)Enum.Parse(typeof(AnimatorControllerParameterType), p[1].Trim()) })
            .ToArray();

        private void Set(int hash, float value)
        {
            if (parameters.All(p => p.nameHash != hash))
            {
                Debug.LogWarning($"Parameter '{hash}' does not exist on {name}.");
                return;
            }
            values[hash] = value;
        }

        private float Get(int hash) => values.TryGetValue(hash, out float v) ? v : 0f;

        public void SetFloat(int id, float value) => Set(id, value);
        public void SetBool(int id, bool value) => Set(id, value ? 1f : 0f);
        public void SetInteger(string name, int value) => Set(StringToHash(name), value);
        public void SetTrigger(int id)
        {
            Set(id, 1f);
            triggers.Add(id);
        }
        public bool GetBool(int id) => Get(id) != 0f;
        public int GetInteger(string name) => (int)Get(StringToHash(name));

        private int CurrentState()
        {
            foreach (string[] pair in controllerStates.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Split('>')))
                if (GetBool(StringToHash(pair[0].Trim()))) return StringToHash(pair[1].Trim());
            return StringToHash("Idle");
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) =>
            new AnimatorStateInfo { stateHash = state, normalizedTime = Time.time - stateSince };

        private void Awake() =>
            pose = GetComponentsInChildren<Transform>(true).Where(t => t != transform).Select(t => (t, t.localPosition, t.localRotation)).ToArray();

        private void Update()
        {
            foreach (var (bone, position, rotation) in pose)
            {
                bone.localPosition = position;
                bone.localRotation = rotation;
            }
            int now = CurrentState();
            if (now != state)
            {
                state = now;
                stateSince = Time.time;
            }
        }

        private void LateUpdate()
        {
            // a trigger is consumed by the frame's transition
            foreach (int t in triggers) values[t] = 0f;
            triggers.Clear();
        }

        public bool isHuman => bones.Count > 0;
        public Transform GetBoneTransform(HumanBodyBones bone) => bones.TryGetValue(bone, out Transform t) ? t : null;
        /// <summary>The avatar's mapping of a humanoid bone, as an imported rig would define it.</summary>
        public void MapBone(HumanBodyBones bone, Transform t) => bones[bone] = t;
    }
}
