// Stand-in for UnityEngine.Rigidbody: holds the body's settings and state; there is no solver, so forces are accepted and nothing integrates. Position/rotation setters and MovePosition/MoveRotation move the transform.
namespace UnityEngine
{
    public class Rigidbody : Component
    {
        [SerializeField] Vector3 m_Velocity, m_AngularVelocity;
        [SerializeField] float m_Mass = 1f, m_LinearDamping, m_AngularDamping = 0.05f;
        [SerializeField] bool m_IsKinematic, m_UseGravity = true, m_DetectCollisions = true;
        [SerializeField] RigidbodyInterpolation m_Interpolation;
        [SerializeField] RigidbodyConstraints m_Constraints;
        [SerializeField] CollisionDetectionMode m_CollisionDetection;
        [SerializeField] Vector3 m_CenterOfMass, m_InertiaTensor = Vector3.one;
        [SerializeField] Quaternion m_InertiaTensorRotation = Quaternion.identity;
        [SerializeField] float m_MaxAngularVelocity = 50f, m_MaxDepenetrationVelocity = 1e32f, m_SleepThreshold = 0.005f;
        [SerializeField] int m_SolverIterations = 6, m_SolverVelocityIterations = 1;
        bool sleeping;

        public Vector3 linearVelocity { get => m_Velocity; set { m_Velocity = value; sleeping = false; } }
        public Vector3 velocity { get => linearVelocity; set => linearVelocity = value; }
        public Vector3 angularVelocity { get => m_AngularVelocity; set { m_AngularVelocity = value; sleeping = false; } }
        public float mass { get => m_Mass; set => m_Mass = value; }
        public float drag { get => m_LinearDamping; set => m_LinearDamping = value; }
        public float angularDamping { get => m_AngularDamping; set => m_AngularDamping = value; }
        public bool isKinematic { get => m_IsKinematic; set => m_IsKinematic = value; }
        public bool useGravity { get => m_UseGravity; set => m_UseGravity = value; }
        public RigidbodyInterpolation interpolation { get => m_Interpolation; set => m_Interpolation = value; }
        public RigidbodyConstraints constraints { get => m_Constraints; set => m_Constraints = value; }
        public CollisionDetectionMode collisionDetectionMode { get => m_CollisionDetection; set => m_CollisionDetection = value; }
        public Vector3 centerOfMass { get => m_CenterOfMass; set => m_CenterOfMass = value; }
        public Vector3 worldCenterOfMass => transform.TransformPoint(m_CenterOfMass);
        public Quaternion inertiaTensorRotation { get => m_InertiaTensorRotation; set => m_InertiaTensorRotation = value; }
        public float maxAngularVelocity { get => m_MaxAngularVelocity; set => m_MaxAngularVelocity = value; }
        public float sleepThreshold { get => m_SleepThreshold; set => m_SleepThreshold = value; }
        public int solverIterations { get => m_SolverIterations; set => m_SolverIterations = value; }
        public int solverVelocityIterations { get => m_SolverVelocityIterations; set => m_SolverVelocityIterations = value; }

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public void MovePosition(Vector3 position) { transform.position = position; }
        public void MoveRotation(Quaternion rot) { transform.rotation = rot; }

        public void ResetCenterOfMass() { m_CenterOfMass = Vector3.zero; }
        public void ResetInertiaTensor() { m_InertiaTensor = Vector3.one; m_InertiaTensorRotation = Quaternion.identity; }

        public Vector3 GetPointVelocity(Vector3 worldPoint) => m_Velocity + Vector3.Cross(m_AngularVelocity, worldPoint - worldCenterOfMass);

        // Forces wake the body; without a solver step they change nothing else.
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force) { sleeping = false; }
        public void AddForce(float x, float y, float z, ForceMode mode = ForceMode.Force) { sleeping = false; }
        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force) { sleeping = false; }
        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force) { sleeping = false; }

        public void Sleep() { sleeping = true; }
        public void WakeUp() { sleeping = false; }
    }
}
