/*
 * Drives a skinned character's pose each frame from a mood. Initialize caches the bones, the leg
 * geometry and four clips. Pose(time) then samples the clip for the wanted mood and cross-fades
 * from the rotations held at the last mood change. It also applies the Triste tweaks, the
 * arm-volume blend shapes, foot planting and blinking. Pose returns at once until Initialize has
 * set body, and Restart makes the next Pose behave like the first call.
 */
using UnityEngine;

public sealed class StudyHoneybearMotion : MonoBehaviour
{
    public enum Mood { Normal, Feliz, Triste, Acenar }
    public Mood Emotion { get; set; }
    public float Blink { get; private set; }
    private Vector3 pelvisRest;
    private Transform[] legBones;
    private Vector3[] plantedFeet;
    private float[] legLengths;
    /// <summary>
    /// Starts outside the enum's values so the first Pose always counts as a mood change and
    /// snapshots the current rotations.
    /// </summary>
    private Mood current = (Mood)(-1);
    private AnimationClip normal, happy, sad, wave;
    private Material material;
    private SkinnedMeshRenderer body;
    private Transform[] bones;
    private Quaternion[] previous;
    /// <summary>
    /// A negative last means there is no previous frame; transition runs from 0 to 1 during a
    /// cross-fade; start is the time the current clip began.
    /// </summary>
    private float last = -1f, transition, start;

    public void Initialize(Material coat)
    {
        material = coat;
        body = GetComponent<SkinnedMeshRenderer>();
        bones = GetComponentsInChildren<Transform>();
        previous = new Quaternion[bones.Length];
        // Rest offset of body.bones[1]; PlantFeet restores it before each pass so lowering never
        // accumulates from frame to frame.
        pelvisRest = body.bones[1].localPosition;
        legBones = new Transform[6];
        plantedFeet = new Vector3[2];
        legLengths = new float[4];
        string[] names = { "LeftThigh", "LeftShin", "LeftFoot", "RightThigh", "RightShin", "RightFoot" };
        // Each leg bone is found by exact name; a missing name leaves a null slot, which later
        // loops skip.
        for (int i = 0; i < names.Length; i++)
            foreach (var bone in bones)
                if (bone.name == names[i])
                    legBones[i] = bone;
        for (int leg = 0; leg < 2; leg++)
        {
            int index = leg * 3;
            if (!legBones[index] || !legBones[index + 1] || !legBones[index + 2])
                continue;
            // Feet are stored in this object's local space so they stay where they started
            // relative to the character; segment lengths are measured from the pose at this
            // moment.
            plantedFeet[leg] = transform.InverseTransformPoint(legBones[index + 2].position);
            legLengths[leg * 2] = Vector3.Distance(legBones[index].position, legBones[index + 1].position);
            legLengths[leg * 2 + 1] = Vector3.Distance(legBones[index + 1].position, legBones[index + 2].position);
        }
        normal = Resources.Load<AnimationClip>("MenuCapybara/Animations/Normal");
        happy = Resources.Load<AnimationClip>("MenuCapybara/Animations/Feliz");
        sad = Resources.Load<AnimationClip>("MenuCapybara/Animations/Triste");
        wave = Resources.Load<AnimationClip>("MenuCapybara/Animations/Acenar");
    }

    public void Restart()
    {
        current = (Mood)(-1);
        last = -1f;
    }

