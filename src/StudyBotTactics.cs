/*
 * Picks a steering waypoint for each bot boat, recomputing it only when the boat's next decision
 * time comes and returning the cached one between decisions. Waypoint is the entry point: Get
 * supplies per-boat Brain state, and resets all brains and counters whenever the race object or
 * its run start tick changes. In rumble mode ArenaGoal chooses, in priority order, a safe-zone
 * retreat, a dodge from an incoming ram, a rival to chase, or an orbit slot; otherwise the course
 * goal is kept. Stuck detection may then replace the goal with an escape point. Arena navigation
 * or the water route turns the goal into the next waypoint, and speed is scaled by a pace that
 * changes every few seconds.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>Client-side bot logic driven by each boat body.</summary>
public static class StudyBotTactics
{
    public enum Style { Hunter, Interceptor, Flanker, Survivor }
    public enum Skill { Beginner, Regular, Skilled, Expert }

    /// <summary>
    /// Built by Profile from the round seed and team, so a team gets the same profile for the whole
    /// round.
    /// </summary>
    public struct Personality
    {
        public Style style; public Skill skill;
        /// <summary>
        /// Ranges as built by Profile: ability 0..1, speed 3.55..4.35, reaction about 0.16..0.79
        /// seconds between decisions, lead as the cap on rival prediction time, lane a signed side
        /// offset within ±2.1, caution as the margin kept from the zone edge, and commitment as
        /// 2..5.5 seconds spent on one rival.
        /// </summary>
        public float ability, speed, reaction, lead, lane, caution, commitment;
    }

    private sealed class Brain
    {
        public Personality profile; public TalbeRen.Boats.NetworkBoat rival;
        /// <summary>
        /// Times are in Time.time seconds; progressAt is the last time the boat moved more than 3 m
        /// from anchor.
        /// </summary>
        public float thinkAt, holdUntil, progressAt, escapeUntil;
        public Vector3 waypoint, anchor, escape; public StudyRotatingArenaPin pin;
        public System.Random random; public float laneDrift, nextRhythm;
        public string action = "Positioning"; public float pace = 1f;
    }
    /// <summary>
    /// Keyed by the boat's Unity instance ID and emptied when a new round is detected.
    /// </summary>
    private static readonly Dictionary<int, Brain> brains = new Dictionary<int, Brain>();
    /// <summary>
    /// roundId and roundTick together identify the current round; seed is drawn fresh for each
    /// round.
    /// </summary>
    private static int roundId; private static int seed; private static uint roundTick;
    public static int RoundSeed { get { return seed; } }
    /// <summary>
    /// These counters only ever increase until Reset sets them back to zero.
    /// </summary>
    public static int Decisions { get; private set; }
    public static int AttackDecisions { get; private set; }
    public static int EvadeDecisions { get; private set; }
    public static int ZoneDecisions { get; private set; }
    public static int RecoveryDecisions { get; private set; }

    /// <summary>
    /// Also runs when play starts, so static state left over from an earlier session is cleared;
    /// seed is not reset here.
    /// </summary>
    [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void Reset()
    {
        roundId = 0; roundTick = 0; brains.Clear();
        Decisions = AttackDecisions = EvadeDecisions = ZoneDecisions = RecoveryDecisions = 0;
    }
    public static Personality Profile(int roundSeed, int team)
    {
        // Different multipliers for seed and team keep the personality stream separate from the
        // skill stream below.
        System.Random r = new System.Random(roundSeed * 397 ^ team * 7919);
        // Seeded by team/4, so each group of four consecutive teams shares the same starting skill
        // and step.
        System.Random easyHard = new System.Random(roundSeed * 503 ^ (team / 4) * 3571);
        int easierHalf = easyHard.Next(4);
        int walksFromTopOrBottom = easyHard.Next(2) * 2 + 1;
        // The step is 1 or 3, both odd, so the & 3 wrap gives the four teams in a group four
        // different skills; with start 2 and step 3, teams 0..3 get Skilled, Regular, Beginner,
        // Expert.
        Skill skill = (Skill)((easierHalf + (team % 4) * walksFromTopOrBottom) & 3);
        // Skill fixes ability at 0, 1/3, 2/3 or 1, plus up to ±0.05 of noise, clamped to 0..1.
        float ability = Mathf.Clamp01((int)skill / 3f + ((float)r.NextDouble() - 0.5f) * 0.1f);
        return new Personality {
            style = (Style)r.Next(4), skill = skill, ability = ability, speed = Mathf.Lerp(3.55f, 4.35f, ability),
            reaction = Mathf.Lerp(0.72f, 0.18f, ability) * (.9f + (float)r.NextDouble() * .2f),
            lead = Mathf.Lerp(.22f, 1.25f, ability), lane = ((float)r.NextDouble() * 2 - 1) * 2.1f,
            caution = Mathf.Lerp(6f, 12f, ability) + (float)r.NextDouble() * 2f,
            commitment = 2f + (float)r.NextDouble() * 3.5f
        };
    }
    private static Brain Get(TalbeRen.Boats.NetworkBoat boat)
    {
        var race = TalbeRen.Networking.RaceState.Instance;
        int id = race.GetInstanceID(); uint tick = race._runStartTick.Value;
        if (roundId != id || roundTick != tick) { Reset(); roundId = id; roundTick = tick; seed = Guid.NewGuid().GetHashCode(); }
        int key = boat.GetInstanceID(); Brain b;
        if (!brains.TryGetValue(key, out b)) {
            // The decision random is seeded from the round seed and team, so a team's timing and
            // drift repeat for a given seed.
            b = new Brain { profile = Profile(seed, boat.OwnerTeam), random = new System.Random(seed ^ boat.OwnerTeam * 17431), anchor = boat.transform.position, progressAt = Time.time, pin = boat.GetComponentInChildren<StudyRotatingArenaPin>() };
            brains.Add(key, b);
        } else if (!b.pin) b.pin = boat.GetComponentInChildren<StudyRotatingArenaPin>();
        return b;
    }
    private static Vector3 Flat(Vector3 v) { v.y = 0; return v; }
    private static Vector3 Direction(float angle) { return new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)); }
    /// <summary>
    /// The result takes its height from center, and a radius below 0.5 is raised to 0.5.
    /// </summary>
    private static Vector3 ClampDisk(Vector3 p, Vector3 center, float radius)
    { return center + Vector3.ClampMagnitude(Flat(p - center), Mathf.Max(.5f, radius)); }
    /// <summary>
    /// The distance is horizontal, and the allowed radius never drops below 1 even when the margin
    /// exceeds the zone.
    /// </summary>
    private static bool Safe(TalbeRen.Modes.RaftRumbleRules rules, Vector3 point, float margin)
    { return Flat(point - rules.Center).magnitude < Mathf.Max(1f, rules.Radius - margin); }

    public static Vector3 Waypoint(TalbeRen.Boats.NetworkBoat boat, Vector3 courseGoal, out Personality profile, out string action)
    {
        Brain b = Get(boat); profile = b.profile;
        // Between decisions nothing is recomputed; only the pace scaling at the end applies.
        if (Time.time >= b.thinkAt)
        {
            // The next decision comes after the reaction time multiplied by 0.85..1.15.
            b.thinkAt = Time.time + profile.reaction * (.85f + (float)b.random.NextDouble() * .3f);
            Decisions++;
            // Every 2..5 seconds the pace is redrawn in 0.78..1, and the lane drift within ±1.35
            // at ability 0, narrowing to ±0.35 at ability 1.
            if (Time.time >= b.nextRhythm) {
                b.nextRhythm = Time.time + 2f + (float)b.random.NextDouble() * 3f;
                b.pace = Mathf.Lerp(.78f, 1f, (float)b.random.NextDouble());
                b.laneDrift = ((float)b.random.NextDouble() * 2f - 1f) * Mathf.Lerp(1.35f, .35f, profile.ability);
            }
            Vector3 actualPosition = boat.transform.position, waypointGoal = courseGoal;
            var race = TalbeRen.Networking.RaceState.Instance;
            if (race.IsRumble && TalbeRen.Modes.RaftRumbleRules.Instance) {
                waypointGoal = ArenaGoal(boat, b, TalbeRen.Modes.RaftRumbleRules.Instance);
            } else b.action = "Course";
            // Moving more than 3 m horizontally counts as progress, which resets the stuck timer
            // and cancels any escape.
            if (Flat(actualPosition - b.anchor).sqrMagnitude > 9f) { b.anchor = actualPosition; b.progressAt = Time.time; b.escapeUntil = 0f; }
            // A boat counts as stuck after 6.8 s without progress at ability 0, falling to 3.8 s
            // at ability 1.
            if (Time.time - b.progressAt > Mathf.Lerp(6.8f, 3.8f, profile.ability)) {
                if (Time.time >= b.escapeUntil) {
                    Vector3 away = (Flat(waypointGoal - actualPosition)).normalized;
                    // The escape point lies 9 m away, in the goal direction turned 105° about the
                    // vertical, to the side given by the sign of lane.
                    float side = profile.lane >= 0f ? 1 : -1; b.escape = actualPosition + Quaternion.Euler(0f, side * 105f, 0f) * away * 9f;
                    // The escape lasts 2.2 s; moving progressAt 2 s back means a boat that is
                    // still stuck tries again 2 s sooner than the first wait.
                    b.escapeUntil = Time.time + 2.2f; b.progressAt = Time.time - 2f; RecoveryDecisions++;
                }
                waypointGoal = b.escape; b.action = "Unsticking";
            } else if (Time.time < b.escapeUntil) { waypointGoal = b.escape; b.action = "Unsticking"; }
            if (race.IsRumble && StudyArenaNavigation.Instance) {
                var map = StudyArenaNavigation.Instance;
                // The goal is first moved to a point the arena map accepts, and the map then
                // returns the next step for this boat.
                waypointGoal = map.SafePoint(waypointGoal); b.waypoint = map.Next(boat.BoatIndex, actualPosition, waypointGoal);
            } else {
                StudyWaterRoute route = StudyWaterRoute.Current;
                // Route lookahead grows with ability, from 2 to 5.
                b.waypoint = route != null ? route.Next(actualPosition, waypointGoal, Mathf.RoundToInt(Mathf.Lerp(2f, 5f, profile.ability))) : waypointGoal;
                float distanceGoal = Flat(waypointGoal - actualPosition).magnitude;
                if (route != null && distanceGoal > 9f) {
                    // The lane offset fades in between 9 and 21 m from the goal; at 15 m it is
                    // applied at half strength.
                    b.waypoint = route.WithLane(b.waypoint, Flat(b.waypoint - actualPosition), (profile.lane + b.laneDrift) * Mathf.Clamp01((distanceGoal - 9f) / 12f));
                }
            }
        }
        // profile is a copy of the stored struct, so scaling its speed by pace never changes the
        // brain's profile.
        profile.speed *= b.pace; action = b.action;
        return b.waypoint;
    }

    /// <summary>
    /// Returns the first goal that applies: retreat, dodge, rival, then a fallback orbit point.
    /// </summary>
    private static Vector3 ArenaGoal(TalbeRen.Boats.NetworkBoat boat, Brain brain, TalbeRen.Modes.RaftRumbleRules rules)
    {
        Vector3 position = boat.transform.position, velocity = Flat(boat.Rigidbody.linearVelocity);
        Personality profile = brain.profile;

        // A boat within caution metres of the edge, or beyond it, counts as outside.
        bool currentlyOutside = !Safe(rules, position, profile.caution);
        // The zone counts as shrinking only when the next radius is more than 1 m smaller.
        bool shrinking = rules.Radius > rules.NextRadius + 1f;
        float nextDistance = Flat(position - rules.NextCenter).magnitude;
        // Bots head inward when they are far from the next zone, except while 10..16 seconds of
        // the phase remain.
        bool preparingForNextZone = shrinking
            && nextDistance > Mathf.Max(2f, rules.NextRadius - profile.caution)
            && (rules.PhaseRemaining < 10f || rules.PhaseRemaining > 16f);
        // Health below 35 also sends the boat to safety, whatever the zone state.
        if (currentlyOutside || preparingForNextZone || rules.Health(boat) < 35f) {
            ZoneDecisions++; brain.action = "Safe zone";
            // A per-team angle plus a per-round offset spreads retreating teams around the centre.
            float spread = boat.OwnerTeam * 2.399963f + (seed & 1023) * .006f;
            // The retreat ring radius is 22% of the next radius, capped at 12 m; a next radius of
            // 40 gives 8.8 m.
            Vector3 destination = (shrinking ? rules.NextCenter : rules.Center) + Direction(spread) * Mathf.Min(12f, rules.NextRadius * .22f);
            return ClampDisk(destination, rules.Center, rules.Radius - 4f);
        }

        foreach (var other in TalbeRen.Boats.NetworkBoat.All) {
            if (!other || other.IsDead || other == boat || other.OwnerTeam == boat.OwnerTeam) continue;
            Vector3 offset = Flat(other.transform.position - position);
            Vector3 relativeVelocity = Flat(other.Rigidbody.linearVelocity) - velocity;
            // Only enemies within 15 m are checked.
            if (offset.sqrMagnitude > 225f) continue;
            // Time of closest approach under the current relative velocity, clamped to 0 up to
            // 0.7..1.7 seconds depending on ability.
            float timeToClosest = Mathf.Clamp(-Vector3.Dot(offset, relativeVelocity) / Mathf.Max(.1f, relativeVelocity.sqrMagnitude), 0f, Mathf.Lerp(.7f, 1.7f, profile.ability));
            // Get is called on the enemy to read its pin, which also creates a brain for that
            // boat.
            var otherBrain = Get(other);
            Vector3 attackLine = Flat(otherBrain.pin ? otherBrain.pin.Forward : other.transform.forward);
            // The enemy counts as a threat only if its attack line points toward this boat (cosine
            // above 0.35) and the closest approach is still ahead.
            if (Vector3.Dot(attackLine.normalized, -offset.normalized) <= .35f || timeToClosest <= .05f) continue;
            Vector3 futureDifference = offset + relativeVelocity * timeToClosest;
            // Threats whose predicted miss distance is 5 m or more are ignored.
            if (futureDifference.sqrMagnitude >= 25f) continue;

            // Bend roughly ninety degrees away from the incoming ram, preferring the
            // side that faces the arena centre.
            Vector3 leftSide = Vector3.Cross(Vector3.up, offset.normalized);
            if (Vector3.Dot(leftSide, rules.Center - position) < 0f) leftSide = -leftSide;
            Vector3 evasion = position + leftSide * 8f - offset.normalized * 3f;
            // A dodge that would end within 4 m of the edge is dropped, and the next enemy is
            // checked.
            if (!Safe(rules, evasion, 4f)) continue;
            EvadeDecisions++; brain.action = "Dodging";
            return evasion;
        }

        // A new rival is chosen when there is none, it died, the commitment time ran out, or it
        // has moved within 5 m of the edge.
        if (!brain.rival || brain.rival.IsDead || Time.time >= brain.holdUntil || !Safe(rules, brain.rival.transform.position, 5f)) {
            TalbeRen.Boats.NetworkBoat best = null;
            float bestScore = float.NegativeInfinity;
            foreach (var other in TalbeRen.Boats.NetworkBoat.All)
            {
                if (!other || other == boat || other.IsDead || other.OwnerTeam == boat.OwnerTeam || !Safe(rules, other.transform.position, 5f)) continue;
                Vector3 difference = Flat(other.transform.position - position);
                float distance = difference.magnitude; if (distance > 85f) continue;
                // Wobble, within ±0.18, is fixed for a pair of teams for the whole round, so bots
                // differ in their choice without flickering.
                float wobble = Mathf.Sin(other.OwnerTeam * 13.7f + boat.OwnerTeam * 5.3f + (seed & 255)) * .18f;
                // Closer and more damaged enemies score higher, and the current rival gets a 0.18
                // bonus against switching; at 19 m and 64 health the first two terms give 0.8 and
                // 0.2.
                float score = (1f - distance / 95f) + (100f - rules.Health(other)) / 180f + wobble + (brain.rival == other ? .18f : 0f);
                // Survivors lose up to 20/18 points for enemies closer than 20 m.
                if (profile.style == Style.Survivor) score -= Mathf.Max(0f, 20f - distance) / 18f;
                if (score > bestScore) {
                    bestScore = score; best = other;
                }
            }
            // best may be null when no enemy qualifies; the hold time is still set.
            brain.rival = best; brain.holdUntil = Time.time + profile.commitment;
        }
        if (brain.rival)
        {
            var rival = brain.rival;
            Vector3 difference = Flat(rival.transform.position - position);
            // Hunters lead by a fixed 0.15 s; others lead by distance/9 seconds, clamped between
            // 0.2 and lead, so a rival 18 m away is led by the full lead.
            Vector3 predicted = Flat(rival.Rigidbody.linearVelocity) * (profile.style == Style.Hunter ? .15f : Mathf.Clamp(difference.magnitude / 9f, .2f, profile.lead));
            Vector3 target = rival.transform.position + predicted;
            if (profile.style == Style.Flanker && difference.magnitude > 8f)
            {
                Vector3 side = Vector3.Cross(Vector3.up, difference.normalized);
                // Flankers aim to one side by 32% of the distance, at most 11 m.
                target += side * (profile.lane >= 0 ? 1 : -1) * Mathf.Min(11f, difference.magnitude * .32f);
                brain.action = "Flanking";
            }
            else if (profile.style == Style.Survivor && difference.magnitude < 16f && rules.Radius > 25f)
            {
                Vector3 side = Vector3.Cross(Vector3.up, difference.normalized);
                // Survivors closer than 16 m back off 8 m while the zone is still larger than 25
                // m.
                target = position - difference.normalized * 8f + side * profile.lane; brain.action = "Keeping distance";
            }
            else { brain.action = profile.style == Style.Interceptor ? "Intercepting" : "Attacking"; AttackDecisions++; }
            target = ClampDisk(target, rules.Center, rules.Radius - 5f);
            // In the last 8 seconds of a shrink the target is also forced inside the next zone.
            if (shrinking && rules.PhaseRemaining < 8f) target = ClampDisk(target, rules.NextCenter, Mathf.Max(1f, rules.NextRadius - 4f));
            return target;
        }
        brain.action = "Positioning";
        // With no rival, each team orbits at its own angle, which steps by 0.7 radians every 9
        // seconds.
        float theta = boat.OwnerTeam * 2.399963f + (seed & 1023) * .01f + Mathf.Floor(Time.time / 9f) * .7f;
        // The orbit radius is 45% of the zone radius, capped at 24 m.
        return rules.Center + Direction(theta) * Mathf.Min(rules.Radius * .45f, 24f);
    }
}
