/*
 * Runs a free-fly 3D viewer window on its own background thread, and other threads feed it through
 * static methods. Callers queue meshes, textures, instances, lights and camera jumps, and the loop
 * in Run drains those queues, uploads GPU resources and draws the static geometry, lit or unlit.
 * It also draws an optional Scene3D overlay and, when lighting is on, renders one shadow map for
 * the most dominant light. In pick mode a click either grabs a registered draggable sphere, whose
 * instances it moves and rotates and then reports through TryGetMove, or it casts a ray whose hit
 * point TryGetPick returns. On Windows, queued dock requests can reparent the window into a host
 * window, and every static entry point except those requests does nothing until Show has created
 * an instance.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.MemoryMappedFiles;
using System.IO;
using System.Linq;
using System.Numerics;
using Raylib_cs;

namespace Server76.Launcher.Classes.Rendering;

/// <summary>
/// There is one live instance at a time. GPU state such as shaders, meshes, textures and the
/// framebuffer is created and freed only on the render thread, while other threads touch only
/// locked collections, concurrent queues or volatile flags.
/// </summary>
public sealed class Renderer3D
{
    /// <summary>
    /// Instance transforms are stored with translation in M41..M43, the System.Numerics row-vector
    /// layout that MoveInstances edits directly, and are transposed just before DrawMesh.
    /// </summary>
    static readonly bool TransposeInstanceTransform = true;

    /// <summary>
    /// This is the renderer that the static entry points act on. Show replaces it once the previous
    /// thread has ended, and the finally block in Run clears it.
    /// </summary>
    static Renderer3D? _instance;
    /// <summary>
    /// Guards the creation and teardown of _instance.
    /// </summary>
    static readonly object _gate = new();
    /// <summary>
    /// Other threads can swap this at any time, so Run reads it once per frame into a local and
    /// draws one consistent scene per frame.
    /// </summary>
    volatile Scene3D? _overlay;
    /// <summary>
    /// Checked at the start of every frame. The finally block in Run resets it so the flag does not
    /// carry over to a later renderer.
    /// </summary>
    volatile bool _stop;
    System.Threading.Thread? _thread;
    string _title;
    /// <summary>
    /// ResetStatic sets this flag, and DrainUploads on the render thread then unloads all GPU
    /// meshes and textures, because only that thread can free them.
    /// </summary>
    volatile bool _resetRequested;
    /// <summary>
    /// F5 toggles this, but only after the lit shader has compiled.
    /// </summary>
    volatile bool _lit;
    Shader _litShader;
    /// <summary>
    /// Becomes true once the lit shader has compiled and its uniform locations have been read. It
    /// gates lighting, the F5 toggle and the shader unload.
    /// </summary>
    bool _shaderReady;
    int _locViewPos, _locAmbient, _locLightCount, _locLightPos, _locLightColor, _locLightRadius;
    /// <summary>
    /// Base light added to every lit fragment, so geometry outside every light radius is still
    /// visible.
    /// </summary>
    static readonly Vector3 AmbientColor = new(0.14f, 0.14f, 0.17f);
    /// <summary>
    /// Must equal MAX_LIGHTS in the fragment shader, because the uniform arrays are uploaded at
    /// this fixed length every frame.
    /// </summary>
    const int MaxShaderLights = 128;

    /// <summary>
    /// Framebuffer whose only attachment is the depth texture. A value of 0 means shadow mapping is
    /// unavailable.
    /// </summary>
    uint _shadowFbo;
    Texture2D _shadowTex;
    Shader _depthShader;
    Material _depthMat;
    /// <summary>
    /// True only when both the framebuffer and the depth shader loaded. Together with _lit, it
    /// enables the shadow pass.
    /// </summary>
    bool _shadowReady;
    int _locLightVp, _locShadowMap, _locShadowBias, _locShadowOn, _locShadowLightIndex;
    const int ShadowResolution = 2048;
    const float ShadowFocusAhead = 1500f; // distance ahead of the camera the shadow light looks at
    /// <summary>
    /// Vertical field of view, in degrees, of the perspective camera used for the shadow pass.
    /// </summary>
    const float ShadowFovY = 100f;
    /// <summary>
    /// Depth offset the shader subtracts before comparing against the map. The shader raises it on
    /// surfaces that face away from the light.
    /// </summary>
    const float ShadowBias = 0.0012f;
    const bool TransposeLightVp = true;

    /// <summary>
    /// MoveCameraTo writes this flag after the position and angles, and Run reads it first. The
    /// render thread therefore takes a whole camera request at the top of a frame.
    /// </summary>
    volatile bool _hasPendingCamera;
    Vector3 _pendingCamPos;
    float _pendingYaw, _pendingPitch;

    /// <summary>
    /// Reports a user-closed window once. It clears the flag that Run sets when WindowShouldClose
    /// fires, so a second call returns false until the window is closed again.
    /// </summary>
    public static bool TryConsumeUserClosed()
    {
        if (!_userClosedSignal) return false;
        _userClosedSignal = false;
        return true;
    }

    /// <summary>
    /// Starts the render thread. If a thread is still alive, it only swaps in the new overlay and
    /// ignores the title, and a null overlay keeps the current one. The lock ensures that
    /// concurrent calls create at most one thread.
    /// </summary>
    public static void Show(string title, Scene3D? overlay = null)
    {
        lock (_gate)
        {
            if (_instance is not null)
            {
                var t = _instance._thread;
                // A finished thread leaves a stale instance behind, and the code below replaces
                // it.
                if (t is not null && t.IsAlive)
                {
                    if (overlay is not null)
                        _instance._overlay = overlay;

                    return;
                }
            }

            // The fields are set before the thread starts, so Run sees the title and the first
            // overlay.
            var r = new Renderer3D
            {
                _overlay = overlay,
                _title = title,
            };

            _instance = r;
            // It is a background thread, so it does not keep the process alive. Every Raylib call,
            // including window creation, happens on this thread.
            _instance._thread = new System.Threading.Thread(_instance.Run)
            {
                IsBackground = true,
                Name = "Renderer3D",
            };

            _instance._thread.Start();
        }
    }

    /// <summary>
    /// Replaces the overlay for later frames, and passing null hides it. Calls made before Show
    /// have no effect.
    /// </summary>
    public static void SetOverlay(Scene3D? overlay)
    {
        var r = _instance;
        if (r is not null)
            r._overlay = overlay;
    }

    /// <summary>
    /// Pick mode is static, so it can be set before a window exists. Run frees the cursor while it
    /// is on, and the P key also toggles it.
    /// </summary>
    public static void SetPickMode(bool on) => _pickMode = on;

    public static bool PickMode => _pickMode;


    /// <summary>
    /// Returns queued click positions one per call, in the order the render thread produced them.
    /// Returns false when none are left or no renderer exists.
    /// </summary>
    public static bool TryGetPick(out Vector3 point)
    {
        point = default;
        var r = _instance;
        return r is not null && r._picks.TryDequeue(out point);
    }

    /// <summary>
    /// The render thread fills this from clicks in pick mode, and callers drain it through
    /// TryGetPick.
    /// </summary>
    readonly ConcurrentQueue<Vector3> _picks = new();
    /// <summary>
    /// For each mesh key, holds the raw vertex array kept from UploadMesh for CPU ray tests. Nine
    /// floats make one triangle.
    /// </summary>
    readonly Dictionary<int, float[]> _pickPos = new();
    /// <summary>
    /// For each mesh key, holds the local-space bounds used to skip meshes that a ray cannot hit.
    /// </summary>
    readonly Dictionary<int, (Vector3 Lo, Vector3 Hi)> _pickAabb = new();

    static volatile bool _pickMode;

    /// <summary>
    /// Finds the nearest hit between the ray and all static instances by testing each triangle in
    /// world space. The mesh-local vertices are transformed by each instance's stored matrix, and a
    /// box test against the current best distance first rules out whole instances. Instances whose
    /// mesh has not been uploaded are skipped.
    /// </summary>
    bool PickGeometry(Ray ray, out Vector3 point)
    {
        point = default;
        var best = float.MaxValue;
        var found = false;

        // Holds the instance lock so that callers adding or moving instances cannot change the
        // list during the scan.
        lock (_instanceLock)
        {
            foreach (var inst in _instances)
            {
                if (!_pickPos.TryGetValue(inst.Key, out var v)) continue;
                var m = inst.Transform;

                // Passing best lets the test skip any instance whose box lies entirely beyond the
                // closest hit found so far.
                if (_pickAabb.TryGetValue(inst.Key, out var bb) &&
                    !RayHitsAabb(ray, bb.Lo, bb.Hi, m, best))
                    continue;
                // Only whole triangles are tested, so trailing floats that do not complete a
                // triangle are ignored.
                for (var i = 0; i + 9 <= v.Length; i += 9)
                {
                    var a = Vector3.Transform(new Vector3(v[i], v[i + 1], v[i + 2]), m);
                    var b = Vector3.Transform(new Vector3(v[i + 3], v[i + 4], v[i + 5]), m);
                    var c = Vector3.Transform(new Vector3(v[i + 6], v[i + 7], v[i + 8]), m);

                    // A triangle counts as hit if either winding reports a hit, matching the
                    // double-sided drawing that Run sets up.
                    var col = Raylib.GetRayCollisionTriangle(ray, a, b, c);
                    if (!col.Hit)
                        col = Raylib.GetRayCollisionTriangle(ray, a, c, b); // other winding

                    if (col.Hit && col.Distance < best)
                    {
                        best = col.Distance;
                        point = col.Point;
                        found = true;
                    }
                }
            }
        }

        return found;
    }

    /// <summary>
    /// Transforms all eight local box corners and takes their minimum and maximum, giving a world
    /// axis-aligned box that encloses the transformed one and is looser under rotation. The bits of
    /// the corner index choose lo or hi per axis; for example, i = 5 (binary 101) gives (hi.X,
    /// lo.Y, hi.Z). A hit farther away than maxDist counts as a miss.
    /// </summary>
    static bool RayHitsAabb(Ray ray, Vector3 lo, Vector3 hi, Matrix4x4 m, float maxDist)
    {
        var tl = new Vector3(float.MaxValue);
        var th = new Vector3(float.MinValue);
        for (var i = 0; i < 8; i++)
        {
            var corner = new Vector3(
                (i & 1) == 0 ? lo.X : hi.X,
                (i & 2) == 0 ? lo.Y : hi.Y,
                (i & 4) == 0 ? lo.Z : hi.Z);
            var t = Vector3.Transform(corner, m);
            tl = Vector3.Min(tl, t);
            th = Vector3.Max(th, t);
        }

        var hit = Raylib.GetRayCollisionBox(ray, new BoundingBox(tl, th));
        return hit.Hit && hit.Distance <= maxDist;
    }

    /// <summary>
    /// Fallback pick against the overlay's triangles that keeps the nearest hit. When nothing is
    /// hit it substitutes a point 512 units along the ray, so it reports success in every case.
    /// </summary>
    static bool TryPickPoint(Ray ray, Scene3D? overlay, out Vector3 point)
    {
        point = default;
        var best = float.MaxValue;
        var found = false;

        if (overlay is not null)
        {
            foreach (var t in overlay.Triangles)
            {
                var col = Raylib.GetRayCollisionTriangle(ray, t.A, t.B, t.C);
                if (col.Hit && col.Distance < best)
                {
                    best = col.Distance;
                    point = col.Point;
                    found = true;
                }
            }
        }

        if (!found)
            point = ray.Position + ray.Direction * 512f; // free space: a point along the cursor ray

        return true;
    }

    /// <summary>
    /// Runs a ray-sphere test against each registered draggable and returns the id of the nearest
    /// one hit. It also returns that proxy's Z as the drag plane height. For the unit direction
    /// that GetScreenToWorldRay gives, t = -b ± sqrt(b² - c). For example, an origin 10 units from
    /// the centre of a radius-6 sphere, aimed at it, gives b = -10, c = 64, disc = 36 and t = 4.
    /// </summary>
    int HitDraggable(Ray ray, out float planeZ)
    {
        planeZ = 0f;
        // An id of 0 means no hit, which is why RegisterDraggable rejects 0.
        var hitId = 0;
        var best = float.MaxValue;

        lock (_dragLock)
        {
            foreach (var kv in _draggables)
            {
                var oc = ray.Position - kv.Value.Pos;
                var b = Vector3.Dot(oc, ray.Direction);
                var c = Vector3.Dot(oc, oc) - kv.Value.Radius * kv.Value.Radius;
                var disc = b * b - c;
                if (disc < 0f) continue;

                var t = -b - MathF.Sqrt(disc);
                if (t < 0f)
                    t = -b + MathF.Sqrt(disc); // origin inside the sphere
                // A sphere entirely behind the origin gives two negative roots and is skipped.
                if (t < 0f || t >= best) continue;

                best = t;
                hitId = kv.Key;
                planeZ = kv.Value.Pos.Z;
            }
        }

        return hitId;
    }

    /// <summary>
    /// Returns the proxy currently being dragged, looked up under the drag lock.
    /// </summary>
    DragProxy? GrabbedProxy()
    {
        lock (_dragLock)
        {
            if (_draggables.TryGetValue(_grabId, out var p)) return p;
        }
        // The proxy was cleared by ResetStatic, so the grab is dropped.
        _grabId = 0;
        return null;
    }

    /// <summary>
    /// Intersects the ray with the horizontal plane at height z. It fails when the ray is nearly
    /// parallel to the plane or the plane lies behind the origin. For example, origin z = 100,
    /// direction z = -0.5 and plane z = 0 give t = 200.
    /// </summary>
    static bool RayPlane(Ray ray, float z, out Vector3 point)
    {
        point = default;
        if (MathF.Abs(ray.Direction.Z) < 1e-5f) return false;

        var t = (z - ray.Position.Z) / ray.Direction.Z;
        if (t < 0f) return false;

        point = ray.Position + ray.Direction * t;
        return true;
    }

    /// <summary>
    /// The dictionary and the render loop share this object by reference, and they read and write
    /// its fields under _dragLock. Rot adds up wheel rotations, in radians, since the grab began.
    /// </summary>
    sealed class DragProxy
    {
        public Vector3 Pos;
        public float Radius;
        public Vector3 Rot;
    }
    readonly object _dragLock = new();
    /// <summary>
    /// Keyed by the object id that AddInstance's obj parameter uses to tag instances, so moving a
    /// proxy moves those instances.
    /// </summary>
    readonly Dictionary<int, DragProxy> _draggables = new();

    /// <summary>
    /// Holds the final position and accumulated rotation of each released drag, and TryGetMove
    /// drains it.
    /// </summary>
    readonly ConcurrentQueue<(int Obj, Vector3 Pos, Vector3 Rot)> _moves = new();

    /// <summary>
    /// Only the render thread uses this, except that ResetStatic also zeroes it. A value of 0 means
    /// nothing is grabbed.
    /// </summary>
    int _grabId;
    /// <summary>
    /// Height of the horizontal plane that the grabbed proxy slides on, fixed at grab time.
    /// </summary>
    float _grabPlaneZ;
    /// <summary>
    /// Offset from the cursor's point on the plane to the proxy centre, so a grabbed object keeps
    /// its place relative to the cursor instead of jumping to it.
    /// </summary>
    Vector3 _grabOffset;

    /// <summary>
    /// Adds or updates a grab sphere for an object id. An existing proxy takes the new position and
    /// keeps its old radius unless a positive one is given. A new proxy gets radius 128 when the
    /// given radius is not positive. Id 0 is rejected because HitDraggable uses it to mean no hit.
    /// </summary>
    public static void RegisterDraggable(int obj, Vector3 worldPos, float radius)
    {
        var r = _instance;
        if (r is null || obj == 0) return;

        lock (r._dragLock)
        {
            if (r._draggables.TryGetValue(obj, out var existing))
            {
                existing.Pos = worldPos;
                if (radius > 0) existing.Radius = radius;
            }
            else
            {
                r._draggables[obj] = new DragProxy { Pos = worldPos, Radius = radius > 0 ? radius : 128f };
            }
        }
    }

    /// <summary>
    /// Hands back one completed drag per call, oldest first.
    /// </summary>
    public static bool TryGetMove(out int obj, out Vector3 pos, out Vector3 rot)
    {
        obj = 0; pos = default; rot = default;
        var r = _instance;
        if (r is null || !r._moves.TryDequeue(out var m)) return false;
        obj = m.Obj; pos = m.Pos; rot = m.Rot;
        return true;
    }

    /// <summary>
    /// Shifts each instance tagged with obj by adding delta to the translation row M41..M43. The
    /// instances are record structs in a list, so each changed copy is written back by index.
    /// </summary>
    void MoveInstances(int obj, Vector3 delta)
    {
        lock (_instanceLock)
        {
            for (var i = 0; i < _instances.Count; i++)
            {
                var inst = _instances[i];
                if (inst.Obj != obj) continue;
                var m = inst.Transform;
                m.M41 += delta.X; m.M42 += delta.Y; m.M43 += delta.Z;
                _instances[i] = inst with { Transform = m };
            }
        }
    }

    /// <summary>
    /// Rotates each instance tagged with obj about the pivot by translating the pivot to the
    /// origin, rotating and translating back. With System.Numerics row-vector order, appending this
    /// product after the existing transform applies it in world space. Axis values 0 and 1 select X
    /// and Y, and any other value selects Z.
    /// </summary>
    void RotateInstances(int obj, float theta, int axis, Vector3 pivot)
    {
        var rot = axis == 0 ? Matrix4x4.CreateRotationX(theta)
                : axis == 1 ? Matrix4x4.CreateRotationY(theta)
                : Matrix4x4.CreateRotationZ(theta);

        var delta = Matrix4x4.CreateTranslation(-pivot) * rot * Matrix4x4.CreateTranslation(pivot);

        lock (_instanceLock)
        {
            for (var i = 0; i < _instances.Count; i++)
            {
                var inst = _instances[i];
                if (inst.Obj != obj) continue;
                _instances[i] = inst with { Transform = inst.Transform * delta };
            }
        }
    }

    /// <summary>
    /// Queues raw mesh data for the render thread and keeps the arrays by reference, so later
    /// changes to them reach both the upload and picking. A null or empty vertex array, or a call
    /// made before Show, is dropped.
    /// </summary>
    public static void EnqueueMesh(int key, float[] vertices, float[] texCoords, float[] normals)
    {
        var r = _instance;
        if (r is null) return;
        if (vertices is null || vertices.Length == 0) return;
        r._meshQueue.Enqueue(new MeshUpload(key, vertices, texCoords, normals));
    }

    /// <summary>
    /// Guards swaps of the light list reference. A stored list is never changed afterwards, so a
    /// reader can use its snapshot outside the lock.
    /// </summary>
    readonly object _lightLock = new();
    List<LightSource> _lights = new();
    public static void SetLights(IEnumerable<LightSource>? lights)
    {
        var r = _instance;
        if (r is null) return;

        // Copies the input, so later changes to the caller's sequence do not affect the renderer.
        var items = lights is null ? new List<LightSource>() : new List<LightSource>(lights);

        lock (r._lightLock)
            r._lights = items;
    }

    /// <summary>
    /// Queues RGBA8 pixels for a mesh key. The path is the cache key, so meshes that share a path
    /// share one GPU texture, and a null path falls back to the key's text, giving one texture per
    /// mesh.
    /// </summary>
    public static void SetMeshTexture(int key, string? path, byte[] rgba, int width, int height)
    {
        var r = _instance;
        if (r is null || rgba is null || rgba.Length == 0 || width <= 0 || height <= 0)
            return;
        r._texQueue.Enqueue(new TexUpload(key, path ?? key.ToString(), rgba, width, height));
    }

    /// <summary>
    /// Adds a drawn placement of a mesh key, which may come before the mesh is uploaded, since
    /// drawing and picking skip keys that have no uploaded mesh. With obj 0 the instance never
    /// matches a grab, because draggable ids are never 0.
    /// </summary>
    public static void AddInstance(int key, Matrix4x4 transform, int obj = 0)
    {
        var r = _instance;
        if (r is null) return;
        lock (r._instanceLock)
            r._instances.Add(new MeshInstance(key, transform, obj));
    }

    /// <summary>
    /// Requests a camera jump that is applied at the start of the next frame. The eye goes 120
    /// units above the position, rotation.Z becomes yaw, and rotation.X becomes pitch, clamped to
    /// ±1.55 rad like mouse look.
    /// </summary>
    public static void MoveCameraTo(Vector3 position, Vector3 rotation)
    {
        var r = _instance;
        if (r is null) return;

        r._pendingCamPos = position + new Vector3(0, 0, 120f);
        r._pendingYaw = rotation.Z;
        r._pendingPitch = Math.Clamp(rotation.X, -1.55f, 1.55f);
        r._hasPendingCamera = true;
    }

    /// <summary>
    /// Clears queued uploads, all instances and all drag proxies from any thread. It flags the
    /// render thread to free GPU meshes and textures on its next DrainUploads, and it leaves queued
    /// picks, moves and lights in place.
    /// </summary>
    public static void ResetStatic()
    {
        var r = _instance;
        if (r is null) return;

        while (r._meshQueue.TryDequeue(out _)) { }
        while (r._texQueue.TryDequeue(out _)) { }
        lock (r._instanceLock) r._instances.Clear();
        lock (r._dragLock) r._draggables.Clear();
        r._grabId = 0;
        r._resetRequested = true;
    }

    /// <summary>
    /// Clip distances of the main camera. The shadow pass changes them and then restores these
    /// values.
    /// </summary>
    const float NearPlane = 1f;
    const float FarPlane = 200000f;

    /// <summary>
    /// Speed in units per second. Holding Shift multiplies it by SprintMul, which gives 3072.
    /// </summary>
    const float BaseSpeed = 768f;
    const float SprintMul = 4f;
    /// <summary>
    /// Radians of turn per pixel of mouse movement.
    /// </summary>
    const float MouseSens = 0.0035f;
    /// <summary>
    /// Keeps pitch just short of ±π/2, so forward is never parallel to the Z up axis and the cross
    /// product for right stays nonzero.
    /// </summary>
    const float PitchLimit = 1.55f;

    /// <summary>
    /// Caps on uploads per frame, so a large batch is spread over several frames.
    /// </summary>
    const int MeshUploadsPerFrame = 16;
    const int TexUploadsPerFrame = 8;

    /// <summary>
    /// Passes the world-space position and normal on to the fragment stage, with matModel and
    /// matNormal filled in by Raylib's DrawMesh.
    /// </summary>
    const string LitVertexShader = @"#version 330
in vec3 vertexPosition;
in vec2 vertexTexCoord;
in vec3 vertexNormal;
uniform mat4 mvp;
uniform mat4 matModel;
uniform mat4 matNormal;
out vec2 fragTexCoord;
out vec3 fragPosition;
out vec3 fragNormal;
void main()
{
    fragTexCoord = vertexTexCoord;
    fragPosition = vec3(matModel * vec4(vertexPosition, 1.0));
    fragNormal = normalize(vec3(matNormal * vec4(vertexNormal, 1.0)));
    gl_Position = mvp * vec4(vertexPosition, 1.0);
}";

    /// <summary>
    /// Each fragment gets ambient light plus, for every light within its radius, diffuse N·L and a
    /// weak Blinn-Phong highlight, both scaled by a squared linear falloff. For example, at half
    /// the radius att = (1 - 0.5)² = 0.25. Only the light at shadowLightIndex samples the shadow
    /// map, using a 3x3 filter, so its shadow factor is a multiple of 1/9.
    /// </summary>
    const string LitFragmentShader = @"#version 330
in vec2 fragTexCoord;
in vec3 fragPosition;
in vec3 fragNormal;
uniform sampler2D texture0;
uniform vec4 colDiffuse;
uniform vec3 viewPos;
uniform vec3 ambient;
#define MAX_LIGHTS 128
uniform int lightCount;
uniform vec3 lightPos[MAX_LIGHTS];
uniform vec3 lightColor[MAX_LIGHTS];
uniform float lightRadius[MAX_LIGHTS];
// Dominant-light shadow.
uniform int shadowOn;
uniform int shadowLightIndex;
uniform mat4 lightVP;
uniform sampler2D shadowMap;
uniform float shadowBias;
out vec4 finalColor;

float dominantShadow(vec3 worldPos, float ndotl)
{
    if (shadowOn == 0) return 1.0;
    vec4 p = lightVP * vec4(worldPos, 1.0);
    if (p.w <= 0.0) return 1.0;
    vec3 proj = (p.xyz / p.w) * 0.5 + 0.5; // clip -> [0,1]
    if (proj.z > 1.0 || proj.x < 0.0 || proj.x > 1.0 || proj.y < 0.0 || proj.y > 1.0)
        return 1.0; // outside the shadow frustum: unshadowed
    float bias = max(shadowBias * (1.0 - ndotl), shadowBias * 0.25);
    float current = proj.z - bias;
    vec2 texel = 1.0 / vec2(textureSize(shadowMap, 0));
    float lit = 0.0;
    for (int x = -1; x <= 1; x++)
        for (int y = -1; y <= 1; y++)
            lit += current > texture(shadowMap, proj.xy + vec2(x, y) * texel).r ? 0.0 : 1.0;
    return lit / 9.0;
}

void main()
{
    vec4 tex = texture(texture0, fragTexCoord) * colDiffuse;
    vec3 V = normalize(viewPos - fragPosition);
    vec3 N = normalize(fragNormal);
    if (dot(N, V) < 0.0) N = -N; // geometry is drawn double-sided; light the visible face

    vec3 lighting = ambient;

    // Placed point lights (LGHT), smooth radius falloff; the dominant one is shadowed.
    for (int i = 0; i < lightCount; i++)
    {
        vec3 d = lightPos[i] - fragPosition;
        float dist = length(d);
        if (dist > lightRadius[i]) continue;
        vec3 L = d / max(dist, 0.0001);
        float att = clamp(1.0 - dist / lightRadius[i], 0.0, 1.0);
        att *= att;
        float diff = max(dot(N, L), 0.0);
        float shadow = (i == shadowLightIndex) ? dominantShadow(fragPosition, diff) : 1.0;
        vec3 contrib = lightColor[i] * diff * att;
        vec3 H = normalize(L + V);
        contrib += lightColor[i] * pow(max(dot(N, H), 0.0), 32.0) * 0.12 * att * diff;
        lighting += contrib * shadow;
    }

    finalColor = vec4(tex.rgb * lighting, tex.a);
}";

    /// <summary>
    /// Used for the depth-only pass. The colour it writes goes nowhere, because the shadow
    /// framebuffer has only a depth attachment.
    /// </summary>
    const string DepthVertexShader = @"#version 330
in vec3 vertexPosition;
uniform mat4 mvp;
void main() { gl_Position = mvp * vec4(vertexPosition, 1.0); }";

    const string DepthFragmentShader = @"#version 330
out vec4 fragColor;
void main() { fragColor = vec4(1.0); }";

    /// <summary>
    /// Compiles the lit shader, caches its uniform locations and then tries to set up shadow
    /// mapping. If the shader is invalid it returns before _shaderReady is set, and an exception
    /// leaves the flag false, so lighting stays unavailable and F5 does nothing.
    /// </summary>
    void LoadLightingShader()
    {
        try
        {
            _litShader = Raylib.LoadShaderFromMemory(LitVertexShader, LitFragmentShader);
            if (!Raylib.IsShaderValid(_litShader)) return;

            _locViewPos = Raylib.GetShaderLocation(_litShader, "viewPos");
            _locAmbient = Raylib.GetShaderLocation(_litShader, "ambient");
            _locLightCount = Raylib.GetShaderLocation(_litShader, "lightCount");
            _locLightPos = Raylib.GetShaderLocation(_litShader, "lightPos");
            _locLightColor = Raylib.GetShaderLocation(_litShader, "lightColor");
            _locLightRadius = Raylib.GetShaderLocation(_litShader, "lightRadius");
            _shaderReady = true;

            // Shadow setup reads uniform locations from _litShader, so it has to follow a
            // successful load.
            InitShadowMap();
        }
        catch
        {
            _shaderReady = false;
        }
    }

    /// <summary>
    /// Builds a framebuffer with a ShadowResolution-square depth texture and wraps that texture id
    /// in a Texture2D, so it can be bound to the shadowMap sampler. An incomplete framebuffer is
    /// released, leaving _shadowFbo at 0 and _shadowReady false.
    /// </summary>
    void InitShadowMap()
    {
        _shadowFbo = Rlgl.LoadFramebuffer();
        if (_shadowFbo == 0) return;
        Rlgl.EnableFramebuffer(_shadowFbo);
        var depthId = Rlgl.LoadTextureDepth(ShadowResolution, ShadowResolution, false);
        Rlgl.FramebufferAttach(_shadowFbo, depthId, FramebufferAttachType.Depth, FramebufferAttachTextureType.Texture2D, 0);
        var ok = Rlgl.FramebufferComplete(_shadowFbo);
        Rlgl.DisableFramebuffer();
        if (!ok) { Rlgl.UnloadFramebuffer(_shadowFbo); _shadowFbo = 0; return; }

        // Binding needs only the id; the other fields describe the texture to Raylib.
        _shadowTex = new Texture2D
        {
            Id = depthId,
            Width = ShadowResolution,
            Height = ShadowResolution,
            Mipmaps = 1,
            Format = PixelFormat.UncompressedR32,
        };

        _depthShader = Raylib.LoadShaderFromMemory(DepthVertexShader, DepthFragmentShader);
        _depthMat = Raylib.LoadMaterialDefault();
        _depthMat.Shader = _depthShader;

        _locLightVp = Raylib.GetShaderLocation(_litShader, "lightVP");
        _locShadowMap = Raylib.GetShaderLocation(_litShader, "shadowMap");
        _locShadowBias = Raylib.GetShaderLocation(_litShader, "shadowBias");
        _locShadowOn = Raylib.GetShaderLocation(_litShader, "shadowOn");
        _locShadowLightIndex = Raylib.GetShaderLocation(_litShader, "shadowLightIndex");

        _shadowReady = Raylib.IsShaderValid(_depthShader);
    }

    /// <summary>
    /// Renders the depth of static geometry from the chosen light into the shadow framebuffer and
    /// returns the light's world-to-clip matrix. The light aims at a point ShadowFocusAhead units
    /// in front of the viewer, and its near and far planes scale with the light radius; radius 1000
    /// gives near 20 and far 1500. The up vector switches to Y when the aim is nearly vertical, so
    /// the look-at basis stays well defined. Run calls it after BeginDrawing and before the main 3D
    /// mode, and it restores the viewport and main clip planes when done.
    /// </summary>
    Matrix4x4 RenderShadowPass(LightSource caster, Vector3 camPos, Vector3 forward)
    {
        var toward = camPos + forward * ShadowFocusAhead - caster.Position;
        // If the focus point coincides with the light, it falls back to the camera's forward
        // direction rather than normalizing a zero vector.
        if (toward.LengthSquared() < 1e-4f) toward = forward;
        toward = Vector3.Normalize(toward);
        var up = MathF.Abs(toward.Z) > 0.99f ? Vector3.UnitY : Vector3.UnitZ;

        var cam = new Camera3D(caster.Position, caster.Position + toward, up, ShadowFovY, CameraProjection.Perspective);
        var depthNear = MathF.Max(4f, caster.Radius * 0.02f);
        var depthFar = MathF.Max(depthNear + 16f, caster.Radius * 1.5f);

        // Flushes pending draws first, so they do not land in the shadow framebuffer.
        Rlgl.DrawRenderBatchActive();
        Rlgl.EnableFramebuffer(_shadowFbo);
        Rlgl.Viewport(0, 0, ShadowResolution, ShadowResolution);
        Rlgl.SetClipPlanes(depthNear, depthFar);
        Rlgl.ClearScreenBuffers();
        Raylib.BeginMode3D(cam);

        // Captured after BeginMode3D, while the light camera's matrices are the current ones.
        var mv = Rlgl.GetMatrixModelview();
        var prj = Rlgl.GetMatrixProjection();

        DrawStaticDepth();

        Raylib.EndMode3D();
        Rlgl.DrawRenderBatchActive();
        Rlgl.DisableFramebuffer();
        Rlgl.Viewport(0, 0, Raylib.GetScreenWidth(), Raylib.GetScreenHeight());
        Rlgl.SetClipPlanes(NearPlane, FarPlane);

        // World->light clip matrix (glm column-major layout stored row-wise in System.Numerics.Matrix4x4),
        // converted to the column-vector convention the GL shader uses.
        return Matrix4x4.Transpose(Matrix4x4.Multiply(mv, prj));
    }

    /// <summary>
    /// Walks the instances the same way DrawStaticMeshes does, but with the depth material and an
    /// unconditional transpose.
    /// </summary>
    void DrawStaticDepth()
    {
        lock (_instanceLock)
        {
            foreach (var inst in _instances)
            {
                if (!_meshes.TryGetValue(inst.Key, out var mesh)) continue;
                Matrix4x4 tm = Matrix4x4.Transpose(inst.Transform);
                Raylib.DrawMesh(mesh, _depthMat, tm);
            }
        }
    }

    /// <summary>
    /// Takes the MaxShaderLights lights nearest the camera and packs them into fixed-length arrays
    /// that match the shader uniforms. The shadow caster is the light with the highest radius /
    /// (distance + 1). For example, radius 200 at distance 49 scores 4 and beats radius 600 at
    /// distance 299, which scores 2. ShadowIndex stays -1 with no lights or no positive radius, and
    /// that disables the shadow pass.
    /// </summary>
    FrameLights SelectFrameLights(Vector3 camPos)
    {
        List<LightSource> snapshot;
        // Reading the reference is enough, because SetLights stores a fresh list instead of
        // changing the old one.
        lock (_lightLock) snapshot = _lights;

        var chosen = snapshot
            .OrderBy(l => Vector3.DistanceSquared(l.Position, camPos))
            .Take(MaxShaderLights)
            .ToList();

        var f = new FrameLights
        {
            Pos = new Vector3[MaxShaderLights],
            Col = new Vector3[MaxShaderLights],
            Rad = new float[MaxShaderLights],
            Count = chosen.Count,
            ShadowIndex = -1,
        };

        var bestScore = 0f;
        for (var i = 0; i < chosen.Count; i++)
        {
            f.Pos[i] = chosen[i].Position;
            f.Col[i] = chosen[i].Color;
            f.Rad[i] = chosen[i].Radius;

            var d = Vector3.Distance(chosen[i].Position, camPos);
            var score = chosen[i].Radius / (d + 1f);
            if (score > bestScore)
            {
                bestScore = score;
                f.ShadowIndex = i;
                f.ShadowLight = chosen[i];
            }
        }
        return f;
    }

    /// <summary>
    /// Uploads all MaxShaderLights slots each frame. The shader reads only the first Count, and the
    /// unused slots stay zero.
    /// </summary>
    void UploadFrameLights(FrameLights f, Vector3 camPos)
    {
        Raylib.SetShaderValue(_litShader, _locViewPos, camPos, ShaderUniformDataType.Vec3);
        Raylib.SetShaderValue(_litShader, _locAmbient, AmbientColor, ShaderUniformDataType.Vec3);
        Raylib.SetShaderValue(_litShader, _locLightCount, f.Count, ShaderUniformDataType.Int);
        Raylib.SetShaderValueV(_litShader, _locLightPos, f.Pos, ShaderUniformDataType.Vec3, MaxShaderLights);
        Raylib.SetShaderValueV(_litShader, _locLightColor, f.Col, ShaderUniformDataType.Vec3, MaxShaderLights);
        Raylib.SetShaderValueV(_litShader, _locLightRadius, f.Rad, ShaderUniformDataType.Float, MaxShaderLights);
    }

    /// <summary>
    /// Always writes shadowOn and the index, so a frame without shadows switches them off. The
    /// matrix, bias and map are bound only when shadows are on.
    /// </summary>
    void SetShadowUniforms(bool on, Matrix4x4 lightVp, int shadowIndex)
    {
        Raylib.SetShaderValue(_litShader, _locShadowOn, on ? 1 : 0, ShaderUniformDataType.Int);
        Raylib.SetShaderValue(_litShader, _locShadowLightIndex, shadowIndex, ShaderUniformDataType.Int);
        if (!on) return;
        Raylib.SetShaderValueMatrix(_litShader, _locLightVp, lightVp);
        Raylib.SetShaderValue(_litShader, _locShadowBias, ShadowBias, ShaderUniformDataType.Float);
        Raylib.SetShaderValueTexture(_litShader, _locShadowMap, _shadowTex);
    }

    /// <summary>
    /// Frees GPU textures and meshes and clears the material and pick data. Instances stay in their
    /// list and are skipped until their mesh key is uploaded again.
    /// </summary>
    void UnloadStatic()
    {
        foreach (var t in _texturesByPath.Values) Raylib.UnloadTexture(t);
        _texturesByPath.Clear();
        foreach (var m in _meshes.Values) Raylib.UnloadMesh(m);
        _meshes.Clear();
        _materials.Clear();
        _pickPos.Clear();
        _pickAabb.Clear();
    }

    /// <summary>
    /// Body of the render thread. It creates the window, then each frame applies dock requests,
    /// drains uploads, takes any camera jump, handles look, movement and pick or drag input,
    /// renders the optional shadow pass, and draws the scene, overlay, labels and help text. The
    /// loop ends on _stop or when the window asks to close. The finally block clears the singleton
    /// and the static window state even if setup throws, so a later Show can start again.
    /// </summary>
    unsafe void Run()
    {
        try
        {
            Raylib.SetConfigFlags(ConfigFlags.ResizableWindow | ConfigFlags.Msaa4xHint);
            Raylib.SetTraceLogLevel(TraceLogLevel.Warning);
            Raylib.InitWindow(1280, 800, _title);
            Raylib.SetTargetFPS(60);

            // Kept in a static field so dock requests and focus calls can reach the native window.
            _hwnd = (nint)Raylib.GetWindowHandle();

            // Culling is off so meshes show from both sides, which the shader's normal flip and
            // the two-winding pick test match.
            Rlgl.DisableBackfaceCulling();
            Rlgl.SetClipPlanes(NearPlane, FarPlane);

            // Mouse look starts with the cursor captured, and pick mode frees it later.
            Raylib.DisableCursor();

            LoadLightingShader();

            // The start position comes from the overlay if Show was given one; otherwise it is the
            // origin.
            var camPos = _overlay?.CameraStart ?? Vector3.Zero;
            var yaw = 0f;
            var pitch = 0f;

            // Z is up throughout, and yaw 0 looks along +Y.
            var cam = new Camera3D(
                camPos,
                camPos + Vector3.UnitY,
                Vector3.UnitZ,
                60f,
                CameraProjection.Perspective);

            var pickHeld = false;

            while (!_stop)
            {
                if (Raylib.WindowShouldClose())
                {
                    // Lets the owner learn through TryConsumeUserClosed that the user closed the
                    // window, as distinct from a stop request.
                    _userClosedSignal = true;
                    break;
                }

                // Dock changes and uploads run before input and drawing, so their effects show in
                // the same frame.
                ApplyDockRequests();

                DrainUploads();

                if (_hasPendingCamera)
                {
                    camPos = _pendingCamPos;
                    yaw = _pendingYaw;
                    pitch = _pendingPitch;
                    _hasPendingCamera = false;
                }

                // Read once, so the cursor state and the input handling below agree for the whole
                // frame.
                var picking = _pickMode;
                if (picking != pickHeld)
                {
                    if (picking) Raylib.EnableCursor();
                    else Raylib.DisableCursor();
                    pickHeld = picking;
                }

                var dt = Raylib.GetFrameTime();
                var delta = Raylib.GetMouseDelta();
                if (!picking)
                {
                    yaw += delta.X * MouseSens;
                    pitch = Math.Clamp(pitch - delta.Y * MouseSens, -PitchLimit, PitchLimit);
                }

                // Yaw turns about Z from +Y toward +X, and pitch tilts toward +Z. For example, yaw
                // π/2 and pitch 0 give forward (1, 0, 0) and right (0, -1, 0).
                var forward = Vector3.Normalize(new Vector3(
                    MathF.Sin(yaw) * MathF.Cos(pitch),
                    MathF.Cos(yaw) * MathF.Cos(pitch),
                    MathF.Sin(pitch)));
                var right = Vector3.Normalize(Vector3.Cross(forward, Vector3.UnitZ));

                // Scaled by frame time, so movement speed does not depend on the frame rate.
                var speed = BaseSpeed * (Raylib.IsKeyDown(KeyboardKey.LeftShift) ? SprintMul : 1f) * dt;
                if (Raylib.IsKeyDown(KeyboardKey.W)) camPos += forward * speed;
                if (Raylib.IsKeyDown(KeyboardKey.S)) camPos -= forward * speed;
                if (Raylib.IsKeyDown(KeyboardKey.A)) camPos -= right * speed;
                if (Raylib.IsKeyDown(KeyboardKey.D)) camPos += right * speed;
                if (Raylib.IsKeyDown(KeyboardKey.Space)) camPos += Vector3.UnitZ * speed;
                if (Raylib.IsKeyDown(KeyboardKey.LeftControl)) camPos -= Vector3.UnitZ * speed;

                if (Raylib.IsKeyPressed(KeyboardKey.F5) && _shaderReady) _lit = !_lit;
                // A click inside the docked window raises it and gives it keyboard focus.
                if (_isDocked)
                {
                    if (Raylib.IsMouseButtonPressed(MouseButton.Left) || Raylib.IsMouseButtonPressed(MouseButton.Right))
                        NativeDock.Focus(_hwnd);
                }

                // P toggles pick mode for the next frame, while this frame keeps the value read
                // above.
                if (Raylib.IsKeyPressed(KeyboardKey.P))
                    _pickMode = !_pickMode;

                cam.Position = camPos;
                cam.Target = camPos + forward;
                cam.Up = Vector3.UnitZ;

                var overlay = _overlay;

                if (picking)
                {
                    if (Raylib.IsMouseButtonPressed(MouseButton.Left))
                    {
                        var ray = Raylib.GetScreenToWorldRay(Raylib.GetMousePosition(), cam);
                        // A draggable under the cursor takes priority over a point pick.
                        var hitId = HitDraggable(ray, out var hitZ);
                        if (hitId != 0)
                        {
                            _grabId = hitId;
                            _grabPlaneZ = hitZ;
                            lock (_dragLock) _draggables[hitId].Rot = Vector3.Zero; // fresh orientation
                            Vector3 droppedPos;
                            lock (_dragLock) droppedPos = _draggables[hitId].Pos;
                            // If the ray misses the plane at grab time, the offset is zero and the
                            // object snaps to the cursor's plane point on the first drag.
                            _grabOffset = RayPlane(ray, hitZ, out var planePoint) ? droppedPos - planePoint : Vector3.Zero;
                        }
                        else
                        {
                            // Static geometry is tried first, and the overlay or free-space
                            // fallback runs only when no instance triangle is hit.
                            if (PickGeometry(ray, out var gpoint))
                                _picks.Enqueue(gpoint);
                            else if (TryPickPoint(ray, overlay, out var spoint))
                                _picks.Enqueue(spoint);
                        }
                    }
                    else if (_grabId != 0 && Raylib.IsMouseButtonDown(MouseButton.Left) && GrabbedProxy() is { } held)
                    {
                        // While the button is held, the cursor ray meets the fixed plane and the
                        // object follows it, keeping the grab offset.
                        var ray = Raylib.GetScreenToWorldRay(Raylib.GetMousePosition(), cam);
                        if (RayPlane(ray, _grabPlaneZ, out var pt))
                        {
                            var newPos = pt + _grabOffset;
                            Vector3 oldPos;
                            lock (_dragLock) oldPos = held.Pos;
                            var d = newPos - oldPos;
                            // Skips tiny moves, so instance transforms are not rewritten with a
                            // near-zero delta.
                            if (d.LengthSquared() > 0.0001f)
                            {
                                MoveInstances(_grabId, d);
                                lock (_dragLock) held.Pos = newPos;
                            }
                        }

                        // Each wheel notch turns the object π/12 (15°) about its centre: Shift
                        // selects X, Left Ctrl selects Y, and otherwise Z.
                        var wheel = Raylib.GetMouseWheelMove();
                        if (wheel != 0)
                        {
                            var axis = Raylib.IsKeyDown(KeyboardKey.LeftShift) ? 0
                                     : Raylib.IsKeyDown(KeyboardKey.LeftControl) ? 1
                                     : 2;
                            var step = wheel * (MathF.PI / 12f);

                            Vector3 pivot;
                            lock (_dragLock) pivot = held.Pos;
                            RotateInstances(_grabId, step, axis, pivot);
                            lock (_dragLock)
                            {
                                // DragProxy is a class, so changing p changes the stored proxy.
                                var p = held;
                                if (axis == 0) p.Rot.X += step;
                                else if (axis == 1) p.Rot.Y += step;
                                else p.Rot.Z += step;
                            }
                        }
                    }
                    else if (_grabId != 0 && Raylib.IsMouseButtonReleased(MouseButton.Left) && GrabbedProxy() is { } released)
                    {
                        // Only the release reports the move; dragging changes only the renderer's
                        // own instance and proxy copies.
                        Vector3 mp, mr;
                        lock (_dragLock) { mp = released.Pos; mr = released.Rot; }
                        _moves.Enqueue((_grabId, mp, mr));
                        _grabId = 0;
                    }
                }
                else if (_grabId != 0)
                {
                    // Leaving pick mode during a drag drops the grab without reporting a move.
                    _grabId = 0;
                }

                // When unlit, default leaves ShadowIndex at 0, but shadowThisFrame also requires
                // _lit, so no shadow pass runs.
                var lightsThisFrame = (_lit && _shaderReady) ? SelectFrameLights(camPos) : default;
                var shadowThisFrame = _lit && _shadowReady && lightsThisFrame.ShadowIndex >= 0;

                Raylib.BeginDrawing();
                // The shadow pass runs after BeginDrawing but before the main clear and 3D mode,
                // because it binds its own framebuffer and viewport.
                var lightVp = Matrix4x4.Identity;
                if (shadowThisFrame)
                    lightVp = RenderShadowPass(lightsThisFrame.ShadowLight, camPos, forward);

                Raylib.ClearBackground(new Color(20, 20, 28, 255));
                // The main clip planes are set again before the main 3D mode begins.
                Rlgl.SetClipPlanes(NearPlane, FarPlane);
                Raylib.BeginMode3D(cam);
                // Uniforms are set before drawing, because DrawStaticMeshes gives the lit shader
                // to each material it draws.
                if (_lit && _shaderReady)
                {
                    UploadFrameLights(lightsThisFrame, camPos);
                    SetShadowUniforms(shadowThisFrame, lightVp, lightsThisFrame.ShadowIndex);
                }
                DrawStaticMeshes(_lit && _shaderReady);

                if (overlay is not null)
                {
                    foreach (var t in overlay.Triangles)
                        Raylib.DrawTriangle3D(t.A, t.B, t.C, t.Color);

                    foreach (var l in overlay.Lines)
                        Raylib.DrawLine3D(l.A, l.B, l.Color);

                    foreach (var box in overlay.Boxes)
                        Raylib.DrawCubeWiresV(box.Center, box.Size, box.Color);
                }

                Raylib.EndMode3D();

                // Labels are drawn in 2D after EndMode3D. Labels behind the camera are skipped,
                // since GetWorldToScreen would still give them a screen position.
                if (overlay is not null)
                {
                    foreach (var lab in overlay.Labels)
                    {
                        if (Vector3.Dot(forward, lab.Position - camPos) <= 0f)
                            continue;

                        var s = Raylib.GetWorldToScreen(lab.Position, cam);
                        Raylib.DrawText(lab.Text, (int)s.X, (int)s.Y, 16, lab.Color);
                    }
                }

                Raylib.DrawFPS(8, 8);
                Raylib.DrawText("WASD move  •  Space/Ctrl up/down  •  Shift sprint  •  Mouse look  •  Esc close",
                    8, Raylib.GetScreenHeight() - 24, 16, Color.RayWhite);

                if (picking)
                    Raylib.DrawText("PICK MODE: click to set placement position  •  toggle off in CK76",
                        8, Raylib.GetScreenHeight() - 44, 16, Color.Gold);

                if (_shaderReady)
                    Raylib.DrawText(_lit ? "F5: lighting ON" : "F5: lighting off",
                        8, 30, 18, _lit ? Color.Lime : Color.Gray);

                Raylib.EndDrawing();
            }

            // Reached only when the loop ends normally; an exception skips these unloads and goes
            // straight to the finally block.
            UnloadStatic();
            if (_shaderReady) Raylib.UnloadShader(_litShader);
            if (_shadowReady)
            {
                Raylib.UnloadShader(_depthShader);
                if (_shadowFbo != 0) Rlgl.UnloadFramebuffer(_shadowFbo);
            }
            Raylib.EnableCursor();
            Raylib.CloseWindow();
        }
        finally
        {
            lock (_gate)
            {
                // Clears the singleton only if it still refers to this renderer.
                if (ReferenceEquals(_instance, this))
                    _instance = null;
            }

            // Resets the static window state, so a new renderer does not act on the old handle or
            // on stale dock requests.
            _hwnd = default;
            _undockPending = _dockPending = false;
            _stop = false;
        }
    }

    /// <summary>
    /// Any thread fills these queues, and DrainUploads empties them on the render thread.
    /// </summary>
    readonly ConcurrentQueue<MeshUpload> _meshQueue = new();
    readonly ConcurrentQueue<TexUpload> _texQueue = new();
    /// <summary>
    /// Guards _instances, which callers change while the render thread draws and picks.
    /// </summary>
    readonly object _instanceLock = new();
    readonly List<MeshInstance> _instances = new();
    /// <summary>
    /// Meshes, materials and textures are read and written only on the render thread, so they have
    /// no lock.
    /// </summary>
    readonly Dictionary<int, Mesh> _meshes = new();
    readonly Dictionary<int, Material> _materials = new();
    /// <summary>
    /// Case-insensitive, so paths that differ only in letter case share one texture.
    /// </summary>
    readonly Dictionary<string, Texture2D> _texturesByPath = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Draws each instance whose mesh has been uploaded. Material is a struct copied out of the
    /// dictionary, so assigning the lit shader changes only this draw's copy, and unlit frames
    /// still use the stored default shader.
    /// </summary>
    void DrawStaticMeshes(bool useLit)
    {
        lock (_instanceLock)
        {
            foreach (var inst in _instances)
            {
                if (!_meshes.TryGetValue(inst.Key, out var mesh)) continue;
                // Each uploaded mesh gets its material in the same UploadMesh call.
                var material = _materials[inst.Key];
                if (useLit) material.Shader = _litShader;

                var instanceTransform = TransposeInstanceTransform
                    ? Matrix4x4.Transpose(inst.Transform)
                    : inst.Transform;
                Raylib.DrawMesh(mesh, material, instanceTransform);
            }
        }
    }

    /// <summary>
    /// Applies a pending reset before any new uploads, so data queued after ResetStatic is not
    /// freed along with the old set. It then uploads at most 16 meshes and 8 textures this frame.
    /// </summary>
    void DrainUploads()
    {
        if (_resetRequested)
        {
            _resetRequested = false;
            UnloadStatic();
        }

        var uploaded = 0;
        while (uploaded < MeshUploadsPerFrame && _meshQueue.TryDequeue(out var m))
        {
            UploadMesh(m);
            uploaded++;
        }

        var textureUploaded = 0;
        while (textureUploaded < TexUploadsPerFrame && _texQueue.TryDequeue(out var t))
        {
            UploadTexture(t);
            textureUploaded++;
        }
    }

    /// <summary>
    /// Builds a Raylib mesh from flat, non-indexed triangles, with 3 floats per vertex and 3
    /// vertices per triangle; for example, 27 floats give 9 vertices and 3 triangles. A key that is
    /// already uploaded is ignored until a reset. Normals are copied only when their length matches
    /// the vertices. The vertex array and its local bounds are also kept for picking, and a default
    /// material is created for a later texture.
    /// </summary>
    unsafe void UploadMesh(MeshUpload m)
    {
        if (_meshes.ContainsKey(m.Key)) return;

        var vertexCount = m.Vertices.Length / 3;
        var triangleCount = vertexCount / 3;

        // Fewer than 9 floats cannot form a triangle, so nothing is uploaded or made pickable.
        if (triangleCount == 0) return;

        var mesh = new Mesh(vertexCount, triangleCount);
        mesh.AllocVertices();

        m.Vertices.AsSpan().CopyTo(mesh.VerticesAs<float>());

        if (m.TexCoords is not null && m.TexCoords.Length > 0)
        {
            mesh.AllocTexCoords();
            m.TexCoords.AsSpan().CopyTo(mesh.TexCoordsAs<float>());
        }

        if (m.Normals is not null && m.Normals.Length > 0 && m.Normals.Length == m.Vertices.Length)
        {
            mesh.AllocNormals();
            m.Normals.AsSpan().CopyTo(mesh.NormalsAs<float>());
        }

        // The dynamic flag is false, so the buffers are uploaded as static data.
        Raylib.UploadMesh(ref mesh, false);
        _meshes[m.Key] = mesh;
        _materials[m.Key] = Raylib.LoadMaterialDefault();

        _pickPos[m.Key] = m.Vertices;

        var mn = new Vector3(float.MaxValue);
        var mx = new Vector3(float.MinValue);
        for (var i = 0; i + 3 <= m.Vertices.Length; i += 3)
        {
            var p = new Vector3(m.Vertices[i], m.Vertices[i + 1], m.Vertices[i + 2]);
            mn = Vector3.Min(mn, p);
            mx = Vector3.Max(mx, p);
        }
        _pickAabb[m.Key] = (mn, mx);
    }

    /// <summary>
    /// Attaches a texture to a mesh's material. If the mesh has not been uploaded, the request goes
    /// back to the end of the queue for a later frame and still counts against this frame's limit.
    /// Pixels are turned into a texture once per path and reused from the cache. The array is
    /// pinned only for the LoadTextureFromImage call that sends it to the GPU.
    /// </summary>
    unsafe void UploadTexture(TexUpload t)
    {
        if (!_materials.TryGetValue(t.Key, out var mat))
        {
            _texQueue.Enqueue(t);
            return;
        }

        if (!_texturesByPath.TryGetValue(t.Path, out var tex))
        {
            fixed (byte* ptr = t.Rgba)
            {
                var img = new Image
                {
                    Data = ptr,
                    Width = t.Width,
                    Height = t.Height,
                    Mipmaps = 1,
                    Format = PixelFormat.UncompressedR8G8B8A8,
                };
                tex = Raylib.LoadTextureFromImage(img);
            }

            _texturesByPath[t.Path] = tex;
        }

        // Material is a struct, so the changed copy is written back to the dictionary.
        Raylib.SetMaterialTexture(ref mat, MaterialMapIndex.Albedo, tex);
        _materials[t.Key] = mat;
    }

    /// <summary>
    /// A point light in world units. Radius is where its light falls to zero, and it also sizes the
    /// depth range of the shadow pass.
    /// </summary>
    public readonly record struct LightSource(Vector3 Position, Vector3 Color, float Radius);

    /// <summary>
    /// Work items handed from caller threads to the render thread.
    /// </summary>
    readonly record struct MeshUpload(int Key, float[] Vertices, float[] TexCoords, float[] Normals);
    readonly record struct TexUpload(int Key, string Path, byte[] Rgba, int Width, int Height);
    /// <summary>
    /// Transform maps mesh-local space to world space, with translation in M41..M43, and Obj ties
    /// the instance to a draggable id.
    /// </summary>
    readonly record struct MeshInstance(int Key, Matrix4x4 Transform, int Obj);
    /// <summary>
    /// Win32 helpers that make the render window a child of a host window and turn it back into a
    /// top-level window. The render thread calls them, and only after OperatingSystem.IsWindows or
    /// a successful dock.
    /// </summary>
    static class NativeDock
    {
        const int GwlStyle = -16;
        const long WsChild = 0x40000000L;
        const long WsPopup = 0x80000000L;
        const long WsCaption = 0x00C00000L;
        const long WsThickFrame = 0x00040000L;
        const long WsVisible = 0x10000000L;
        const uint SwpFrameChanged = 0x0020;
        const uint SwpShowWindow = 0x0040;
        const uint SwpNoZOrder = 0x0004;

        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        static extern nint SetParent(nint child, nint newParent);

        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true, EntryPoint = "GetWindowLongPtr")]
        static extern nint GetWindowLongPtr(nint hWnd, int nIndex);

        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true, EntryPoint = "SetWindowLongPtr")]
        static extern nint SetWindowLongPtr(nint hWnd, int nIndex, nint dwNewLong);

        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        static extern bool SetWindowPos(nint hWnd, nint after, int x, int y, int cx, int cy, uint flags);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern nint SetFocus(nint hWnd);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern bool BringWindowToTop(nint hWnd);

        /// <summary>
        /// Raises the window and gives it keyboard focus. Native errors are caught here, so input
        /// handling does not throw.
        /// </summary>
        public static void Focus(nint child)
        {
            if (child == nint.Zero)
                return;

            try
            {
                BringWindowToTop(child);
                SetFocus(child);
            }
            catch { }
        }

        /// <summary>
        /// Removes the popup, caption and thick-frame styles, adds child and visible, and then
        /// reparents the window and places it at (x, y) with size w×h inside the parent.
        /// SwpFrameChanged makes Windows redraw the frame with the new style.
        /// </summary>
        public static void Dock(nint child, nint parent, int x, int y, int w, int h)
        {
            if (child == nint.Zero || parent == nint.Zero)
                return;

            long style = GetWindowLongPtr(child, GwlStyle);
            style = (style & ~(WsPopup | WsCaption | WsThickFrame)) | WsChild | WsVisible;
            SetWindowLongPtr(child, GwlStyle, (nint)style);
            SetParent(child, parent);
            SetWindowPos(child, nint.Zero, x, y, w, h, SwpNoZOrder | SwpFrameChanged | SwpShowWindow);
        }

        /// <summary>
        /// Reverses Dock by restoring a top-level window with a caption and resizable border at a
        /// fixed 1280x800 size. Unlike Dock, it removes the parent before changing the style.
        /// </summary>
        public static void Undock(nint child)
        {
            if (child == nint.Zero)
                return;

            long style = GetWindowLongPtr(child, GwlStyle);
            style = (style & ~WsChild) | WsPopup | WsCaption | WsThickFrame | WsVisible;
            SetParent(child, nint.Zero);
            SetWindowLongPtr(child, GwlStyle, (nint)style);
            SetWindowPos(child, nint.Zero, 120, 120, 1280, 800, SwpNoZOrder | SwpFrameChanged | SwpShowWindow);
        }
    }

    /// <summary>
    /// The render thread sets this when the user closes the window, and TryConsumeUserClosed clears
    /// it. Being static, it outlives the instance.
    /// </summary>
    static volatile bool _userClosedSignal;
    /// <summary>
    /// Native handle of the render window, zero while no window exists. ApplyDockRequests does
    /// nothing while it is zero.
    /// </summary>
    static IntPtr _hwnd;
    /// <summary>
    /// Any thread sets the request flags and the render thread consumes them, while _isDocked
    /// tracks the last state that was applied.
    /// </summary>
    static volatile bool _dockPending, _undockPending, _isDocked;
    static IntPtr _dockParent;
    /// <summary>
    /// Written before _dockPending is set, so the render thread sees them together with the flag.
    /// </summary>
    static int _dockX, _dockY, _dockW, _dockH;

    /// <summary>
    /// Records a dock or undock request for the render thread to apply on its next frame. A dock
    /// request cancels a pending undock and the reverse, so the latest request wins. Width and
    /// height are raised to at least 16, and requests made while no window exists wait until the
    /// loop has a handle.
    /// </summary>
    public static void RequestDock(IntPtr parent, int x, int y, int w, int h, bool dock)
    {
        if (dock)
        {
            _dockParent = parent;
            _dockX = x;
            _dockY = y;
            _dockW = Math.Max(16, w);
            _dockH = Math.Max(16, h);
            _undockPending = false;
            _dockPending = true;
        }
        else
        {
            _dockPending = false;
            _undockPending = true;
        }
    }

    /// <summary>
    /// Runs once per frame on the render thread, and on other platforms it discards pending
    /// requests. Dock is handled before undock, so if both flags are seen set the window ends up
    /// undocked. Native failures are caught and leave _isDocked unchanged.
    /// </summary>
    void ApplyDockRequests()
    {
        if (_hwnd == IntPtr.Zero)
            return;
        // Docking reparents through the Windows API; elsewhere the window stays floating.
        if (!OperatingSystem.IsWindows())
        {
            _dockPending = _undockPending = false;
            return;
        }

        if (_dockPending)
        {
            // Cleared before the call, so a failing request is not retried every frame.
            _dockPending = false;
            try
            {
                NativeDock.Dock(_hwnd, _dockParent, _dockX, _dockY, _dockW, _dockH);
                _isDocked = true;
            }
            catch
            {
            }
        }

        if (_undockPending)
        {
            _undockPending = false;
            try
            {
                NativeDock.Undock(_hwnd);
                _isDocked = false;
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Per-frame light data sized for the shader arrays. Only the first Count entries are valid,
    /// and ShadowIndex is -1 when no light casts the shadow.
    /// </summary>
    struct FrameLights
    {
        public Vector3[] Pos;
        public Vector3[] Col;
        public float[] Rad;
        public int Count;
        public int ShadowIndex;
        public LightSource ShadowLight;
    }
}
