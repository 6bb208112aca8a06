/*
 * Holds an agent's navigation state: goal, run flag, waypoints with a cursor, fall speed and
 * current nav triangle. A goal of Vector3.Zero means no goal, and ClearGoal resets all of these
 * except the triangle.
 */
using System.Collections.Generic;
using System.Numerics;

namespace Server76.Logic.WorldSpaceSim.Entities;

public sealed class NavAgentState
{
	public bool HasGoal => Goal != Vector3.Zero;
	public bool Run { get; internal set; }
	public int WaypointIndex { get; internal set; }
	public float FallVelocity { get; internal set; }
	public int CurrentTriangle { get; internal set; } = -1;
	public Vector3 Goal { get; internal set; } = Vector3.Zero;
	public List<Vector3> Waypoints { get; } = new List<Vector3>();
	internal void ClearGoal() { Goal = Vector3.Zero; Run = false; Waypoints.Clear(); WaypointIndex = 0; FallVelocity = 0f; }
}
