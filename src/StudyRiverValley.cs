/*
 * Builds the mill river at runtime. Build adds this component under a new root, and BuildRiver
 * creates the materials, a water ribbon between sampled bank points, a chain of box colliders and
 * a merged rock mesh along both banks, two docks, and the mill with its wheel. The public static
 * Center and Width give the lane's centre x and half-width for any z, and Reserved gives the
 * mill's footprint. The public Mechanism, Gates and Current methods hide the renderers of objects
 * passed in and then dress, realign or replace those objects to match the river. Meshes and
 * materials made here are kept in lists and destroyed in OnDestroy.
 */
using System.Collections.Generic;
using TalbeRen.Boats;
using UnityEngine;

// River of the motion study: the water lane, the banks with their colliders,
// the docks and a watermill with its turning wheel.
public sealed class StudyRiverValley : MonoBehaviour {
    /// <summary>
    /// Meshes made at runtime are not freed along with their GameObjects, so each one passed to
    /// MakeMesh is recorded here for OnDestroy.
    /// </summary>
    readonly List<Mesh> meshes = new();
    readonly List<Material> materials = new();
    Material stone, wood, iron, cloth, foam;
    /// <summary>
    /// Collects one rock blob per bank segment in BuildRiver, then becomes a single mesh.
    /// </summary>
    StudyForest.Geometry banks;

