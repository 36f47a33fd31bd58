using ExcelDna.Integration.Rtd;
using ExcelDna.Integration;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Threading;
using System;


namespace YoctoRTDServer
{
    /// <summary>
    /// Excel creates and calls this RTD server through COM, using the ProgID formed from the
    /// namespace and class name.
    /// </summary>
    [ComVisible(true)]
    public class SensorServer : IRtdServer
    {
        IRTDUpdateEvent _callback;
        Dictionary<int, string> _topics;
        Timer _timer;
        /// <summary>
        /// Set false once a notification is sent and true again after RefreshData, so Excel gets at
        /// most one UpdateNotify per refresh cycle.
        /// </summary>
        bool _notifyUpdates = false;
        /// <summary>
        /// True while RefreshData builds its result; a callback that finds it set drops its value,
        /// one that waited on the server's lock keeps it for the next refresh.
        /// </summary>
        bool _freezeUpdates = false;
        // some topics to provide timestamp and internal guidance messages
        int _timestampTopic = -1;
        int _lastmessageTopic = -1;
        /// <summary>
        /// Static, so log messages from the library and from any server instance share one status.
        /// </summary>
        static bool _statusChanged = false;
        static String _status = "not started";

        private static void log(String msg)
        {
            ExcelDna.Logging.LogDisplay.RecordLine("{0}", msg);
            _status = msg;
            _statusChanged = true;
        }

        /// <summary>
        /// Always returns 1; a failed USB registration is only recorded in the status, which
        /// ConnectData then returns to every cell.
        /// </summary>
        public int ServerStart(IRTDUpdateEvent CallbackObject)
        {
            System.Console.Beep();
            log("Starting RTD Server");
            _callback = CallbackObject;
            // The topic table is recreated on every call, even when the early return below skips
            // re-registering the API.
            _topics = new Dictionary<int, string>();
            // register the API only once
            if (_timer != null)
            {
                return 1;
            }
            String errmsg = "";
            // register the log function
            YAPI.RegisterLogFunction(log);
            // register the for USB device
            if (YAPI.RegisterHub("usb", ref errmsg) == YAPI.SUCCESS)
            {
                System.Console.Beep();
                log("USB ready");
                _notifyUpdates = true;
                // Polls the library every 10 ms on a thread-pool thread; value callbacks fire from
                // HandleEvents on that thread.
                _timer = new Timer(delegate { String eventErrmsg = ""; YAPI.HandleEvents(ref eventErrmsg); }, null, 0, 10);
            }
            else
            {
                log(errmsg);
            }
            return 1;
        }

        public int Heartbeat()
        {
            return 1;
        }

        public void ServerTerminate()
        {
            // close the server when no more client uses it
            if (_timer != null)
            {
                System.Console.Beep();
                // Disposes the timer and waits for a HandleEvents call still running, so none
                // runs against a freed API.
                using (ManualResetEvent stopped = new ManualResetEvent(false))
                {
                    _timer.Dispose(stopped);
                    stopped.WaitOne();
                }
                _timer = null;
                _notifyUpdates = false;
                YAPI.UnregisterHub("usb");
                YAPI.FreeAPI();
                log("USB closed");
            }
        }

        /// <summary>
        /// Strings[0] is the "NOW" argument from the worksheet functions; Strings[1] is the topic
        /// identifier.
        /// </summary>
        public object ConnectData(int topicId, ref Array Strings, ref bool GetNewValues)
        {
            String identifier = (string)Strings.GetValue(1);

            // if the server is not properly started, notify the cell using it
            if (_timer == null)
            {
                // Without the timer, USB setup failed or has not finished, so the cell shows the
                // last status message.
                return _status;
            }
            // special topic to request an update timestamp
            if (identifier == "timestamp")
            {
                // Only one timestamp topic is tracked; a second distinct one would replace the
                // first.
                _timestampTopic = topicId;
                return YAPI.GetTickCount() / 1000.0;
            }
            // special topic to request last yocto API message (if different than "try again later")
            if (identifier == "lastmessage")
            {
                _lastmessageTopic = topicId;
                // The current status is returned directly here, so it is not pending for the next
                // refresh.
                _statusChanged = false;
                return _status;
            }
            // first check if the request is for the first available value
            if (identifier == "any" || identifier == "")
            {
                // Get the first sensor available
                YSensor sensor = YSensor.FirstSensor();
                if (sensor == null)
                {
                    log("No device found, check USB cable");
                    return _status;
                }
                log("Using " + sensor.get_hardwareId());
                // then connect to it as to a sensor named by the worksheet
                identifier = sensor.get_hardwareId();
            }
            {
                // Retrieve a specific sensor
                log("Connecting to [" + identifier + "]");
                YSensor sensor = YSensor.FindSensor(identifier);
                if (sensor.isOnline())
                {
                    // userData carries the server and topic id to the static callback, which has
                    // no other way to reach them.
                    sensor.set_userData(new Object[] { this, topicId });
                    sensor.registerValueCallback(sensorValueChangeCallBack);
                    // _topics will be used to collect values later; the value callbacks write it
                    // on the timer thread, so it is only touched under the server's lock.
                    lock (this)
                    {
                        _topics.Add(topicId, "");
                    }
                    // Get initial value
                    if (sensor.isOnline())
                    {
                        double value = sensor.get_currentValue();
                        log("Current value: " + YAPI._floatToStr(value));
                        return value;
                    }

                }
                else
                {
                    // An id that is not an online sensor is tried as an analog button, read
                    // through its calibrated value.
                    YAnButton button = YAnButton.FindAnButton(identifier);
                    if (button.isOnline())
                    {
                        button.set_userData(new Object[] { this, topicId });
                        button.registerValueCallback(anbuttonValueChangeCallBack);
                        // _topics will be used to collect values later
                        lock (this)
                        {
                            _topics.Add(topicId, "");
                        }
                        // Get initial value
                        if (button.isOnline())
                        {
                            double value = button.get_calibratedValue();
                            log("Current value: " + YAPI._floatToStr(value));
                            return value;
                        }
                    }
                    else
                    {
                        log("Sensor " + identifier + " is not online, check USB cable");
                    }
                }
            }
            // Unable to connect to YoctoSensor for this topic
            return _status;

        }

