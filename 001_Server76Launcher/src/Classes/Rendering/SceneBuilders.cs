using System.Numerics;
using Raylib_cs;
using Server76.Common;
using Server76.Logic.ESM.Raw;
using Server76.Logic.World.Classes;

namespace Server76.Launcher.Classes.Rendering;

/// <summary>Turns loaded game data into a <see cref="Scene3D"/>.</summary>
public static class SceneBuilders
{
    // Simple directional lighting: an ambient floor plus a diffuse term.
    private const float Ambient = 0.35f, Diffuse = 0.65f;

    /// <summary>One triangle, shaded against a fixed light direction: two-sided when
    /// FLAG_LIGHTING is set, one-sided otherwise, and tinted by <see cref="TriangleColor"/>.</summary>
    public static void AddShadedTriangle(Scene3D scene, Vector3 a, Vector3 b, Vector3 c, TriFlags flags)
    {
        // The winding order a→b→c decides which side the normal points to. Swapping two vertices
        // flips which face counts as front in the one-sided case.
        Vector3 n = Vector3.Normalize(Vector3.Cross(b - a, c - a));
        float alpha = flags.HasFlag(TriFlags.FLAG_LIGHTING)
            ? MathF.Abs(Vector3.Dot(n, -LightDir))                   // two-sided: back faces lit like the front
            : MathF.Max(0f, Vector3.Dot(n, -LightDir));              // one-sided: back faces get ambient only
        // Ambient + Diffuse is 1, so r stays within 0.35..1 and Shade only darkens. For example,
        // gray 160 becomes 56 at alpha 0 and stays 160 at alpha 1.
        float r = Ambient + Diffuse * alpha;
        scene.AddTriangle(a, b, c, Shade(TriangleColor(flags), r));
    }

    /// <summary>Draws a placed actor as wire-box + heading needle +
    /// name label at <paramref name="position"/>.</summary>
    public static void AddActor(Scene3D scene, Vector3 position, float headingZ, string name, Color color)
    {
        // The center is raised by half the 128 height so the box's base rests at the position.
        scene.AddWireBox(position + new Vector3(0, 0, 64), new Vector3(32, 32, 128), color);
        // Heading is in radians around Z: 0 points along +Y and π/2 along +X.
        Vector3 facing = new(MathF.Sin(headingZ), MathF.Cos(headingZ), 0);
        // Ten units above the 128-tall box top; the label sits another 14 above this.
        Vector3 eyeTop = position + new Vector3(0, 0, 138);
        scene.AddLine(eyeTop, eyeTop + facing * 48f, color);
        scene.AddLabel(position + new Vector3(0, 0, 152), name ?? "?", Color.White);
    }

    /// <summary>Scene of the given triangles plus each actor as a box +
    /// heading needle + name label.</summary>
    public static Scene3D BuildActorOverlay(Vector3 origin, IEnumerable<Triangle>? triangles, IEnumerable<Actor>? actors)
    {
        // The pivot is lifted 128 above origin, matching the height of an actor box.
        Scene3D scene = new() { CameraStart = origin + new Vector3(0, 0, 128) };
        if (triangles != null)
            foreach (Triangle tri in triangles)
                AddShadedTriangle(scene, tri.A, tri.B, tri.C, tri.Flags);
        if (actors != null)
        {
            Color edge = new(50, 205, 50, 255);
            foreach (Actor actor in actors)
                AddActor(scene, actor.Position, actor.Rotation.Z, actor.Name, edge);
        }
        return scene;
    }

    /// <summary>Pathfinding footprint for a cell: each navmesh triangle drawn
    /// as a shaded patch.</summary>
    public static void AddNavmesh(Scene3D scene, IEnumerable<CellVisualNavTriangle>? navmesh)
    {
        if (navmesh == null) return;
        foreach (CellVisualNavTriangle tri in navmesh)
            AddShadedTriangle(scene, tri.A, tri.B, tri.C, tri.Flags);
    }

    /// <summary>Multiplies a color's RGB by a factor, clamped to 0..255, opaque.</summary>
    public static Color Shade(Color c, float s) => new(
        (byte)Math.Clamp((int)MathF.Round(c.R * s), 0, 255),
        (byte)Math.Clamp((int)MathF.Round(c.G * s), 0, 255),
        (byte)Math.Clamp((int)MathF.Round(c.B * s), 0, 255),
        (byte)255);

    /// <summary>Flat color per triangle flag (later flags win), light gray otherwise.</summary>
    public static Color TriangleColor(TriFlags flags)
    {
        // Each matching flag overwrites the previous color, so with FLAG_WALL and FLAG_BLOCKING
        // both set the result is dark khaki.
        byte r = 160, g = 160, b = 160;
        if (flags.HasFlag(TriFlags.FLAG_LIGHTING))          { r = 60;  g = 120; b = 200; }   // blue
        if (flags.HasFlag(TriFlags.FLAG_WALL))              { r = 2;   g = 255; b = 255; }   // cyan
        if (flags.HasFlag(TriFlags.FLAG_OCCLUDE))           { r = 140; g = 140; b = 140; }   // gray
        if (flags.HasFlag(TriFlags.FLAG_HIDDEN))            { r = 110; g = 110; b = 110; }   // dark gray
        if (flags.HasFlag(TriFlags.FLAG_PROBE_LOCATION))    { r = 200; g = 120; b = 160; }   // pink
        if (flags.HasFlag(TriFlags.FLAG_FX))                { r = 180; g = 60;  b = 60; }    // brown-red
        if (flags.HasFlag(TriFlags.FLAG_BLOCKING))          { r = 120; g = 100; b = 80; }    // dark khaki
        if (flags.HasFlag(TriFlags.FLAG_EXTERIOR_ONLY))     { r = 160; g = 120; b = 80; }    // beige
        if (flags.HasFlag(TriFlags.FLAG_INTERIOR_ONLY))     { r = 120; g = 90;  b = 55;  }   // kobicha
        if (flags.HasFlag(TriFlags.FLAG_ANGLE_THRESHOLD))   { r = 230; g = 120; b = 20;  }   // orange
        return new Color(r, g, b, (byte)255);
    }

    /// <summary>
    /// Points downward (negative Z), so upward-facing triangles get the most light.
    /// </summary>
    private static readonly Vector3 LightDir = Vector3.Normalize(new Vector3(0.4f, 0.7f, -1f));
}