    /// <summary>
    /// Centre x of the water lane at depth z is a sine of amplitude 1.8; for example, Center(-1) =
    /// 1.8·sin(43·0.046) ≈ 1.65.
    /// </summary>
    public static float Center(float z) => 1.8f * Mathf.Sin((z + 44f) * 0.046f);
    /// <summary>
    /// True when (x, z) lies within 7 in x and 9 in z, each widened by margin, of the point that
    /// Mill uses for the mill at z = -1.
    /// </summary>
    public static bool Reserved(float x, float z, float margin = 0) =>
        Mathf.Abs(x - (Center(-1) - Width(-1) - 5.8f)) < 7f + margin &&
        Mathf.Abs(z + 1) < 9f + margin;
    /// <summary>
    /// This is a half-width, since the banks sit at Center ± Width. It is 10 up to z = -42, eases
    /// to 14 by z = -26, holds 14 until z = 12, then eases to 9 by z = 44 and stays there, because
    /// SmoothStep clamps its input.
    /// </summary>
    public static float Width(float z) => z < -26 ?
        Mathf.Lerp(10, 14, Mathf.SmoothStep(0, 1, (z + 42) / 16f)) : z < 12 ? 14 :
        Mathf.Lerp(14, 9, Mathf.SmoothStep(0, 1, (z - 12) / 32f));
    public static StudyRiverValley Build(Transform parent) {
        var root = new GameObject("Rio do moinho - composicao"); root.transform.SetParent(parent, false);
        var river = root.AddComponent<StudyRiverValley>(); river.BuildRiver(); return river;
    }
    Material Mat(string name, Color color) {
        var m = new Material(Shader.Find("Study/RecoveredSurface")) { name = name, color = color };
        materials.Add(m); return m;
    }
    void BuildRiver() {
        stone = Mat("Pedra de margem", new Color(.24f, .27f, .23f));
        wood = Mat("Madeira do moinho", new Color(.25f, .13f, .055f));
        iron = Mat("Ferragens", new Color(.12f, .16f, .15f));
        cloth = Mat("Bandeiras de percurso", new Color(.54f, .35f, .13f));
        foam = Mat("Espuma da corrente", new Color(.30f, .52f, .45f));
        // Foam is created by Mat and only then switched to the particle shader, so it stays in the
        // tracked list; Current uses it for its particles.
        foam.shader = Shader.Find("Study/RecoveredParticles");
        foam.color = Color.white;
        foam.SetFloat("_SrcBlend", 5); foam.SetFloat("_DstBlend", 10);
        foam.SetFloat("_SoftDisc", 1); foam.renderQueue = 3000;

        // Samples both banks every 1.5 units from z = -240 to about 259.5, which gives roughly 334
        // point pairs at height .15; the ribbon, colliders and rocks all come from these lists.
        var left = new List<Vector3>(); var right = new List<Vector3>();
        banks = new StudyForest.Geometry(1);
        for (float z = -240; z <= 260; z += 1.5f) {
            float c = Center(z), w = Width(z);
            left.Add(new Vector3(c - w, .15f, z)); right.Add(new Vector3(c + w, .15f, z));
        }
        StudyCourseWater.Ribbon(transform, left, right);
        // Each consecutive pair of samples on each bank gets a collider box and a rock blob.
        // Outward is pure ±x, not perpendicular to the segment.
        for (int i = 0; i < left.Count - 1; i++) for (int side = 0; side < 2; side++) {
            var a = side == 0 ? left[i] : right[i]; var b = side == 0 ? left[i + 1] : right[i + 1];
            var flow = (b - a).normalized; var outward = Vector3.right * (side == 0 ? -1 : 1);
            var collider = new GameObject("Margem fisica do rio");
            collider.transform.SetParent(transform, false);
            // With width .9 and centre .38 beyond the bank line, the box's inner face reaches
            // roughly .07 into the water; LookRotation lays its length along the segment.
            collider.transform.position = (a + b) * .5f + outward * .38f + Vector3.up * .5f;
            collider.transform.rotation = Quaternion.LookRotation(flow);
            var box = collider.AddComponent<BoxCollider>();
            // The extra .15 of length makes neighbouring boxes overlap, so there are no gaps at
            // the joints.
            box.size = new Vector3(.9f, 1.05f, Vector3.Distance(a, b) + .15f);
            // Rock height varies between .40 and .70 with segment and side.
            float height = .55f + .15f * Mathf.Sin(i * 1.73f + side);
            banks.Blob((a + b) * .5f + outward * .7f + Vector3.up * .12f,
                new Vector3(1.25f, height, 1.25f), 0);
        }
        MakeMesh("Margens rochosas conectadas", banks.Mesh("Margens rochosas conectadas"),
            transform, new[] { stone });
        Dock(1, -43, 6); Dock(-1, 43, 5); Mill();
    }
    /// <summary>
    /// Decorative cube. Destroy only takes effect at the end of the frame, so the collider is also
    /// disabled at once; bank collision comes from BuildRiver's boxes.
    /// </summary>
    GameObject Piece(string name, Transform parent, Vector3 local, Vector3 size, Material mat) {
        var g = GameObject.CreatePrimitive(PrimitiveType.Cube); g.name = name;
        g.transform.SetParent(parent, false); g.transform.localPosition = local;
        g.transform.localScale = size; g.GetComponent<Renderer>().sharedMaterial = mat;
        var c = g.GetComponent<Collider>(); c.enabled = false; Destroy(c);
        return g;
    }
    /// <summary>
    /// Places a cube in the parent's local space, centred between a and b, with z scale equal to
    /// their distance and local z turned from a to b. The parent defaults to the river root.
    /// </summary>
    void Beam(string name, Vector3 a, Vector3 b, float thickness, Material mat, Transform parent = null) {
        var g = Piece(name, parent ? parent : transform, (a + b) * .5f,
            new Vector3(thickness, thickness, Vector3.Distance(a, b)), mat);
        g.transform.localRotation = Quaternion.LookRotation(b - a);
    }
    /// <summary>
    /// side is +1 for the right bank and -1 for the left, and sx is 1.8 beyond that bank. For
    /// Dock(1, -43, 6), Width is 10 and Center ≈ .08, so sx ≈ 11.9 and eleven planks run every .55
    /// from z = -46 to -40.5.
    /// </summary>
    void Dock(int side, float z, float length) {
        float sx = Center(z) + side * Width(z) + side * 1.8f;
        for (float t = -length * .5f; t < length * .5f; t += .55f)
            Piece("Tabuas do cais", transform,
                new Vector3(sx, .73f, z + t), new Vector3(4.1f, .2f, .48f), wood);
        // Four posts stand at the corners, 1.75 either side of sx and .3 in from each end.
        for (int a = -1; a <= 1; a += 2) for (int b = -1; b <= 1; b += 2)
                Piece("Estacas do cais", transform,
                new Vector3(sx + a * 1.75f, .25f, z + b * (length * .5f - .3f)),
                new Vector3(.3f, 2, .3f), wood);
        // Two mooring lines run away from the water, from 2 to 6 beyond sx, spreading in z and
        // sloping down from .95 to .5.
        for (int end = -1; end <= 1; end += 2)
            Beam("Amarra do cais", new Vector3(sx + side * 2, .95f, z + end * 2),
                new Vector3(sx + side * 6, .5f, z + end * 3), .13f, wood);
    }
    void Mill() {
        // This is the same x that Reserved uses: 1.65 − 14 − 5.8 ≈ -18.15, so the 7-wide
        // foundation spans about -21.65 to -14.65.
        float z = -1, x = Center(z) - Width(z) - 5.8f;
        Piece("Fundacao do moinho", transform, new Vector3(x, .65f, z), new Vector3(7, 1.3f, 10), stone);
        Piece("Casa do moinho", transform, new Vector3(x, 3.1f, z), new Vector3(6, 4, 8), wood);
        for (int s = -1; s <= 1; s += 2)
            Piece("Telhado de duas aguas", transform, new Vector3(x + s * 1.6f, 5.5f, z),
                new Vector3(3.9f, .35f, 9), iron).transform.localRotation = Quaternion.Euler(0, 0, -s * 24);
        // Windows, frame posts and bracing sit at x + 3.02, 3.08 and 3.15, each just beyond the
        // river-facing wall at x + 3, so the layers do not share a surface.
        for (int side = -1; side <= 1; side += 2)
            Piece("Janela do moinho", transform,
                new Vector3(x + 3.02f, 3.1f, z + side * 2), new Vector3(.08f, 1.1f, 1.1f), iron);
        for (float f = -4; f <= 4; f += 2) Piece("Estrutura de madeira da fachada", transform,
            new Vector3(x + 3.08f, 3.1f, z + f), new Vector3(.18f, 4.2f, .18f), iron);
        Beam("Contraventamento da fachada", new Vector3(x + 3.15f, 1.2f, z - 4), new Vector3(x + 3.15f, 5, z), .18f, iron);
        Beam("Contraventamento da fachada", new Vector3(x + 3.15f, 5, z),
            new Vector3(x + 3.15f, 1.2f, z + 4), .18f, iron);
        // The hub sits .2 inside the left bank line, at about x = -12.15.
        WaterWheel(Center(z) - Width(z) + .2f, z);
        // Walkway planks follow the left bank 1 unit outside it from z = -16 to 18.8; Mechanism
        // puts its support pillar on this same line.
        for (float t = -16; t < 19; t += .6f) Piece("Passarela na margem", transform,
             new Vector3(Center(t) - Width(t) - 1, 1, t), new Vector3(2.2f, .22f, .54f), wood);
    }
    /// <summary>
    /// The wheel object carries StudyRiverWheel, which spins it about local x, so rims, spokes and
    /// paddles lie in its y-z plane at radius 2.9.
    /// </summary>
    void WaterWheel(float x, float z) {
        var g = new GameObject("Roda de agua do moinho"); g.transform.SetParent(transform, false);
        g.transform.localPosition = new Vector3(x, 3.05f, z); g.AddComponent<StudyRiverWheel>();
        // Twelve 30° segments each get a rim beam on both faces at x = ±.5 and a paddle turned to
        // their angle; every other segment also gets spokes, six per face.
        for (int i = 0; i < 12; i++) {
            float a = i * Mathf.PI / 6, b = (i + 1) * Mathf.PI / 6;
            var p = new Vector3(0, Mathf.Cos(a) * 2.9f, Mathf.Sin(a) * 2.9f);
            var q = new Vector3(0, Mathf.Cos(b) * 2.9f, Mathf.Sin(b) * 2.9f);
            for (int side = -1; side <= 1; side += 2) {
                var offset = Vector3.right * side * .5f;
                Beam("Aro da roda", p + offset, q + offset, .22f, wood, g.transform);
                if (i % 2 == 0)
                    Beam("Raio da roda", offset, p + offset, .18f, iron, g.transform);
            }
            Piece("Pa da roda", g.transform, p, new Vector3(1.5f, .22f, .8f), wood)
                .transform.localRotation = Quaternion.AngleAxis(a * Mathf.Rad2Deg, Vector3.right);
        }
        // The axle is parented to the river root, so it does not spin. It runs from about -15.65
        // to -11.35 and reaches into the house, whose wall is near -15.15.
        Beam("Eixo ligado ao moinho", new Vector3(x - 3.5f, 3.05f, z),
            new Vector3(x + .8f, 3.05f, z), .45f, iron);
    }
    /// <summary>
    /// The rotor's own renderers are hidden and replaced by a 14-long arm with seven iron bands at
    /// x = -6 to 6, parented to the rotor so they turn with it. The base, post and support go under
    /// the river root, so they stay fixed.
    /// </summary>
    public void Mechanism(GameObject rotor) {
        foreach (var r in rotor.GetComponentsInChildren<Renderer>()) r.enabled = false;
        Piece("Braco de madeira giratorio", rotor.transform, Vector3.zero,
            new Vector3(14, 1.53f, 1.2f), wood);
        for (int i = -3; i <= 3; i++)
            Piece("Cinta de ferro do braco", rotor.transform, new Vector3(i * 2, 0, 0),
                new Vector3(.22f, 1.59f, 1.26f), iron);
        var p = rotor.transform.position;
        Piece("Base do eixo", transform, new Vector3(p.x, .2f, p.z),
            new Vector3(1.6f, 1.5f, 1.6f), stone);
        Piece("Eixo vertical do mecanismo", transform, new Vector3(p.x, 1.9f, p.z),
            new Vector3(.65f, 4, .65f), wood);
        // This is the walkway line at the rotor's z, which is where the support beam starts and
        // its pillar stands.
        float bridge = Center(p.z) - Width(p.z) - 1;
        Beam("Suporte conectado a passarela", new Vector3(bridge, 4.1f, p.z),
            new Vector3(p.x, 4.1f, p.z), .35f, wood);
        Piece("Pilar do suporte na margem", transform, new Vector3(bridge, 2.1f, p.z),
            new Vector3(.4f, 4.2f, .4f), wood);
    }
    /// <summary>
    /// Only checkpoint and finish zones are changed. Colliders on the zone object itself stay
    /// enabled, while the zone is moved to the lane centre at height 1 and its box spans the full
    /// width, for example 2 × 14 = 28 at z = 0.
    /// </summary>
    public void Gates(Transform level) {
        foreach (var zone in level.GetComponentsInChildren<TalbeRen.Track.RaceZone>()) {
            if (zone.Kind != TalbeRen.Track.RaceZone.ZoneKind.Checkpoint
                && zone.Kind != TalbeRen.Track.RaceZone.ZoneKind.Finish) continue;
            foreach (var r in zone.GetComponentsInChildren<Renderer>()) r.enabled = false;
            foreach (var c in zone.GetComponentsInChildren<Collider>())
                if (c.gameObject != zone.gameObject) c.enabled = false;
            float z = zone.transform.position.z, w = Width(z);
            zone.transform.position = new Vector3(Center(z), 1, z);
            var collider = zone.GetComponent<BoxCollider>();
            if (collider) collider.size = new Vector3(w * 2, 6, 1.2f);
        }
    }
    /// <summary>
    /// Swaps a source marker for a foam emitter at its x and z; a null or destroyed source does
    /// nothing.
    /// </summary>
    public void Current(GameObject source) {
        if (!source) return;
        foreach (var hidden in source.GetComponentsInChildren<Renderer>()) hidden.enabled = false;
        var g = new GameObject("Espuma que acompanha a corrente");
        // The object stays inactive until the particle system is configured, so it does not start
        // playing with default settings.
        g.SetActive(false); g.transform.SetParent(transform, false);
        g.transform.position = new Vector3(source.transform.position.x, .2f,
            source.transform.position.z);
        // Particles have no start speed and move only at 1.8 along world +z, so each drifts 1.8 to
        // 3.6 units over its 1–2 s life. At 14 per second, at most about 28 are alive at once,
        // under the cap of 40.
        var p = g.AddComponent<ParticleSystem>(); var main = p.main;
        main.startLifetime = new ParticleSystem.MinMaxCurve(1, 2);
        main.startSpeed = 0; main.startSize = new ParticleSystem.MinMaxCurve(.1f, .25f);
        main.startColor = new Color(.32f, .55f, .45f, .22f);
        main.simulationSpace = ParticleSystemSimulationSpace.World; main.maxParticles = 40;
        var emit = p.emission; emit.rateOverTime = 14;
        var shape = p.shape; shape.shapeType = ParticleSystemShapeType.BoxEdge;
        shape.scale = new Vector3(4, .01f, 2);
        var velocity = p.velocityOverLifetime; velocity.enabled = true;
        velocity.space = ParticleSystemSimulationSpace.World;
        velocity.x = 0; velocity.y = 0; velocity.z = 1.8f;
        var color = p.colorOverLifetime; color.enabled = true;
        var gradient = new Gradient();
        // Alpha rises from 0 to full at 20% of life and falls back to 0, multiplying the start
        // colour's .22 alpha.
        gradient.SetKeys(new[] { new GradientColorKey(Color.white, 0),
            new GradientColorKey(Color.white, 1) },
            new[] { new GradientAlphaKey(0,0), new GradientAlphaKey(1,.2f),
                new GradientAlphaKey(0,1) });
        color.color = gradient;
        var r = g.GetComponent<ParticleSystemRenderer>();
        r.sharedMaterial = foam; r.renderMode = ParticleSystemRenderMode.Stretch;
        g.SetActive(true); p.Play();
    }

