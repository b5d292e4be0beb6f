/*
 * Samples one boat's state and reports notable events through Owner.Write: non-finite positions,
 * map or checkpoint changes, new deaths, 20 seconds without moving more than 3 units, and
 * collisions. Sample is public and must be called from outside. It keeps its own baselines between
 * calls. Collision logging comes from physics callbacks and is rate-limited on unscaled time.
 */
using UnityEngine;
using TalbeRen.Boats;
using TalbeRen.Networking;
using TalbeRen.World;

public sealed class StudyBoatDiagnostics : MonoBehaviour
{
    public StudyMapDiagnostics Owner;
    Vector3 anchor;
    /// <summary>
    /// The sentinels make the first Sample treat the map and checkpoint as changed, which logs a
    /// checkpoint and sets the anchor. The -1 makes the first death count a baseline rather than a
    /// reported death.
    /// </summary>
    int cp = -999, deaths = -1, map = -999;
    float movedAt, nextCollision, nextStuck;

    public void Sample()
    {
        var boat = GetComponent<NetworkBoat>();
        var state = RaceState.Instance;
        if (!Owner || !boat || !state) return;

        var p = transform.position;
        if (float.IsNaN(p.x) || float.IsNaN(p.y) || float.IsNaN(p.z) || float.IsInfinity(p.x) || float.IsInfinity(p.y) || float.IsInfinity(p.z))
            Owner.Write("posicao_invalida", boat, "");

        if (map != state.MapId || cp != boat.CurrentCheckpointId)
        {
            map = state.MapId;
            cp = boat.CurrentCheckpointId;
            anchor = p;
            movedAt = Time.time;
            Owner.Write("checkpoint", boat, "");
        }

        if (deaths != boat.Deaths)
        {
            if (deaths >= 0) Owner.Write("morte", boat, "");
            deaths = boat.Deaths;
        }

        // While movement is blocked or the boat is dead, respawning or finished, the idle timer
        // keeps restarting, so those periods never count as a stall.
        if (!state.CanMove || boat.IsDead || boat.IsRespawning || boat.FinishRank > 0)
        {
            anchor = p;
            movedAt = Time.time;
            return;
        }
        // 9 is 3 squared, so only moving more than 3 units from the anchor restarts the idle
        // timer.
        if ((p - anchor).sqrMagnitude > 9f)
        {
            anchor = p;
            movedAt = Time.time;
        }

        // nextStuck spaces repeat reports 20 s apart. A boat idle from t=10 reports at 30, 50, 70.
        if (Time.time - movedAt >= 20f && Time.time >= nextStuck)
        {
            nextStuck = Time.time + 20f;
            Owner.Write("sem_deslocamento_20s", boat, "Inspecionar colisores, rota e comandos das IAs");
        }
    }

    void OnCollisionEnter(Collision collision) => LogCollision(collision, "colisao");
    void OnCollisionStay(Collision collision) => LogCollision(collision, "contato_persistente");

    void LogCollision(Collision collision, string kind)
    {
        // One 2-second gate is shared by enter and stay, so a persistent contact logs at most once
        // every 2 s.
        if (!Owner || Time.unscaledTime < nextCollision) return;
        nextCollision = Time.unscaledTime + 2f;
        var other = collision.transform;
        var path = other.name;
        // Prepends each ancestor's name, giving a path like Root/Child/Hit.
        for (var parent = other.parent; parent; parent = parent.parent)
            path = parent.name + "/" + path;
        Owner.Write(kind, GetComponent<NetworkBoat>(), $"objeto={path}; velocidade_relativa={collision.relativeVelocity}; impulso={collision.impulse}");
    }
}
