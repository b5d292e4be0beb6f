/*
 * Drives a procedural idle for the menu figure: breathing, head sway, a periodic right-arm wave
 * and blinking, all computed from the time passed to Pose. Initialize must run first to find bones
 * by child name and keep the material. When a StudyHoneybearMotion sits on the same object,
 * posing, emotion and restart are handed to it instead.
 */
using UnityEngine;

public sealed class StudyMenuCapybaraAnimator : MonoBehaviour
{
    private Transform chest, head, leftArm, rightArm, leftForearm, rightForearm;
    private Material material;
    private StudyHoneybearMotion honeybear;

    public float LastPoseTime { get; private set; }
    public float Blink { get; private set; }
    public float WaveAmount { get; private set; }
    public void RestartPresentation() { if (honeybear) honeybear.Restart(); }
    public void SetEmotion(StudyHoneybearMotion.Mood mood) { if (honeybear) honeybear.Emotion = mood; }

    public void Initialize(Material material)
    {
        this.material = material;
        honeybear = GetComponent<StudyHoneybearMotion>();
        if (honeybear) honeybear.Initialize(material);
        // Bones match by exact name, and a repeated name keeps the last match. A bone that is
        // missing is simply skipped in Pose.
        foreach (Transform node in GetComponentsInChildren<Transform>())
            switch (node.name)
            {
                case "Chest": chest = node; break;
                case "Head": head = node; break;
                case "LeftArm": leftArm = node; break;
                case "RightArm": rightArm = node; break;
                case "LeftForearm": leftForearm = node; break;
                case "RightForearm": rightForearm = node; break;
            }
    }

    public void Pose(float time)
    {
        LastPoseTime = time;
        // In the delegated case only Blink is copied back, so WaveAmount keeps its last value.
        if (honeybear) { honeybear.Pose(time); Blink = honeybear.Blink; return; }
        float breath = Mathf.Sin(time * 2.05f), sway = Mathf.Sin(time * .73f);
        if (chest)
        {
            chest.localScale = new Vector3(
                1f + breath * .008f, 1f + breath * .004f, 1f + breath * .012f);
            chest.localRotation = Quaternion.Euler(breath * .35f, 0f, 0f);
        }
        if (head) head.localRotation = Quaternion.Euler(
            Mathf.Sin(time * .91f) * 1.3f, sway * 2.4f,
            Mathf.Sin(time * .61f) * 1f);
        // The wave repeats every 10.5 s, rising between cycle 7.3 and 7.75 and falling between 9.3
        // and 9.85. For example, time 6 gives cycle 8 and a full wave of 1.
        float cycle = Mathf.Repeat(time + 2f, 10.5f);
        float wave = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((cycle - 7.3f) / .45f))
            * (1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((cycle - 9.3f) / .55f)));
        WaveAmount = wave;
        if (leftArm) leftArm.localRotation = Quaternion.Euler(
            breath * .6f, 0f, -1.2f - breath * .7f);
        if (leftForearm) leftForearm.localRotation = Quaternion.Euler(
            0f, 0f, Mathf.Sin(time * 1.4f) * .6f);
        if (rightArm) rightArm.localRotation = Quaternion.Euler(
            -wave * 16f, 0f, 1.2f + breath * .7f + wave * 43f);
        if (rightForearm) rightForearm.localRotation = Quaternion.Euler(
            -wave * 28f, 0f, wave * (26f + Mathf.Sin(time * 12f) * 13f));

        // Blink closes over 3.82-3.89 s and opens over 3.91-4.02 s of each 4.35 s period, giving
        // one quick blink per period.
        float blink = Mathf.Repeat(time, 4.35f);
        Blink = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((blink - 3.82f) / .07f))
            * (1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((blink - 3.91f) / .11f)));
        // The blink amount is written to the material's _Blink property.
        if (material) material.SetFloat("_Blink", Blink);
    }
}