    void MakeMesh(string name, Mesh mesh, Transform parent, Material[] mats) {
        meshes.Add(mesh);
        var g = new GameObject(name); g.transform.SetParent(parent, false);
        g.AddComponent<MeshFilter>().sharedMesh = mesh;
        g.AddComponent<MeshRenderer>().sharedMaterials = mats;
    }
    /// <summary>
    /// The null checks skip any mesh or material already destroyed.
    /// </summary>
    void OnDestroy() {
        foreach (var m in meshes) if (m) Destroy(m);
        foreach (var m in materials) if (m) Destroy(m);
    }
}

public sealed class StudyRiverWheel : MonoBehaviour {
    /// <summary>
    /// At 13° per second a full revolution takes about 27.7 s.
    /// </summary>
    void Update() => transform.Rotate(Vector3.right, Time.deltaTime * 13f, Space.Self);
}

// Rumble pin: turns the rotor through the ordered headings, holding each one
// before a smooth turn to the next.
public sealed class StudyRotatingArenaPin : MonoBehaviour {
    /// <summary>
    /// One cycle lasts 24.4 s: 22 s holding a heading, then 2.4 s turning to the next.
    /// </summary>
    public const float HoldSeconds = 22f;
    public const float TurnSeconds = 2.4f;
    TalbeRen.Boats.NetworkBoat boat;
    /// <summary>
    /// Counts only the time Update lets through, so a paused cycle resumes where it stopped.
    /// </summary>
    float elapsed;
    static readonly float[] Headings = { 0f, 180f, 90f, 270f };
    public float Heading { get; private set; }
    public bool Turning { get; private set; }
    public Vector3 Forward => transform.forward;
    /// <summary>
    /// Sets heading 0 at once. Without this call, boat stays null and Update never moves the pin.
    /// </summary>
    public void Initialize(TalbeRen.Boats.NetworkBoat owner) { boat = owner; Apply(0f); }

