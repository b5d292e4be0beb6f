// Stand-in for UnityEngine.Rigidbody: holds the body's settings and state and gathers forces and torques per ForceMode; each
// physics step (Physics.Simulate) integrates them with gravity, damping, the angular speed cap and the constraints (world
// axes), turning the body about its centre of mass with an inertia taken from its colliders' boxes. Kinematic bodies take no
// forces; MovePosition/MoveRotation land at the next step.
using System;

namespace UnityEngine
{
    public class Rigidbody : Component
    {
        [SerializeField] Vector3 m_Velocity, m_AngularVelocity;
        [SerializeField] float m_Mass = 1f, m_LinearDamping, m_AngularDamping = 0.05f;
        [SerializeField] bool m_IsKinematic, m_UseGravity = true;
        [SerializeField] RigidbodyInterpolation m_Interpolation;
        [SerializeField] RigidbodyConstraints m_Constraints;
        [SerializeField] CollisionDetectionMode m_CollisionDetection;
        [SerializeField] Vector3 m_CenterOfMass;
        [SerializeField] Quaternion m_InertiaTensorRotation = Quaternion.identity;
        [SerializeField] float m_MaxAngularVelocity = 50f, m_SleepThreshold = 0.005f;
        [SerializeField] int m_SolverIterations = 6, m_SolverVelocityIterations = 1;
        bool sleeping;
        // Gathered since the last step: accelerations (m/s², rad/s²) and velocity changes.
        Vector3 accel, deltaV, angularAccel, angularDeltaV;
        Vector3? movePosition;
        Quaternion? moveRotation;
        // The inertia per unit mass about the principal axes, from the colliders; worked out again after each step.
        Vector3? unitInertia;

        public Rigidbody() { Physics.Register(this); }

        public Vector3 linearVelocity { get => m_Velocity; set { m_Velocity = value; sleeping = false; } }
        public Vector3 velocity { get => linearVelocity; set => linearVelocity = value; }
        public Vector3 angularVelocity { get => m_AngularVelocity; set { m_AngularVelocity = value; sleeping = false; } }
        public float mass { get => m_Mass; set => m_Mass = value; }
        public float drag { get => m_LinearDamping; set => m_LinearDamping = value; }
        public float angularDamping { get => m_AngularDamping; set => m_AngularDamping = value; }
        public bool isKinematic { get => m_IsKinematic; set => m_IsKinematic = value; }
        public bool useGravity { get => m_UseGravity; set => m_UseGravity = value; }
        /// <summary>
        /// interpolation, collisionDetectionMode and the solver iteration counts are only stored in
        /// this stub, and Integrate reads none of them, whereas Unity uses them to smooth the
        /// transform, catch fast movers and tune the solver.
        /// </summary>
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
        public void MovePosition(Vector3 position) { movePosition = position; }
        public void MoveRotation(Quaternion rot) { moveRotation = rot; }

        public void ResetCenterOfMass() { m_CenterOfMass = Vector3.zero; }
        public void ResetInertiaTensor() { unitInertia = null; m_InertiaTensorRotation = Quaternion.identity; }

