// Stand-in for the Fenlaria device API and for the USB modules behind it. The modules are the
// lines of a plain text device file, named by the environment variable YAPI_DEVICES: one function
// a line, "kind hardwareId logicalName value"; lines that start with # are comments.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

public delegate void YLogFunction(string message);

public delegate void YValueCallback<T>(T function, string value);

public static class YAPI
{
    public const int SUCCESS = 0;
    public const int DEVICE_FILE_ERROR = -1;

    /// <summary>
    /// HandleEvents runs on the RTD server's timer thread and worksheet functions on Excel's: this
    /// lock guards all the state below.
    /// </summary>
    internal static readonly object Lock = new object();
    /// <summary>
    /// The functions of the modules plugged in, in file order, as their four fields.
    /// </summary>
    internal static List<string[]> Functions = new List<string[]>();
    static readonly List<Action> _valueCallbacks = new List<Action>();
    static YLogFunction _log;
    static string _readError;

    public static void RegisterLogFunction(YLogFunction logfun)
    {
        lock (Lock)
        {
            _log = logfun;
        }
    }

    public static int RegisterHub(string url, ref string errmsg)
    {
        return UpdateDeviceList(ref errmsg);
    }

    public static void UnregisterHub(string url)
    {
        lock (Lock)
        {
            Functions.Clear();
            _valueCallbacks.Clear();
        }
    }

    public static void FreeAPI()
    {
        lock (Lock)
        {
            UnregisterHub("usb");
            _log = null;
        }
    }

    public static int UpdateDeviceList(ref string errmsg)
    {
        lock (Lock)
        {
            return ReadDeviceFile(ref errmsg);
        }
    }

    /// <summary>
    /// Reads the device file again and calls the value callback of each function whose value
    /// changed, outside the lock, since a callback may call back into the API.
    /// </summary>
    public static int HandleEvents(ref string errmsg)
    {
        Action[] callbacks;
        int result;
        lock (Lock)
        {
            result = ReadDeviceFile(ref errmsg);
            callbacks = _valueCallbacks.ToArray();
        }
        foreach (Action callback in callbacks)
        {
            callback();
        }
        return result;
    }

    /// <summary>
    /// The current UNIX time in milliseconds.
    /// </summary>
    public static long GetTickCount()
    {
        return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }

    public static string _floatToStr(double value)
    {
        return value.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The four fields of a function's line, or null for a comment or any other line.
    /// </summary>
    static string[] Fields(string line)
    {
        string[] fields = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        return fields.Length == 4 && !fields[0].StartsWith("#") ? fields : null;
    }

    static string Serial(string[] function)
    {
        return function[1].Split('.')[0];
    }

    static void Log(string message)
    {
        if (_log != null)
        {
            _log(message);
        }
    }

    /// <summary>
    /// Where the file can't be read, the modules last read stay and the error is logged once.
    /// </summary>
    static int ReadDeviceFile(ref string errmsg)
    {
        List<string[]> functions;
        try
        {
            string path = Environment.GetEnvironmentVariable("YAPI_DEVICES");
            if (string.IsNullOrEmpty(path))
            {
                throw new IOException("No device file: YAPI_DEVICES is not set");
            }
            functions = File.ReadAllLines(path).Select(Fields).Where(f => f != null).ToList();
        }
        catch (Exception e)
        {
            errmsg = e.Message;
            if (errmsg != _readError)
            {
                _readError = errmsg;
                Log(errmsg);
            }
            return DEVICE_FILE_ERROR;
        }
        _readError = null;
        List<string> before = Functions.Select(Serial).Distinct().ToList();
        List<string> after = functions.Select(Serial).Distinct().ToList();
        foreach (string serial in before.Except(after))
        {
            Log("Device " + serial + " unplugged");
        }
        foreach (string serial in after.Except(before))
        {
            Log("Device " + serial + " plugged");
        }
        Functions = functions;
        return SUCCESS;
    }

    /// <summary>
    /// Writes a function's new value back into its line of the device file, so that the module
    /// keeps it.
    /// </summary>
    internal static void WriteValue(string[] function, string value)
    {
        string path = Environment.GetEnvironmentVariable("YAPI_DEVICES");
        string[] lines = File.ReadAllLines(path);
        for (int i = 0; i < lines.Length; i++)
        {
            string[] fields = Fields(lines[i]);
            if (fields != null && fields[0] == function[0] && fields[1] == function[1])
            {
                lines[i] = string.Join(" ", fields[0], fields[1], fields[2], value);
            }
        }
        File.WriteAllLines(path, lines);
        function[3] = value;
    }

    internal static void AddValueCallback(Action callback)
    {
        _valueCallbacks.Add(callback);
    }
}
