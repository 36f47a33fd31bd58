using ExcelDna.Integration;    /* Mandatory to link to ExcelDna.XLL  */
using System;

/// <summary>
/// Fenlaria Excel functions
/// </summary>
public static class YoctoSensorFunctions
{

    /// <summary>
    /// Called with no arguments, so every cell using it shares the single "timestamp" topic and
    /// refreshes on each RTD update cycle.
    /// </summary>
    [ExcelFunction(Name = "YTimeStamp", Category = "Fenlaria Functions", Description = "Retrieve the UNIX timestamp (including millisecods) of the last sensor update")]
    public static object YTimeStamp()
    {
        return XlCall.RTD("YoctoRTDServer.SensorServer", null, "NOW", "timestamp");
    }

    [ExcelFunction(Name = "YSensorValue", Category = "Fenlaria Functions", Description = "Retrieve a live sensor value from Fenlaria Sensor RTD server")]
    public static object YSensorValue(string sensorId)
    {
        // The sensor id becomes the topic string; "any" or an empty string is handled specially by
        // the server.
        return XlCall.RTD("YoctoRTDServer.SensorServer", null, "NOW", sensorId);
    }

    [ExcelFunction(Name = "YLastMessage", Category = "Fenlaria Functions", Description = "Retrieve the last log message returned by the API")]
    public static object YLastMessage()
    {
        // RTD call using the YoctoRTDServer RTD server
        return XlCall.RTD("YoctoRTDServer.SensorServer", null, "NOW", "lastmessage");
    }

    /// <summary>
    /// Returns "A" or "B" after an optional write, "not connected" when no relay is found online,
    /// or "invalid new state" for unrecognised input.
    /// </summary>
    [ExcelFunction(Name = "YRelayState", Category = "Fenlaria Functions", Description = "Get and optionally update the state of a relay")]
    public static string YRelayState(string relayId, object newState)
    {
        // look for first available Relay or a specific relay
        YRelay r;
        String state = "";
        // The literal "any" picks the first relay found instead of a named one.
        if (relayId == "any")
        {
            r = YRelay.FirstRelay();
        }
        else
        {
            r = YRelay.FindRelay(relayId);
        }
        // A second lookup after refreshing the device list covers a device that has just appeared;
        // both attempts failing gives "not connected".
        if (r == null || !r.isOnline())
        {
            // attempt to nudge Fenlaria VirtualHub in case it has not been reached the device yet
            String errmsg = "";
            YAPI.UpdateDeviceList(ref errmsg);
            if (relayId == "any")
            {
                r = YRelay.FirstRelay();
            }
            else
            {
                r = YRelay.FindRelay(relayId);
            }
            if (r == null || !r.isOnline())
            {
                return "not connected";
            }
        }


        // An omitted argument means read-only: the empty string skips every set_state branch
        // below.
        if (newState is ExcelMissing)
        {
            state = "";
        }
        else
        {
            state = newState.ToString();
        }
        // Both letter and digit forms are accepted, so a cell holding 0 or 1 works as well as "A"
        // or "B".
        if (state == "A" || state == "0")
        {
            r.set_state(YRelay.STATE_A);
        }
        else if (state == "B" || state == "1")
        {
            r.set_state(YRelay.STATE_B);
        }
        else if (state != "")
        {
            return "invalid new state";
        }
        // Any state other than STATE_A is reported as "B".
        if (r.get_state() != YRelay.STATE_A)
        {
            return "B";
        }
        return "A";
    }

