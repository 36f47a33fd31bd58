/*
 * Sets how often Excel refreshes real-time data by writing the ThrottleInterval property of the
 * running Excel application's RTD object through late-bound reflection. Each menu command passes a
 * fixed interval in milliseconds to SetUpdateInterval, and one opens the log window.
 */
using ExcelDna.Integration;
using System;
using System.Reflection;

/// <summary>
/// Utility functions and commands to manage the RTD update rate
/// </summary>
public static class RtdManager
{
    public static void SetUpdateInterval(Int32 interval)
    {
        // This method sets the RTD update rate
        object xlApp = ExcelDnaUtil.Application;
        // InvokeMember reads the Application's RTD property by name, so no compile-time Excel
        // interop reference is needed.
        object rtd = xlApp.GetType().InvokeMember("RTD", BindingFlags.GetProperty, null, xlApp, null);
        // The value is in milliseconds, so 10 asks Excel to refresh up to every 10 ms.
        rtd.GetType().InvokeMember("ThrottleInterval", BindingFlags.SetProperty, null, rtd, new object[] { interval });
    }

    [ExcelCommand(MenuName = "Fenlaria Sensor RTD Server", MenuText = "Set real-time updates rate to 10 ms")]
    public static void SetFastUpdateInterval()
    {
        SetUpdateInterval(10);
    }

    [ExcelCommand(MenuName = "Fenlaria Sensor RTD Server", MenuText = "Set real-time updates rate to 30 ms")]
    public static void SetMediumFastUpdateInterval()
    {
        SetUpdateInterval(30);
    }

    [ExcelCommand(MenuName = "Fenlaria Sensor RTD Server", MenuText = "Set real-time updates rate to 100 ms")]
    public static void SetMediumUpdateInterval()
    {
        SetUpdateInterval(100);
    }

    [ExcelCommand(MenuName = "Fenlaria Sensor RTD Server", MenuText = "Set real-time updates rate to 300 ms")]
    public static void SetMediumSlowUpdateInterval()
    {
        SetUpdateInterval(300);
    }

    [ExcelCommand(MenuName = "Fenlaria Sensor RTD Server", MenuText = "Reset real-time updates rate to 1 second")]
    public static void ResetUpdateInterval()
    {
        // The 1000 ms value is also the rate AutoOpen applies at startup.
        SetUpdateInterval(1000);
    }

    [ExcelCommand(MenuName = "Fenlaria Sensor RTD Server", MenuText = "Show Log Window")]
    public static void ShowLog()
    {
        ExcelDna.Logging.LogDisplay.Show();
    }

}