    public void Pose(float time)
    {
        if (!body) return;
        // The first call uses a delta of 1, which pushes transition straight to 1 so the first
        // clip shows without fading; later deltas are capped at 0.1 s so a stall cannot skip most
        // of a fade.
        float delta = last < 0 ? 1f : Mathf.Clamp(time - last, 0f, 0.100f);
        last = time;
        Mood wanted = Emotion;
        // In Normal, the last 2.4 s of every 16 s switch to Acenar; for example, time 30 gives
        // Repeat 14, which is above 13.6.
        if (Emotion == Mood.Normal && Mathf.Repeat(time, 16f) > 13.6f) wanted = Mood.Acenar;
        if (current != wanted)
        {
            current = wanted;
            start = time;
            transition = 0f;
            // The snapshot is taken before sampling, so the blend below starts from the pose shown
            // at the moment of the switch.
            for (int i = 0; i < bones.Length; i++) previous[i] = bones[i].localRotation;
        }
        var clip = wanted switch { Mood.Feliz => happy, Mood.Triste => sad, Mood.Acenar => wave, _ => normal };
        if (clip)
        {
            // Triste plays once and holds its last frame; other clips loop, with the length
            // floored at 0.01 so Repeat gets a positive period.
            float t = wanted == Mood.Triste ? Mathf.Min(time - start, clip.length) : Mathf.Repeat(time - start, Mathf.Max(.01f, clip.length));
            clip.SampleAnimation(gameObject, t);
            // At 60 fps the delta is about 0.0167, adding about 0.052 per frame, so a fade takes
            // about 19 frames (0.32 s); SmoothStep eases both ends.
            transition = Mathf.Min(1f, transition + delta / .32f);
            float blend = Mathf.SmoothStep(0f, 1f, transition);
            // Starts at 1, skipping the first entry, which GetComponentsInChildren returns as this
            // object's own transform.
            for (int i = 1; i < bones.Length; i++)
                bones[i].localRotation = Quaternion.Slerp(previous[i], bones[i].localRotation, blend);
        }
        if (wanted == Mood.Triste)
            body.bones[3].localRotation *= Quaternion.Euler(8f, 0f, -2f);
        if (material)
            material.SetFloat("_Sadness", wanted == Mood.Triste ? 1f : 0f);
        // Order matters: arm volume reads the final arm rotations, and PlantFeet overrides the leg
        // rotations last.
        PreserveArmVolume();
        PlantFeet();
        float interval = Emotion == Mood.Triste ? 3.1f : 4.2f;
        // The instance offset (ID mod 17, times 0.13 s) spreads blinks across characters; the
        // interval follows Emotion, not the Acenar override.
        float cycle = Mathf.Repeat(time + GetInstanceID() % 17 * .13f, interval);
        // The eyes close between 2.65 and 2.735 s into the cycle, stay shut until 2.77 and reopen
        // by 2.89; outside that window Blink is 0.
        Blink = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((cycle - 2.65f) / .085f)) * (1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((cycle - 2.77f) / .120f)));
        body.SetBlendShapeWeight(0, Blink * 100f);
        if (material) material.SetFloat("_Blink", Blink);
    }

    private void PreserveArmVolume()
    {
        // For each arm, two angles are measured: body.bones[2] to the elbow bone, then the elbow
        // bone to the next bone. Each gives lift = 1/cos(angle/2) − 1, with the cosine floored at
        // 0.65 and lift capped at 0.28, so the weight (lift/0.4×100) tops out at 70. For example,
        // 60° gives about 0.155, a weight of about 39, while 90° reaches the cap.
        for (int arm = 0; arm < 2; arm++)
        {
            int elbow = arm == 0 ? 4 : 7;
            string prefix = arm == 0 ? "Left" : "Right";
            for (int part = 0; part < 2; part++)
            {
                float angle = part == 0 ? Quaternion.Angle(body.bones[2].rotation, body.bones[elbow].rotation) : Quaternion.Angle(body.bones[elbow].rotation, body.bones[elbow + 1].rotation);
                float lift = Mathf.Min(0.28f, 1f / Mathf.Max(0.65f, Mathf.Cos(angle * 0.5f * Mathf.Deg2Rad)) - 1f);
                // Blend shapes missing from the mesh return -1 and are skipped.
                int blend = body.sharedMesh.GetBlendShapeIndex(prefix + (part == 0 ? "ShoulderVolume" : "ElbowVolume"));
                if (blend >= 0) body.SetBlendShapeWeight(blend, lift / 0.4f * 100f);
            }
        }
    }

    private void PlantFeet()
    {
        if (legBones == null) return;
        Transform pelvis = body.bones[1];
        pelvis.localPosition = pelvisRest;
        // Lowering is how far the pelvis must drop so each leg can still reach its planted foot;
        // the largest need across the legs wins.
        float lowering = 0f;
        for (int leg = 0; leg < 2; leg++)
        {
            int index = leg * 3;
            if (!legBones[index]) continue;
            Vector3 root = transform.InverseTransformPoint(legBones[index].position);
            Vector3 target = plantedFeet[leg];
            float reach = legLengths[leg * 2] + legLengths[leg * 2 + 1] - 0.001f;
            float flat = root.x - target.x, side = root.z - target.z;
            // This is the height the leg can span at this horizontal offset; if the thigh sits
            // higher than that above the foot, the excess goes into lowering.
            float vertical = Mathf.Sqrt(Mathf.Max(0.001f, reach * reach - flat * flat - side * side));
            lowering = Mathf.Max(lowering, root.y - target.y - vertical);
        }
        // The Max keeps the pelvis from ever rising above rest.
        pelvis.localPosition = pelvisRest - Vector3.up * Mathf.Max(0f, lowering);
        for (int leg = 0; leg < 2; leg++)
        {
            int index = leg * 3;
            Transform thigh = legBones[index], shin = legBones[index + 1], foot = legBones[index + 2];
            if (!thigh || !shin || !foot) continue;
            Vector3 target = transform.TransformPoint(plantedFeet[leg]);
            Vector3 toTarget = target - thigh.position;
            float lengthA = legLengths[leg * 2], lengthB = legLengths[leg * 2 + 1];
            // Clamped just under full reach so along stays at most lengthA and the knee stays
            // defined; the 0.01 floor avoids dividing by zero.
            float distance = Mathf.Clamp(toTarget.magnitude, 0.01f, lengthA + lengthB - 0.0001f);
            Vector3 direction = toTarget.normalized;
            Vector3 pole = Vector3.ProjectOnPlane(transform.forward, direction).normalized;
            // Law of cosines: along is the knee's distance along the thigh-to-foot line, and lift
            // is its offset toward pole (transform.forward). For example, lengths 0.5 and 0.5 at
            // distance 0.8 give along 0.4 and lift 0.3.
            float along = (lengthA * lengthA - lengthB * lengthB + distance * distance) / (2f * distance);
            float lift = Mathf.Sqrt(Mathf.Max(0f, lengthA * lengthA - along * along));
            Vector3 kneeTarget = thigh.position + direction * along + pole * lift;
            // The thigh rotates first because that moves the shin and foot; the shin then aims the
            // foot at target, and the foot takes the character's rotation.
            thigh.rotation = Quaternion.FromToRotation(shin.position - thigh.position, kneeTarget - thigh.position) * thigh.rotation;
            shin.rotation = Quaternion.FromToRotation(foot.position - shin.position, target - shin.position) * shin.rotation;
            foot.rotation = transform.rotation;
        }
    }
}
