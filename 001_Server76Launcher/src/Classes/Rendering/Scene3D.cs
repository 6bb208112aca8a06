/*
 * Collects colored triangles, line segments, wire boxes and text labels as immutable records in
 * four lists, plus a camera pivot point. Callers fill it through the Add methods, or through the
 * lists directly.
 */
using System.Numerics;
using Raylib_cs;

namespace Server76.Launcher.Classes.Rendering;

/// <summary>A plain geometry container — what a selected entity wants to present;
/// <see cref="SceneView3D"/> does the drawing, bounds, and camera.</summary>
public sealed class Scene3D
{
    public readonly record struct Tri(Vector3 A, Vector3 B, Vector3 C, Color Color);
    public readonly record struct Line(Vector3 A, Vector3 B, Color Color);
    public readonly record struct WireBox(Vector3 Center, Vector3 Size, Color Color);
    public readonly record struct Label(Vector3 Position, string Text, Color Color);

    /// <summary>
    /// The list references cannot be replaced, but their contents can be appended to or cleared
    /// freely.
    /// </summary>
    public List<Tri>     Triangles { get; } = [];
    public List<Line>    Lines     { get; } = [];
    public List<WireBox> Boxes     { get; } = [];
    public List<Label>   Labels    { get; } = [];

    /// <summary>Orbit pivot / frame target.</summary>
    public Vector3 CameraStart { get; set; }

    /// <summary>
    /// Each Add method wraps its arguments in a record and appends it. Insertion order is kept and
    /// duplicates are allowed.
    /// </summary>
    public void AddTriangle(Vector3 a, Vector3 b, Vector3 c, Color color) => Triangles.Add(new Tri(a, b, c, color));
    public void AddLine(Vector3 a, Vector3 b, Color color) => Lines.Add(new Line(a, b, color));
    public void AddWireBox(Vector3 center, Vector3 size, Color color) => Boxes.Add(new WireBox(center, size, color));
    public void AddLabel(Vector3 position, string text, Color color) => Labels.Add(new Label(position, text, color));
}
