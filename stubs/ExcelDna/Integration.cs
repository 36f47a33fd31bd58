// Stand-in for Excel-DNA's integration library and for the part of Excel behind it: only the
// members that the add-in calls, and what a host playing Excel's part needs.
using System;

namespace ExcelDna.Integration
{
    /// <summary>
    /// The class that Excel loads: AutoOpen when the add-in is loaded, AutoClose when it closes.
    /// </summary>
    public interface IExcelAddIn
    {
        void AutoOpen();
        void AutoClose();
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ExcelFunctionAttribute : Attribute
    {
        public string Name { get; set; }
        public string Category { get; set; }
        public string Description { get; set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ExcelCommandAttribute : Attribute
    {
        public string MenuName { get; set; }
        public string MenuText { get; set; }
    }

    /// <summary>
    /// The value that Excel passes for an omitted argument.
    /// </summary>
    public sealed class ExcelMissing
    {
        public static readonly ExcelMissing Value = new ExcelMissing();

        ExcelMissing()
        {
        }
    }

    public delegate object UnhandledExceptionHandler(object exceptionObject);

    public static class ExcelIntegration
    {
        static UnhandledExceptionHandler _handler;

        public static void RegisterUnhandledExceptionHandler(UnhandledExceptionHandler handler)
        {
            _handler = handler;
        }

        /// <summary>
        /// What a cell shows when its function throws: the registered handler's answer, else
        /// Excel's #VALUE!.
        /// </summary>
        public static object HandleUnhandledException(object exceptionObject)
        {
            return _handler == null ? "#VALUE!" : _handler(exceptionObject);
        }
    }

    public static class ExcelDnaUtil
    {
        /// <summary>
        /// Excel's Application object, reached late-bound as in Excel.
        /// </summary>
        public static object Application { get; } = new ExcelApplication();
    }

    public class ExcelApplication
    {
        public ExcelRtd RTD { get; } = new ExcelRtd();
    }

    public class ExcelRtd
    {
        /// <summary>
        /// Least time between two refreshes of RTD values, in milliseconds; Excel's default is 2 s.
        /// </summary>
        public int ThrottleInterval { get; set; } = 2000;
    }
}
