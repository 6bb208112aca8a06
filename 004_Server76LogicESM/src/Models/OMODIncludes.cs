/*
 * Flat storage row for one include: an auto-increment Id key, an indexed FormID for lookups, and
 * the included ModFormID with its level range, flags, attach point index, keywords and name.
 */
using Server76.Common.Storage;

namespace Server76.Logic.ESM.Models;

public class OMODIncludes
{
	[System.ComponentModel.DataAnnotations.Key]
	[AutoIncrement]
	public int Id { get; set; }

	[Index]
	public uint FormID { get; set; }
	public uint ModFormID { get; set; }
	public uint MinLevel { get; set; }
	public uint MaxLevel { get; set; }
	public bool Optional { get; set; }
	public bool Dontuseall { get; set; }
	public sbyte AttachPointIndex { get; set; }
	public bool Default { get; set; }
	public List<uint> Keywords { get; set; }
	public uint Combination { get; set; }
	public string Name { get; set; }
}
