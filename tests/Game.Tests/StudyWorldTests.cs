/*
 * Checks arena navigation and the competition rules on components created by hand, without booting
 * the game. A RaceState is given a mode and map and started directly. Boats are bare objects with
 * a Rigidbody whose velocity stands for their heading. The navigation test walks a bot in 2 m
 * steps toward successive waypoints and requires every waypoint and step to lie on water. The
 * other tests pin the map chosen per mode and variant and the gate and finish rules of sprint
 * maps.
 */
using System.Collections.Generic;
using TalbeRen.Boats;
using TalbeRen.Networking;
using TalbeRen.Track;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    public class StudyWorldTests : EngineTest
    {
        static RaceState Race(int mode, int map)
        {
            var race = new GameObject("Race").AddComponent<RaceState>();
            // Mode and map are written before OnStartNetwork is called by hand, so the race starts
            // with them in place without being spawned on a network.
            race._modeId.Value = mode; race._mapId.Value = map;
            race.OnStartNetwork();
            return race;
        }

        static NetworkBoat Boat(Vector3 position, Vector3 velocity)
        {
            var go = new GameObject("Boat");
            // Rigidbody, velocity and position are set before NetworkBoat is added, so the boat
            // has its body and place from the moment it exists.
            go.AddComponent<Rigidbody>().linearVelocity = velocity;
            go.transform.position = position;
            return go.AddComponent<NetworkBoat>();
        }

        [Fact]
        public void ArenaBotRoutesAroundAnIslandOnWater()
        {
            var scenery = new GameObject("Arena").AddComponent<StudyArenaScenery>();
            scenery.Build(0);
            var navigation = scenery.gameObject.AddComponent<StudyArenaNavigation>();
            navigation.Build(0, scenery);
            // The water outlines of layout 0, used only to check waypoints and steps.
            List<Vector3>[] loops = StudyArenaLayout.Outlines(0);
            // The first island stands between these two points.
            Vector3 position = new Vector3(-45, .15f, 62), target = new Vector3(-45, .15f, 4);
            Vector3 first = navigation.Next(0, position, target);
            // A first waypoint other than the target shows the bot is not sent straight across the
            // island.
            Assert.NotEqual(target, first);
            float travelled = 0;
            // At most 200 steps of 2 m; the loop stops within 0.1 m of the target (squared
            // distance 0.01), and MoveTowards lands exactly on a point under 2 m away, so the
            // exact equality after the loop holds.
            for (int step = 0; step < 200 && (position - target).sqrMagnitude > .01f; step++)
            {
                Vector3 waypoint = navigation.Next(0, position, target);
                Assert.True(StudyArenaLayout.Water(loops, waypoint), "waypoint off the water at " + waypoint);
                Vector3 next = Vector3.MoveTowards(position, waypoint, 2f);
                Assert.True(StudyArenaLayout.Water(loops, next), "the straight run to the waypoint crosses land at " + next);
                travelled += (next - position).magnitude; position = next;
            }
            Assert.Equal(target, position);
            // Round the island's side the trip is about 70 m; a search that doesn't take the
            // cheapest cell first wanders much further.
            Assert.InRange(travelled, 56f, 80f);
        }

        [Fact]
        public void MapChoiceFollowsModeAndVariant()
        {
            StudyModeCourses.Variant = 0;
            // With variant 0, mode 1 maps to 5 and mode 3 to 4; variant 2 moves mode 1 to map 6.
            Assert.Equal(5, StudyGameModes.MapForMode(1));
            Assert.Equal(4, StudyGameModes.MapForMode(3));
            StudyModeCourses.Variant = 2;
            Assert.Equal(6, StudyGameModes.MapForMode(1));
            // Adventure has one map, so any variant gives it.
            Assert.Equal(1, StudyGameModes.MapForMode(0));
            // A variant past the range still yields a map, 7 for mode 1, and Clamp(1, 9) gives 3.
            StudyModeCourses.Variant = 9;
            Assert.Equal(7, StudyGameModes.MapForMode(1));
            Assert.Equal(3, StudyMapCatalog.Clamp(1, 9));
        }

        [Fact]
        public void CompetitionMapsSplitIntoTimedLoopAndSprints()
        {
            // A null race is neither competition nor sprint, so callers may pass a missing race.
            Assert.False(StudyMapCatalog.Competition(null));
            Assert.False(StudyMapCatalog.Sprint(null));
            RaceState race = Race(1, 5);
            Assert.True(StudyTimedRace.IsMode(race));
            Assert.False(StudyMapCatalog.Sprint(race));
            // On map 6 the same mode 1 race becomes a sprint and stops being the timed loop;
            // switching the mode to 3 then takes it out of competition altogether.
            race._mapId.Value = 6;
            Assert.True(StudyMapCatalog.Sprint(race));
            Assert.False(StudyTimedRace.IsMode(race));
            race._modeId.Value = 3;
            Assert.False(StudyMapCatalog.Competition(race));
        }

        [Fact]
        public void SprintGatesCountOnlyForwardCrossingsAndTheFinishOnlyFromTheLastGate()
        {
            RaceState race = Race(1, 6);
            var root = new GameObject("Course");
            RaceTrack track = root.AddComponent<RaceTrack>();
            var start = new GameObject("Start"); track.RegisterCheckpoint(0, start.transform);
            Transform finish = new GameObject("Finish").transform; finish.position = FbxTracks.World(FbxTracks.Level1Checkpoints[FbxTracks.Level1Checkpoints.Length - 1], 2f, 1f);
            track.RegisterFinish(finish);
            // Prepare adds the timed-race HUD to the course root and builds the gates, leaving
            // four checkpoints where only the start was registered.
            StudySprintRace.Prepare(root.transform, track);
            Assert.NotNull(root.GetComponent<StudyTimedRaceHud>());
            Assert.Equal(4, track.CheckpointCount);

            Transform gate = track.GetCheckpoint(2);
            // Both boats sit on gate 2 and differ only in velocity, along the gate's forward or
            // against it.
            NetworkBoat forward = Boat(gate.position, gate.forward * 5), backward = Boat(gate.position, -gate.forward * 5);
            Assert.True(StudySprintRace.CanPass(forward, gate, 2));
            Assert.False(StudySprintRace.CanPass(backward, gate, 2));

            NetworkBoat runner = Boat(finish.position, finish.forward * 5);
            // The race must be running for a finish to count; checkpoint 2 is one short of the
            // last gate, which is 3 with four checkpoints.
            race._raceRunning.Value = true;
            runner._svCurrentCheckpointId.Value = 2;
            Assert.False(StudySprintRace.CanFinish(runner, track));
            runner._svCurrentCheckpointId.Value = 3;
            Assert.True(StudySprintRace.CanFinish(runner, track));
            // Crossing the finish backwards is refused, and once a winner team is set a forward
            // crossing is refused too.
            runner.Rigidbody.linearVelocity = -finish.forward * 5;
            Assert.False(StudySprintRace.CanFinish(runner, track));
            runner.Rigidbody.linearVelocity = finish.forward * 5;
            race._winnerTeam.Value = 1;
            Assert.False(StudySprintRace.CanFinish(runner, track));
        }
    }
}