    // Heading at the given time; Update advances the pin through this same function.
    public static float AngleAt(float seconds, out bool turning) {
        // For example, at 23.6 s, i = 0 and t = 23.6, so turning is true, u = SmoothStep(1.6/2.4)
        // ≈ .74, and the angle is 0 + 180 × .74 ≈ 133°.
        seconds = Mathf.Max(0f, seconds);
        const float period = HoldSeconds + TurnSeconds;
        int i = Mathf.FloorToInt(seconds / period); float t = seconds - i * period;
        // DeltaAngle takes the shorter signed way, so 180 → 90 turns by -90, and 270 → 0 turns by
        // +90 to end at 360, the same rotation as the 0 that the next period starts from.
        float a = Headings[i % Headings.Length], b = Headings[(i + 1) % Headings.Length];
        turning = t >= HoldSeconds;
        float u = Mathf.SmoothStep(0, 1, Mathf.Clamp01((t - HoldSeconds) / TurnSeconds));
        return a + Mathf.DeltaAngle(a, b) * u;
    }
    void Apply(float time) {
        Heading = AngleAt(time, out bool p); Turning = p;
        transform.localRotation = Quaternion.Euler(0, Heading, 0);
    }
    void Update() {
        // The pin advances only while its boat is alive and the race is a rumble that allows
        // movement and has no winner.
        var race = TalbeRen.Networking.RaceState.Instance;
        if (!boat || boat.IsDead || !race || !race.IsRumble || !race.CanMove
            || race.HasWinner) return;
        elapsed += Time.deltaTime; Apply(elapsed);
    }
}