        public Vector3 GetPointVelocity(Vector3 worldPoint) => m_Velocity + Vector3.Cross(m_AngularVelocity, worldPoint - worldCenterOfMass);

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (m_IsKinematic) return;
            sleeping = false;
            switch (mode)
            {
                case ForceMode.Force: accel += force / m_Mass; break;
                case ForceMode.Acceleration: accel += force; break;
                case ForceMode.Impulse: deltaV += force / m_Mass; break;
                default: deltaV += force; break;
            }
        }
        public void AddForce(float x, float y, float z, ForceMode mode = ForceMode.Force) => AddForce(new Vector3(x, y, z), mode);

        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            if (m_IsKinematic) return;
            sleeping = false;
            switch (mode)
            {
                case ForceMode.Force: angularAccel += PerInertia(torque); break;
                case ForceMode.Acceleration: angularAccel += torque; break;
                case ForceMode.Impulse: angularDeltaV += PerInertia(torque); break;
                default: angularDeltaV += torque; break;
            }
        }

        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force)
        {
            AddForce(force, mode);
            AddTorque(Vector3.Cross(position - worldCenterOfMass, force), mode);
        }

        /// <summary>
        /// A body goes to sleep here only through Sleep, because sleepThreshold is stored but never
        /// read; Unity also puts a body to sleep by itself once its energy falls below the
        /// threshold. Setting a velocity, adding a force or torque, or calling WakeUp clears the
        /// flag.
        /// </summary>
        public void Sleep() { sleeping = true; }
        public void WakeUp() { sleeping = false; }

        internal bool Dynamic => !m_IsKinematic && this && gameObject.activeInHierarchy;

        // A world torque divided by the inertia about the principal axes (in the body's frame).
        Vector3 PerInertia(Vector3 torque)
        {
            Quaternion frame = transform.rotation * m_InertiaTensorRotation;
            Vector3 local = Quaternion.Inverse(frame) * torque, i = (unitInertia ??= UnitInertia()) * m_Mass;
            return frame * new Vector3(local.x / i.x, local.y / i.y, local.z / i.z);
        }

        // A solid box around the body's own colliders, as seen in its frame.
        Vector3 UnitInertia()
        {
            Quaternion toLocal = Quaternion.Inverse(transform.rotation);
            Vector3 com = worldCenterOfMass;
            Bounds? box = null;
            foreach (var c in GetComponentsInChildren<Collider>())
            {
                if (!c.InWorld || c.isTrigger || c.attachedRigidbody != this) continue;
                c.OrientedBox(out var center, out var rot, out var half);
                for (int k = 0; k < 8; k++)
                {
                    Vector3 corner = toLocal * (center + rot * new Vector3((k & 1) == 0 ? -half.x : half.x, (k & 2) == 0 ? -half.y : half.y, (k & 4) == 0 ? -half.z : half.z) - com);
                    if (box == null) box = new Bounds(corner, Vector3.zero);
                    else { var b = box.Value; b.Encapsulate(corner); box = b; }
                }
            }
            Vector3 s = box?.size ?? Vector3.one;
            return new Vector3(Math.Max(1e-4f, (s.y * s.y + s.z * s.z) / 12f), Math.Max(1e-4f, (s.x * s.x + s.z * s.z) / 12f), Math.Max(1e-4f, (s.x * s.x + s.y * s.y) / 12f));
        }

        // Frozen axes take no motion.
        internal Vector3 FreeMotion(Vector3 v) => Free(v, RigidbodyConstraints.FreezePositionX);
        Vector3 Free(Vector3 v, RigidbodyConstraints x)
        {
            int first = (int)x;
            if (((int)m_Constraints & first) != 0) v.x = 0f;
            if (((int)m_Constraints & first << 1) != 0) v.y = 0f;
            if (((int)m_Constraints & first << 2) != 0) v.z = 0f;
            return v;
        }

        // One step of dt seconds.
        internal void Integrate(float dt)
        {
            Vector3 a = accel, dv = deltaV, aa = angularAccel, adv = angularDeltaV;
            accel = deltaV = angularAccel = angularDeltaV = Vector3.zero;
            unitInertia = null;
            if (movePosition.HasValue) { transform.position = movePosition.Value; movePosition = null; }
            if (moveRotation.HasValue) { transform.rotation = moveRotation.Value; moveRotation = null; }
            if (m_IsKinematic || sleeping) return;

            Vector3 v = m_Velocity + (a + (m_UseGravity ? Physics.gravity : Vector3.zero)) * dt + dv;
            Vector3 w = m_AngularVelocity + aa * dt + adv;
            v *= 1f / (1f + dt * m_LinearDamping);
            w *= 1f / (1f + dt * m_AngularDamping);
            if (w.magnitude > m_MaxAngularVelocity) w = w.normalized * m_MaxAngularVelocity;
            m_Velocity = Free(v, RigidbodyConstraints.FreezePositionX);
            m_AngularVelocity = Free(w, RigidbodyConstraints.FreezeRotationX);

            Vector3 com = worldCenterOfMass, p = transform.position;
            float angle = m_AngularVelocity.magnitude * dt;
            if (angle > 0f)
            {
                Quaternion turn = Quaternion.AngleAxis(angle * Mathf.Rad2Deg, m_AngularVelocity.normalized);
                transform.rotation = turn * transform.rotation;
                p = com + turn * (p - com);
            }
            transform.position = p + m_Velocity * dt;
        }
    }
}
