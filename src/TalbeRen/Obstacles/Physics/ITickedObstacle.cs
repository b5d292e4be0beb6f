namespace TalbeRen.Obstacles.Physics
{
    /// <summary>An obstacle ObstacleSystem moves on every network tick, so all peers move it alike.</summary>
    public interface ITickedObstacle
    {
        void ObstacleTick(int tick, float dt, float time);
    }
}
