/*
 * Names four kinds of reading a weather sensor can give.
 */
namespace SOLNOTEC.BaseClass;

public enum SOLNOTECWeatherSensorKind
{
    Temperature,
    Humidity,
    Value,
    Rain
}
