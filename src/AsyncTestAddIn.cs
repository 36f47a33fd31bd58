using ExcelDna.Integration;

/// <summary>
/// Add-in entry point: installs the exception handler and sets the default update rate.
/// </summary>
public class AsyncTestAddIn : IExcelAddIn
{
    /// <summary>
    /// Runs once when Excel loads the add-in; the handler is installed before anything else so that
    /// failures in later setup are caught.
    /// </summary>
    public void AutoOpen()
    {
        #region Install an unhandled exception filter - this should be first in AutoOpen to be useful
        // Any unhandled exception in a worksheet function shows as this text in the cell instead
        // of a bare error value.
        ExcelIntegration.RegisterUnhandledExceptionHandler((ex) => { return "!!! EXCEPTION: " + ex.ToString(); });
        #endregion
        // Speed up the update rate for real-time data from default 2s to 1s
        RtdManager.ResetUpdateInterval();

    }
    public void AutoClose()
    {
    }
}
