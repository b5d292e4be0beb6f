using System;
using System.IO;
using System.Linq;
using System.Reflection;
using TalbeRen.Boats;
using TalbeRen.Networking;
using TalbeRen.Obstacles;
using TalbeRen.Track;
using TalbeRen.Water;
using TalbeRen.World;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    /// <summary>The physics step under a local adventure from the program's start: the crew's bots gas the one boat.</summary>
    public class PhysicsTests : EngineTest
    {
        public override void Dispose()
        {
            StudyLocalMode.AutoStart = false;
            base.Dispose();
        }

        static NetworkBoat StartRace()
        {
            StudyLocalMode.AutoStart = true;
            StudyGameModes.SelectedMode = 0;
            StandInPlayer.Boot(Assembly.Load("Game"));
            StepUntil(() => RaceState.Instance && RaceState.Instance.CanMove, 1200);
            return NetworkBoat.All.Single();
        }

        // On the water 2 m short of the gate, off its centre line, heading through it at 6 m/s: it is in the gate within
        // a few ticks, before the crew's bots, who steer for their next gate, can turn it back.
        static void Cross(NetworkBoat boat, Transform gate)
        {
            Vector3 at = gate.position - gate.forward * 2f + gate.right * 4f;
            at.y = boat.transform.position.y;
            boat.Teleport(at, gate.rotation);
            boat.Rigidbody.linearVelocity = gate.forward * 6f;
        }

        [Fact]
        public void A_boat_under_its_crews_gas_moves_down_the_river_and_stays_afloat()
        {
            NetworkBoat boat = StartRace();
            // The bots' water route from the spawn to the first gate keeps clear of the river's first eddy.
            Vector3 point = boat.transform.position, gate = RaceTrack.Instance.GetCheckpoint(1).position;
            Transform eddy = GameObject.Find("Remanso 0").transform;
            float reach = eddy.GetComponent<Whirlpool>().Radius;
            for (int i = 0; i < 40 && point != gate; i++)
            {
                point = StudyWaterRoute.Current.Next(point, gate, 1);
                Assert.True(Vector2.Distance(new Vector2(point.x, point.z), new Vector2(eddy.position.x, eddy.position.z)) > reach);
            }
            float start = boat.transform.position.z;
            StepUntil(() => boat.transform.position.z > start + 10f, 1200);
            // Afloat and upright: in the water at its line, as the buoyancy holds it while it bobs.
            StepUntil(() => boat.GetComponent<BuoyantBody>().InWater && Mathf.Abs(boat.transform.position.y) < 1f
                && Vector3.Dot(boat.transform.up, Vector3.up) > 0.9f, 60);
        }

        [Fact]
        public void A_boat_driven_against_a_bank_wall_stops_there_and_stays_on_the_water()
        {
            NetworkBoat boat = StartRace();
            StepUntil(() => GameObject.Find("Colisao das margens"), 1200);
            var walls = GameObject.Find("Colisao das margens").GetComponent<MeshCollider>();
            Assert.True(walls.Raycast(new Ray(boat.transform.position, Vector3.right), out RaycastHit wall, 50f));
            boat.Teleport(boat.transform.position + Vector3.right * (wall.distance - 3f), boat.transform.rotation);
            for (int i = 0; i < 120; i++)
            {
                boat.Rigidbody.linearVelocity = Vector3.right * 4f;
                StandInPlayer.Step();
            }
            Assert.True(Vector3.Dot(boat.transform.position - wall.point, wall.normal) > 0f);
            Assert.True(boat.GetComponent<BuoyantBody>().InWater && !boat.IsDead);
        }

        [Fact]
        public void Crossing_a_checkpoint_and_then_the_finish_wins_the_adventure()
        {
            NetworkBoat boat = StartRace();
            Cross(boat, RaceTrack.Instance.GetCheckpoint(1));
            StepUntil(() => boat.CurrentCheckpointId == 1, 120);
            Assert.False(RaceState.Instance.HasWinner);

            Cross(boat, RaceTrack.Instance.FinishPoint);
            StepUntil(() => RaceState.Instance.HasWinner, 120);
            Assert.Equal(1, boat.FinishRank);
            Assert.Equal(boat.OwnerTeam + 1, RaceState.Instance.WinnerTeam);
            Assert.False(RaceState.Instance.CanMove);
        }

        [Fact]
        public void A_boat_that_falls_off_the_course_dies_in_the_void_and_respawns_at_its_checkpoint()
        {
            NetworkBoat boat = StartRace();
            boat.Teleport(new Vector3(0f, -20f, 200f), Quaternion.identity);
            StepUntil(() => boat.IsDead, 300);
            Assert.Equal(1, boat.Deaths);

            StepUntil(() => !boat.IsDead, 300);
            Vector3 checkpoint = RaceTrack.Instance.GetCheckpoint(boat.CurrentCheckpointId).position;
            Assert.True(Vector3.Distance(boat.transform.position, checkpoint) < 10f);
            Assert.Equal(1, boat.Deaths);
        }

        [Fact]
        public void Under_the_map_diagnostics_a_boats_checkpoint_and_death_become_lines()
        {
            NetworkBoat boat = StartRace();
            // What -study-map-diagnostics puts in the race scene.
            new GameObject(nameof(StudyMapDiagnostics), typeof(StudyMapDiagnostics));
            TextWriter console = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try
            {
                Cross(boat, RaceTrack.Instance.GetCheckpoint(1));
                StepUntil(() => boat.CurrentCheckpointId == 1, 120);
                boat.Teleport(new Vector3(0f, -20f, 200f), Quaternion.identity);
                StepUntil(() => log.ToString().Contains("evento=morte "), 300);
            }
            finally { Console.SetOut(console); }
            var events = log.ToString().Split('\n').Where(l => l.StartsWith("[StudyMapDiagnostics]") && l.Contains(" barco=0 "))
                .Select(l => l.Split(" evento=")[1].Split(' ')[0]).Where(e => e == "checkpoint" || e.StartsWith("morte"));
            // The first sample takes the boat's start as its checkpoint; the kill zone logs its contact before the death.
            Assert.Equal(new[] { "checkpoint", "checkpoint", "morte_contato", "morte" }, events);
        }
    }
}