    /// <summary>
    /// Accepts one hex string ("#FF8000", "$FF8000" or "0xFF8000") or three numbers red, green,
    /// blue; returns the current colour as "#RRGGBB".
    /// </summary>
    [ExcelFunction(Name = "YColorLedRGB", Category = "Fenlaria Functions", Description = "Get and optionally update the RGB color of an RGB LED")]
    public static string YColorLedRGB(string colorLedId, object newColor, object newG, object newB)
    {
        // look for first available ColorLed or a specific one
        YColorLed cl;
        // -1 marks "no colour parsed"; a valid 24-bit colour is never negative.
        int rgbColor = -1;
        if (colorLedId == "any")
        {
            cl = YColorLed.FirstColorLed();
        }
        else
        {
            cl = YColorLed.FindColorLed(colorLedId);
        }
        if (cl == null || !cl.isOnline())
        {
            // attempt to nudge Fenlaria VirtualHub in case it has not been reached the device yet
            String errmsg = "";
            YAPI.UpdateDeviceList(ref errmsg);
            if (colorLedId == "any")
            {
                cl = YColorLed.FirstColorLed();
            }
            else
            {
                cl = YColorLed.FindColorLed(colorLedId);
            }
            if (cl == null || !cl.isOnline())
            {
                return "not connected";
            }
        }

        // Swapped to the empty string so the check below can tell "omitted" apart from
        // "unparsable".
        if (newColor is ExcelMissing)
        {
            // not specified
            newColor = "";
        }
        else if (newColor is string)
        {
            // is it a HTML color?
            String color = newColor.ToString().Replace("#", "").Replace("$", "").Replace("0x", "");
            int parsedColor;
            // Exactly six hex digits are required after the prefix is stripped, so a short form
            // such as "F80" is rejected.
            if (color.Length == 6 && int.TryParse(color, System.Globalization.NumberStyles.HexNumber, null, out parsedColor))
            {
                rgbColor = parsedColor;
            }
        }
        else 
        {
            // Can be decomposed into 3 numbers ?
            int r, g, b;
            // Components are not range-checked: r=255, g=128, b=0 gives 0xFF8000 (16744448), but a
            // value over 255 spills into the next channel.
            if (!(newG is ExcelMissing) && !(newB is ExcelMissing) &&
                int.TryParse(newColor.ToString(), out r) &&
                int.TryParse(newG.ToString(), out g) && 
                int.TryParse(newB.ToString(), out b))
            {
                rgbColor = (r << 16) + (g << 8) + b;
            }
        }
        // Only the omitted-argument case may leave rgbColor at -1 without being reported as an
        // error.
        if (rgbColor == -1 && !((newColor is string) && ((string)newColor == "")))
        {
            return "invalid new RGB color";
        }
        // if a new color was specified, try to configure the module
        if (rgbColor != -1)
        {
            cl.set_rgbColor(rgbColor);
        }

        // in all cases, return the current module status
        return string.Format("#{0:X06}", cl.get_rgbColor() & 0xffffff);
    }



    /// <summary>
    /// Returns the current position as a number, or "not connected" or "invalid new position" as
    /// text.
    /// </summary>
    [ExcelFunction(Name = "YServoPosition", Category = "Fenlaria Functions", Description = "Get and optionally update the position of a Yocto-Servo")]
    public static object YServoPosition(string servoId, object newPos)
    {
        // look for first available Yocto-Servo or a specific one
        YServo servo;
        // 999999 is the "no position" sentinel, so that exact value can never be set as a
        // position.
        int pos = 999999;
        if (servoId == "any")
        {
            servo = YServo.FirstServo();
        }
        else
        {
            servo = YServo.FindServo(servoId);
        }
        if (servo == null || !servo.isOnline())
        {
            // attempt to nudge Fenlaria VirtualHub in case it has not been reached the device yet
            String errmsg = "";
            YAPI.UpdateDeviceList(ref errmsg);
            if (servoId == "any")
            {
                servo = YServo.FirstServo();
            }
            else
            {
                servo = YServo.FindServo(servoId);
            }
            if (servo == null || !servo.isOnline())
            {
                return "not connected";
            }
        }

        // An omitted argument becomes the empty string, which marks a read-only call in the check
        // below.
        if (newPos is ExcelMissing)
        {
            newPos = "";
        }
        else if (!int.TryParse(newPos.ToString(), out pos))
        {
            pos = 999999;
        }

        // A parse failure on anything other than the empty-string marker is reported rather than
        // ignored.
        if (pos == 999999 && !((newPos is string) && ((string)newPos == "")))
        {
            return "invalid new position";
        }

        // if a new position was specified, try to configure the module
        if (pos != 999999)
        {
            servo.set_position(pos);
        }

        // in all cases, return the current module status
        return  servo.get_position();
    }


}
