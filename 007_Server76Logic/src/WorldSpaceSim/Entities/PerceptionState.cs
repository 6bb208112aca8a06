/*
 * Holds an agent's perception settings and its last computed results: the visible and nearby
 * entities and the heard sounds with their magnitudes.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace Server76.Logic.WorldSpaceSim.Entities;

public sealed class PerceptionState
{
	public long Version { get; internal set; }
	public long ComputedAtMs { get; internal set; }
	public float SightRadius { get; set; } = 1500f;
	public float FovDegrees { get; set; } = 165f;
	public float HearingRadius { get; set; } = 512f;
	public float EyeHeight { get; set; } = 128f;
	/// <summary>
	/// The result lists start as empty arrays, not null, so they can be read before the first
	/// computation.
	/// </summary>
	public IReadOnlyList<SimEntity> Visible { get; internal set; } = Array.Empty<SimEntity>();
	public IReadOnlyList<SimEntity> Nearby { get; internal set; } = Array.Empty<SimEntity>();
	public IReadOnlyList<(Vector3 Pos, float Magnitude)> Sounds { get; internal set; } = Array.Empty<(Vector3, float)>();
}
