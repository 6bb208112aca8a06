/*
 * Weather kinds mapped to uint codes, declared in ascending order from DefaultWeather at 0x15E to
 * NewWeatherClear_i_TEMP at 0x54ED86. Names keep their prefixes and suffixes as they stand.
 * Because the enum is uint-backed, any raw 32-bit code can be cast to it, but a code not listed
 * here matches no name. For example, casting 0x2DB891 gives NewWeatherRadstorm.
 */
namespace Server76.Logic.World.Managers
{
  public enum WeatherTypes : uint
  {
    DefaultWeather = 0x15E,
    FXWthrSunlightOffAtNight = 0x29BB8,
    FXWthrInvertDayNight = 0x6ED5A,
    FXWthrSunlight = 0x7548F,
    FXWthrSunlightWhite = 0x75491,
    FXWthrInvertDayNighWarm = 0x777CF,
    FXWthrMoonlightOnly = 0x88C57,
    FXWthrMorningOnly = 0x96C61,
    WorldMapWeather = 0xA6858,
    EditorCloudPreview = 0x10E3D4,
    FXNukeWeather = 0x1256FB,
    FXWthrSunlightWhiteBounce = 0x141AB4,
    FXWthrSunlightOffAtNightGlass = 0x171636,
    FXWthrInvertDayNightGS = 0x191647,
    FXWthrSunlightOffAtNightBlackChargen = 0x1ACEBF,
    FXWthrSunlightOffAtNightBlack = 0x1D1CEC,
    NewWeatherClearSwamp = 0x2BA027,
    NewWeatherPostNukeBlast = 0x2BDCA8,
    NewWeatherClear_DONOTUSE = 0x2D32CC,
    /// <summary>
    /// Foggy, Misty, MistyRainy, Overcast, Radstorm and Rain take the consecutive codes 0x2DB88D to
    /// 0x2DB892.
    /// </summary>
    NewWeatherFoggy = 0x2DB88D,
    NewWeatherMisty = 0x2DB88E,
    NewWeatherMistyRainy = 0x2DB88F,
    NewWeatherOvercast = 0x2DB890,
    NewWeatherRadstorm = 0x2DB891,
    NewWeatherRain = 0x2DB892,
    /// <summary>
    /// The _Swamp set uses the consecutive codes 0x3A1A9F to 0x3A1AA3; its last two names carry the
    /// _CUT_ prefix.
    /// </summary>
    NewWeatherFoggy_Swamp = 0x3A1A9F,
    NewWeatherMisty_Swamp = 0x3A1AA0,
    NewWeatherMistyRainy_Swamp = 0x3A1AA1,
    _CUT_NewWeatherOvercast_Swamp = 0x3A1AA2,
    _CUT_NewWeatherRain_Swamp = 0x3A1AA3,
    NewWeatherClear_Toxic = 0x3AA623,
    NewWeatherFoggy_MTR = 0x3AA62C,
    _CUT_NewWeatherClear_MTR = 0x3AA635,
    NewWeatherMisty_MTR = 0x3AA666,
    NewWeatherMistyRainy_MTR = 0x3AA667,
    NewWeatherOvercast_MTR = 0x3AA668,
    NewWeatherRain_MTR = 0x3AA669,
    NewWeatherMistyToxic = 0x3AA66A,
    BabylonWeatherClear = 0x3F8793,
    BabylonWeatherSear = 0x3F8794,
    BabylonWeatherSear2 = 0x3F8795,
    NewWeatherClear_i = 0x4398AE,
    NewWeatherClear_HarpersFerry = 0x4398AF,
    NewWeatherMisty_Bog = 0x43E30B,
    NewWeatherMistyRainy_Bog = 0x43E30C,
    NewWeatherOvercast_Bog = 0x43E30D,
    _CUT_NewWeatherRadstorm_Toxic = 0x509F0B,
    NewWeatherAshstorm_MTR = 0x509F0C,
    NewWeatherClear_i_TEMP = 0x54ED86,
  }
}
