// Stand-in for the function classes of the Fenlaria device API: each one reads and writes its line
// of the device file that YAPI reads.
using System;
using System.Globalization;
using System.Linq;

public class YFunction
{
    readonly string _kind;
    readonly string _id;
    object _userData;

    internal YFunction(string kind, string id)
    {
        _kind = kind;
        _id = id;
    }

    /// <summary>
    /// The hardware id of the first function of a kind in file order, or null.
    /// </summary>
    internal static string FirstId(string kind)
    {
        lock (YAPI.Lock)
        {
            return YAPI.Functions.Where(f => f[0] == kind).Select(f => f[1]).FirstOrDefault();
        }
    }

    /// <summary>
    /// This function's fields, found by hardware id or logical name ("-" is none), or null when
    /// offline. Called under YAPI's lock.
    /// </summary>
    string[] Fields()
    {
        return YAPI.Functions.FirstOrDefault(f => f[0] == _kind && (f[1] == _id || (f[2] == _id && f[2] != "-")));
    }

    /// <summary>
    /// Called under YAPI's lock; like the API, it throws where the module is gone.
    /// </summary>
    string[] OnlineFields()
    {
        string[] fields = Fields();
        if (fields == null)
        {
            throw new InvalidOperationException(_kind + " " + _id + " is offline");
        }
        return fields;
    }

    /// <summary>
    /// A field of this function's line: 1 is the hardware id, 3 the value.
    /// </summary>
    protected string Get(int field = 3)
    {
        lock (YAPI.Lock)
        {
            return OnlineFields()[field];
        }
    }

    protected void Set(string value)
    {
        lock (YAPI.Lock)
        {
            YAPI.WriteValue(OnlineFields(), value);
        }
    }

    /// <summary>
    /// The callback gets each new value that HandleEvents reads, as the file's text.
    /// </summary>
    protected void AddValueCallback(Action<string> callback)
    {
        lock (YAPI.Lock)
        {
            string last = Fields()?[3];
            YAPI.AddValueCallback(() =>
            {
                string value;
                lock (YAPI.Lock)
                {
                    value = Fields()?[3];
                }
                if (value != null && value != last)
                {
                    last = value;
                    callback(value);
                }
            });
        }
    }

    public bool isOnline()
    {
        lock (YAPI.Lock)
        {
            return Fields() != null;
        }
    }

    public object get_userData()
    {
        return _userData;
    }

    public void set_userData(object data)
    {
        _userData = data;
    }
}

public class YSensor : YFunction
{
    YSensor(string id) : base("sensor", id)
    {
    }

    public static YSensor FindSensor(string id)
    {
        return new YSensor(id);
    }

    public static YSensor FirstSensor()
    {
        string id = FirstId("sensor");
        return id == null ? null : new YSensor(id);
    }

    public string get_hardwareId()
    {
        return Get(1);
    }

    public double get_currentValue()
    {
        return double.Parse(Get(), CultureInfo.InvariantCulture);
    }

    public void registerValueCallback(YValueCallback<YSensor> callback)
    {
        AddValueCallback(value => callback(this, value));
    }
}

public class YAnButton : YFunction
{
    YAnButton(string id) : base("anbutton", id)
    {
    }

    public static YAnButton FindAnButton(string id)
    {
        return new YAnButton(id);
    }

    public double get_calibratedValue()
    {
        return double.Parse(Get(), CultureInfo.InvariantCulture);
    }

    public void registerValueCallback(YValueCallback<YAnButton> callback)
    {
        AddValueCallback(value => callback(this, value));
    }
}

public class YRelay : YFunction
{
    public const int STATE_A = 0;
    public const int STATE_B = 1;

    YRelay(string id) : base("relay", id)
    {
    }

    public static YRelay FindRelay(string id)
    {
        return new YRelay(id);
    }

    public static YRelay FirstRelay()
    {
        string id = FirstId("relay");
        return id == null ? null : new YRelay(id);
    }

    public int get_state()
    {
        return Get() == "B" ? STATE_B : STATE_A;
    }

    public void set_state(int state)
    {
        Set(state == STATE_B ? "B" : "A");
    }
}

public class YColorLed : YFunction
{
    YColorLed(string id) : base("colorled", id)
    {
    }

    public static YColorLed FindColorLed(string id)
    {
        return new YColorLed(id);
    }

    public static YColorLed FirstColorLed()
    {
        string id = FirstId("colorled");
        return id == null ? null : new YColorLed(id);
    }

    public int get_rgbColor()
    {
        return int.Parse(Get().TrimStart('#'), NumberStyles.HexNumber);
    }

    public void set_rgbColor(int color)
    {
        Set("#" + (color & 0xffffff).ToString("X6"));
    }
}

public class YServo : YFunction
{
    YServo(string id) : base("servo", id)
    {
    }

    public static YServo FindServo(string id)
    {
        return new YServo(id);
    }

    public static YServo FirstServo()
    {
        string id = FirstId("servo");
        return id == null ? null : new YServo(id);
    }

    public int get_position()
    {
        return int.Parse(Get(), CultureInfo.InvariantCulture);
    }

    public void set_position(int position)
    {
        Set(position.ToString(CultureInfo.InvariantCulture));
    }
}
