/*
 * Holds one weather sensor's identity, kind, presence flag and readings as plain get/set
 * properties. ToString puts every field into one formatted line and adds an extra text only when
 * the hardware is not present.
 */
namespace SOLNOTEC.BaseClass;
public class SOLNOTECWeatherSensor
{
    private string _id = string.Empty;
    public string id { get => _id; set => _id = value; }
    
    /// <summary>
    /// Device name.
    /// </summary>
    private string _name = string.Empty;
    public string name { get => _name; set => _name = value; }

    /// <summary>
    /// Device kind.
    /// </summary>
    private SOLNOTECWeatherSensorKind _kind;
    public SOLNOTECWeatherSensorKind kind { get => _kind; set => _kind = value; }

    /// <summary>
    /// Whether the hardware is present.
    /// </summary>
    private bool _isPresent;
    public bool isPresent { get => _isPresent; set => _isPresent = value; }

    private double _temperature;
    public double temperature { get => _temperature; set => _temperature = value; }

    /// <summary>
    /// Humidity starts at -1 rather than 0 until something sets it, so an unset reading can be told
    /// apart from a real zero.
    /// </summary>
    private long _humidity = -1;
    public long humidity { get => _humidity; set => _humidity = value; }

    private double _value;
    public double value { get => _value; set => _value = value; }

    private bool _isWet;
    public bool isWet { get => _isWet; set => _isWet = value; }

    /// <summary>
    /// The format string and the not-present text both come from aj.jp; when isPresent is true, an
    /// empty string is passed in that slot.
    /// </summary>
    public override string ToString() => string.Format(aj.jp(334037978), id, name, kind, isPresent ? string.Empty : aj.jp(334037045), temperature, humidity, value, isWet);
}
