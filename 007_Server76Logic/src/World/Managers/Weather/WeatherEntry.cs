/*
 * Per-region weather record holding the region ID, the current weather type, and the last and next
 * update times.
 */
namespace Server76.Logic.World.Managers.Weather;

public class WeatherEntry
{
	public uint RegionId { get; set; }
	public uint LastUpdate { get; set; }
	public uint NextUpdate { get; set; }
	public WeatherTypes Current { get; set; }

	public WeatherEntry(uint regionId) { RegionId = regionId; }
}