        /// <summary>
        /// The special topic ids are checked first; any other id is removed from the sensor table,
        /// and a missing key is ignored by Remove.
        /// </summary>
        public void DisconnectData(int topicId)
        {
            if (_timestampTopic == topicId)
            {
                _timestampTopic = -1;
            }
            else if (_lastmessageTopic == topicId)
            {
                _lastmessageTopic = -1;
            }
            else
            {
                lock (this)
                {
                    _topics.Remove(topicId);
                }
            }
        }

        /// <summary>
        /// Returns a 2×N array: row 0 holds topic ids and row 1 the new values, for only the topics
        /// that changed.
        /// </summary>
        public Array RefreshData(ref int topicCount)
        {
            _freezeUpdates = true;
            // The value callbacks write _topics on the timer thread: holding the server's lock
            // keeps the count, the array and the clearing below on one state of the table.
            lock (this)
            {
                // we need to prepare a two dimensional array
                // eith the change topics and updated values
                topicCount = 0;
                foreach (String val in _topics.Values)
                {
                    if (val != "")
                    {
                        topicCount++;
                    }
                }
                if (_timestampTopic != -1)
                {
                    topicCount++;
                }
                // Read once, as log() may set _statusChanged on the timer thread between the count
                // and the fill below.
                bool statusChanged = _lastmessageTopic != -1 && _statusChanged;
                if (statusChanged)
                {
                    topicCount++;
                }
                // topicCount must match exactly the entries filled below, or trailing slots stay null.
                object[,] arguments = new object[2, topicCount];
                int index = 0;
                double dubValue = 0;
                // for each topic with a change, add the value in the array
                foreach (KeyValuePair<int, string> kvp in _topics)
                {
                    if (kvp.Value != "")
                    {
                        arguments[0, index] = kvp.Key;
                        // Invariant-culture parsing keeps a "." decimal separator from the library
                        // regardless of the Excel locale; text that does not parse is passed through
                        // as a string.
                        if (double.TryParse(kvp.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out dubValue))
                        {
                            arguments[1, index] = dubValue;
                        }
                        else
                        {
                            arguments[1, index] = kvp.Value;
                        }
                        index++;
                    }
                }
                // clear all value to notify only for sensors and not timestamp
                foreach (int key in new List<int>(_topics.Keys))
                {
                    // Keys are copied into a list because assigning through the indexer while
                    // enumerating Keys would throw.
                    _topics[key] = "";
                }
                // add timestamp update if needed
                if (_timestampTopic != -1)
                {
                    arguments[0, index] = _timestampTopic;
                    // The timestamp is sent on every refresh, so its cell refreshes even when no
                    // sensor changed.
                    arguments[1, index] = YAPI.GetTickCount() / 1000.0;
                    index++;
                }
                // add log message if needed
                if (statusChanged)
                {
                    _statusChanged = false;
                    arguments[0, index] = _lastmessageTopic;
                    arguments[1, index] = _status;
                    index++;
                }
                // return the results array and allow notification again
                _freezeUpdates = false;
                // Re-arms notification only after the array is built, so updates arriving meanwhile
                // wait for the next cycle.
                _notifyUpdates = true;
                return arguments;
            }
        }

        // Static to avoid memory trashing...
        static void sensorValueChangeCallBack(YSensor fct, String value)
        {
            // retrieve SensorServer object and topic corresponding to the updated value
            Object[] info = (Object[])fct.get_userData();
            // The casts rely on userData having been set in ConnectData as {server, topic id}.
            SensorServer srv = (SensorServer)info[0];
            Int32 topicId = (Int32)info[1];
            lock (srv)
            {
                // consider the update only if the topic is still connected
                if (srv._topics.ContainsKey(topicId) && !srv._freezeUpdates)
                {
                    // Only the latest value is kept between refreshes; intermediate readings are
                    // overwritten.
                    srv._topics[topicId] = value;
                    // notify only once to avoid queuing up multiple callback attempts that will kill Excel ...
                    if (srv._notifyUpdates)
                    {
                        srv._notifyUpdates = false;
                        srv._callback.UpdateNotify();
                    }
                }
            }
        }


        /// <summary>
        /// Same logic as sensorValueChangeCallBack, for analog buttons.
        /// </summary>
        static void anbuttonValueChangeCallBack(YAnButton fct, String value)
        {
            // retrieve SensorServer object and topic corresponding to the updated value
            Object[] info = (Object[])fct.get_userData();
            SensorServer srv = (SensorServer)info[0];
            Int32 topicId = (Int32)info[1];
            lock (srv)
            {
                // consider the update only if the topic is still connected
                if (srv._topics.ContainsKey(topicId) && !srv._freezeUpdates)
                {
                    srv._topics[topicId] = value;
                    // notify only once to avoid queuing up multiple callback attempts that will kill Excel ...
                    if (srv._notifyUpdates)
                    {
                        srv._notifyUpdates = false;
                        srv._callback.UpdateNotify();
                    }
                }
            }
        }

    }

}
