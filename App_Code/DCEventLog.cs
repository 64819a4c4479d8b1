using System;
using System.Diagnostics;
using System.Web;
using SWConfigDataSharedLib.Globalization;
using SWConfigDataSharedLib.Tracing;

/// <summary>
/// Class provies functions for accessing the server's EventLog of the DataCollector
/// </summary>
public class DCEventLog
{
    /// <summary>
    /// Log for all informations
    /// </summary>
    static STraceInfo ms_cLog = new STraceInfo(new TraceSwitch("DCEventLog", "DCEventLog", "2"), typeof(DCEventLog));


    /// <summary>
    /// The member name, not its number, is the event source name, because every method passes
    /// service.ToString(). Renaming IpPbxDC changes the source that entries are written under and
    /// that InitEventSources registers.
    /// </summary>
    public enum IpPbxService
    {
        IpPbxDC = 0
    }

    /// <summary>
    /// All members are static. Each Log overload catches failures of its own event log write, so a
    /// failed write does not reach the caller.
    /// </summary>
    public DCEventLog()
    { }

    /// <summary>
    /// Init event sources for all services
    /// </summary>
    public static void InitEventSources()
    {
        try
        {
            // Checking for and creating a source usually needs administrative rights. An empty log
            // name registers the source under the Application log.
            if (!EventLog.SourceExists(IpPbxService.IpPbxDC.ToString()))
            {
                EventLog.CreateEventSource(IpPbxService.IpPbxDC.ToString(), "");
            }
        }
        catch (Exception ex)
        {
            // A failed registration is only traced. Later Log calls that depend on the source can
            // then fail and end up in their own catch blocks.
            ms_cLog.TraceException(ex);            
        }
    }


    /// <summary>
    /// Logs a message to the Windows EventLog
    /// </summary>
    /// <param name="message">Message to log</param>
    /// <param name="type">Symbol, which declares the type of the message to log</param>
    public static void Log(String message, EventLogEntryType type)
    {
        try
        {
            EventLog.WriteEntry(IpPbxService.IpPbxDC.ToString(), message, type);
        }
        catch (Exception ex)
        {
            // This overload reports to the console with the original message text only; the
            // exception itself is not reported. The other overloads trace only the exception
            // message.
            SWConfigDataSharedLib.Console.SConsole.Write("Writing EventLog failed: " + message, SWConfigDataSharedLib.Console.SConsole.LogLevels.ERROR);
        }
    }



    /// <summary>
    /// Logs a message to the Windows EventLog
    /// </summary>
    /// <param name="service">service</param>
    /// <param name="message">Message to log</param>
    /// <param name="type">Symbol, which declares the type of the message to log</param>
    public static void Log(IpPbxService service, String message, EventLogEntryType type)
    {
        try
        {
            EventLog.WriteEntry(service.ToString(), message, type);
        }
        catch (Exception ex)
        {
            ms_cLog.TraceError(string.Format("Writing EventLog failed: {0}", ex.Message));
        }
    }

    /// <summary>
    /// Logs a message from server resource string table to the Windows EventLog
    /// </summary>
    /// <param name="service">service </param>
    /// <param name="resourceID">ID of message from servers' resource string table to log </param>
    /// <param name="type">Symbol, which declares the type of the message to log</param>
    public static void Log(IpPbxService service, SStringResources resourceID, EventLogEntryType type)
    {
        try
        {
            // Localization runs inside the try block, so a failure to resolve the resource string
            // is also traced instead of thrown.
            EventLog.WriteEntry(service.ToString(), SResourceManager.Localize(resourceID), type);
        }
        catch (Exception ex)
        {
            ms_cLog.TraceError(string.Format("Writing EventLog failed: {0}", ex.Message));
        }
    }


    /// <summary>
    /// Logs a message from server resource string table to the Windows EventLog
    /// </summary>
    /// <param name="service">service </param>
    /// <param name="type">Symbol, which declares the type of the message to log</param>
    /// <param name="CategoryID">ID of category from servers' resource string table to log </param>
    /// <param name="MessageID">ID of message from servers' resource string table to log </param>
    /// <param name="additionalMessage">additional comments to log</param>
    public static void Log(IpPbxService service, EventLogEntryType type, EventCategoryConfigDataStore.CategoryIDs CategoryID, EventCategoryConfigDataStore.MessageIDs MessageID, String additionalMessage)
    {
        try
        {
            // MessageID selects the message template and CategoryID the category. The category is
            // narrowed to short, so category IDs are expected to fit in an Int16.
            EventInstance instance = new EventInstance((long)MessageID, (short)CategoryID, type);
            // additionalMessage is passed as the replacement string for the template's insertion
            // parameters.
            EventLog.WriteEvent(service.ToString(), instance, additionalMessage);
        }
        catch (Exception ex)
        {
            ms_cLog.TraceError(string.Format("Writing EventLog failed: {0}", ex.Message));
        }
    }

    /// <summary>
    /// Logs a message from server resource string table to the Windows EventLog
    /// </summary>
    /// <param name="service">service </param>
    /// <param name="type">Symbol, which declares the type of the message to log</param>
    /// <param name="MessageID">ID of message from servers' resource string table to log </param>
    /// <param name="additionalMessage">additional comments to log</param>
    public static void Log(IpPbxService service, EventLogEntryType type, EventCategoryConfigDataStore.MessageIDs MessageID, String additionalMessage)
    {
        try
        {
            // The overloads without a category parameter always log under category 1.
            EventInstance instance = new EventInstance((long)MessageID, 1, type);
            EventLog.WriteEvent(service.ToString(), instance, additionalMessage);
        }
        catch (Exception ex)
        {
            ms_cLog.TraceError(string.Format("Writing EventLog failed: {0}", ex.Message));
        }
    }


    /// <summary>
    /// Logs a message from server resource string table to the Windows EventLog
    /// </summary>
    /// <param name="service">service </param>
    /// <param name="type">Symbol, which declares the type of the message to log</param>
    /// <param name="MessageID">ID of message from servers' resource string table to log </param>
    /// <param name="additionalMessage1">additional comments to log</param>
    /// <param name="additionalMessage2">additional comments to log</param>
    public static void Log(IpPbxService service, EventLogEntryType type, EventCategoryConfigDataStore.MessageIDs MessageID, String additionalMessage1, String additionalMessage2)
    {
        try
        {
            EventInstance instance = new EventInstance((long)MessageID, 1, type);
            // The two strings fill the template's insertion parameters in the order given.
            EventLog.WriteEvent(service.ToString(), instance, additionalMessage1, additionalMessage2);
        }
        catch (Exception ex)
        {
            ms_cLog.TraceError(string.Format("Writing EventLog failed: {0}", ex.Message));
        }
    }

}
