/*
 * Turns a desired direction into a deliberately imperfect bot steering intent. Read reseeds a
 * private random stream whenever the round, crew slot or boat changes. On timed intervals it
 * re-aims with a yaw error and sometimes opens a hesitation window, and a higher Ability shrinks
 * the errors, intervals and lapses.
 */
using UnityEngine;

public sealed class StudyBotControl
{
    System.Random random;
    int seed, slot, boat;
    bool initialized;
    float nextAim, nextMood, lapseUntil;
    Vector3 intent;
    public float Ability { get; private set; }
    public float AimError { get; private set; }
    public bool Hesitating { get; private set; }
    public int Decisions { get; private set; }
    public int Hesitations { get; private set; }
    public void Reset(int roundSeed, int crewSlot, int boatId, float teamAbility)
    {
        seed = roundSeed; slot = crewSlot; boat = boatId; initialized = true;
        // The same round, slot and boat always produce the same random sequence, so bot behaviour
        // repeats exactly.
        random = new System.Random(roundSeed * 971 ^ crewSlot * 7919 ^ boatId * 31);
        // Spreads ability by up to ±0.12 around the team value, then clamps it to 0..1.
        Ability = Mathf.Clamp01(teamAbility + ((float)random.NextDouble() - .5f) * .24f);
        nextAim = nextMood = lapseUntil = 0; intent = Vector3.zero; AimError = 0; Decisions = Hesitations = 0;
    }
    public Vector3 Read(Vector3 desired, float now, int roundSeed, int crewSlot, int boatId, float teamAbility, bool urgent)
    {
        if (!initialized || seed != roundSeed || slot != crewSlot || boat != boatId)
            Reset(roundSeed, crewSlot, boatId, teamAbility);
        if (now >= nextAim)
        {
            // With Ability 0.5 the base interval is 0.2025 s, so re-aims come every 0.162 to 0.243
            // s; between them the old intent is returned even if desired has changed.
            nextAim = now + Mathf.Lerp(.32f, .085f, Ability) * (.8f + (float)random.NextDouble() * .4f);
            AimError = ((float)random.NextDouble() * 2 - 1) * Mathf.Lerp(13f, 1.5f, Ability);
            intent = Quaternion.Euler(0, AimError, 0) * desired;
            Decisions++;
        }
        if (now >= nextMood)
        {
            nextMood = now + 2.2f + (float)random.NextDouble() * 3.5f;
            if (random.NextDouble() < Mathf.Lerp(.30f, .035f, Ability))
            {
                lapseUntil = now + Mathf.Lerp(.7f, .18f, Ability);
                Hesitations++;
            }
        }
        Hesitating = now < lapseUntil && !urgent;
        return intent;
    }
    public float ReserveLow { get { return Mathf.Lerp(.08f, .19f, Ability); } }
    public float ReserveReady { get { return Mathf.Lerp(.32f, .50f, Ability); } }
}
