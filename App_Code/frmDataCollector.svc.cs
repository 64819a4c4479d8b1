/*
 * Hosts a session-based web service for a PBX data collector, along with the data contract types
 * it returns. Initializer reads datacollector.config once and fills static state: one DataWorker
 * per configured login row, a PictureWorker, and an optional PBXPhonebookWorker. Clients first
 * call GetNonce, which stores a nonce in the ASP.NET session. Login then hands the credentials and
 * that nonce to the worker picked by serverId and, on success, writes the user's identity and
 * server index into the session. Every later operation checks the session flag and routes to the
 * worker at the stored ServerId index. Failures are reported by setting the HTTP status on the
 * outgoing response and returning null or false.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Web;

using SWConfigDataSharedLib.Tracing;
using SWConfigDataSharedLib.Security;
using System.ServiceModel.Activation;
using System.Reflection;

/// <summary>
/// Compatibility mode is Required because every operation reads HttpContext.Current.Session;
/// without ASP.NET compatibility, HttpContext.Current is not available inside WCF operations.
/// </summary>
[ServiceBehavior]
[AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Required)]
public class DataCollector : IDataCollector
{
    /// <summary>
    /// One logger shared by all instances and static methods. In the TraceSwitch, the default value
    /// string "2" is TraceLevel.Warning unless configuration overrides the switch named "Main".
    /// </summary>
    static STraceInfo ms_cLog = new STraceInfo(new TraceSwitch("Main", "DataCollector", "2"), typeof(DataCollector));

    /// <summary>
    /// Built by Initializer with one entry per row of Settings.Logins, so list index equals row
    /// index equals the serverId a client sends to Login and the ServerId later stored in the
    /// session. The list is static and shared by all sessions.
    /// </summary>
    private static List<DataWorker> ms_lDataWorker = new List<DataWorker>();
    /// <summary>
    /// Stays null when the configuration names no phonebook server, and GetPBXPhonebook then
    /// answers 503.
    /// </summary>
    private static PBXPhonebookWorker ms_PhonebookWorker;
    private static PictureWorker ms_PictureWorker;

    /// <summary>
    /// GetPictureList returns this same list instance to every authenticated caller.
    /// </summary>
    public static List<string> ms_lUserPictures = new List<string>();

    /// <summary>
    /// Created by Initializer; GetServerList reads it, so Initializer must have run before any
    /// request arrives.
    /// </summary>
    public static Config ms_Config;
    #region CTOR / DTOR

    /// <summary>
    /// Dereferences the current ASP.NET session only to log its id, so it relies on the
    /// compatibility mode above and on session state being enabled.
    /// </summary>
    public DataCollector()
    {
            ms_cLog.TraceVerbose("ctor", @"Open / SID {0}", HttpContext.Current.Session.SessionID);
    }

    /// <summary>
    /// Runs on the finalizer thread, so it only traces and touches no request context.
    /// </summary>
    ~DataCollector()
    {
        ms_cLog.TraceVerbose("dtor", "Close");
    }
    #endregion

    /// <summary>
    /// Must run once before requests are served, with Close at shutdown. Each failure (missing
    /// file, rejected file, exception) is logged to trace and event log but not rethrown, so the
    /// service keeps running with whatever state was built before the failure.
    /// </summary>
    public static void Initializer()
    {
        Assembly exeAssembly = Assembly.GetExecutingAssembly();

        ms_Config = new Config();
        // -1 means no phonebook server is configured; the check below uses > -1.
        int iPhonebookServerId = -1;

        #region - LOAD CONFIG / START DATAWORKER -

        //**********************************************************
        //  Initializing DataCollector. Trace out startup infos.
        //**********************************************************
        ms_cLog.Trace("Init", "*******************************************");
        ms_cLog.Trace("Init", "IpPbxDataCollector starting...");
        ms_cLog.Trace("Init", "*******************************************");
        ms_cLog.Trace("Init", exeAssembly.FullName);

        // The whole startup sequence is in one try. A FormatException from any step is reported as
        // a username/password decryption failure, and any other exception as a generic startup
        // failure.
        try
        {
            //*********************************************
            //  Load and read config file.
            //*********************************************
            if (System.IO.File.Exists(HttpRuntime.AppDomainAppPath + @"datacollector.config") == true)
            {
                // When Read returns false, no workers are created and ms_lDataWorker stays empty.
                // Every Login then fails the range check, e.g. serverId "0" compared with Count 0,
                // and gets 400.
                if (ms_Config.Read(HttpRuntime.AppDomainAppPath + @"datacollector.config") == true)
                {
                    ms_cLog.TraceInfo("Init", @"Printing configuration data..." + ms_Config.GetTraceText());
                    ms_cLog.TraceInfo("Init", @"Printing machine infos..." + ms_Config.Machine.GetTraceText());

                    // Takes picture path and reload time from the first General entry only. An
                    // exception here skips the phonebook worker and all DataWorkers, because they
                    // are created after it.
                    ms_PictureWorker = new PictureWorker(ms_Config.Settings.General[0].PicturePath, ms_Config.Settings.General[0].PicturesReloadTime);

                    //***************************************************
                    //  check if a phonebook server is defined
                    //***************************************************
                    iPhonebookServerId = ms_Config.GetPBXPhonebookServerId();
                    // Example: an id of 0 creates a phonebook worker, while -1 leaves
                    // ms_PhonebookWorker null.
                    if (iPhonebookServerId > -1)
                    {
                        ms_PhonebookWorker = new PBXPhonebookWorker(iPhonebookServerId);
                    }

                    /*********************************************
                     * Spawn DataWorker threads
                     *********************************************/
                    for (int i = 0; i < ms_Config.Settings.Logins.Rows.Count; i++)
                    {
                        // Three login rows give workers 0, 1 and 2, and Login then accepts
                        // serverId "0" through "2".
                        ms_lDataWorker.Add(new DataWorker(i));
                    }
                    ms_cLog.Trace("Init", @"Init completed");
                    DCEventLog.Log("IpPbxDataCollector started successfully", EventLogEntryType.Information);
                }
                else
                {
                    ms_cLog.TraceError("Init", @"IpPbxDataCollector config file is corrupt!");
                    DCEventLog.Log("IpPbxDataCollector config file is corrupt!", EventLogEntryType.Error);
                }
            }
            else
            {
                ms_cLog.TraceError("Init", @"IpPbxDataCollector config file is missing!");
                DCEventLog.Log("IpPbxDataCollector config file is missing!", EventLogEntryType.Error);
            }
        }
        catch (FormatException eFormat)
        {
            ms_cLog.TraceException(eFormat, true);
            ms_cLog.TraceError("Init", @"Username / Password decryption failed!");
            DCEventLog.Log("IpPbxDataCollector startup failed. Username and Password decryption failed.", EventLogEntryType.Error);
        }
        catch(Exception Exc)
        {
            ms_cLog.TraceException(Exc, true);
            // The event log entry carries Exception.ToString(), so it includes the exception type,
            // message and stack trace.
            DCEventLog.Log("IpPbxDataCollector startup failed. " + Exc.ToString(), EventLogEntryType.Error);
        }
        #endregion - LOAD CONFIG / START DATAWORKER -
    }

    /// <summary>
    /// Close() - Stops DataCollector and all Threads
    /// </summary>
    public static void Close()
    {
        /*********************************************
         * Stop Dataworker Threads
         *********************************************/
        for (int i = 0; i < ms_lDataWorker.Count; i++)
        {
            // Each slot is set to null but the list keeps its Count, and no method is called on
            // the workers here. After Close, a Login with an in-range serverId reads State from a
            // null entry; the resulting exception is caught there and answered with 500.
            ms_lDataWorker[i] = null;
        }

        // Both the worker and its timer are null-checked because Initializer may have failed
        // before creating either. The timer is stopped first, then closed.
        if (ms_PictureWorker != null && ms_PictureWorker.m_PictureWorkerTimer != null)
        {
            ms_PictureWorker.m_PictureWorkerTimer.Stop();
            ms_PictureWorker.m_PictureWorkerTimer.Close();
        }
        ms_PictureWorker = null;

        if (ms_PhonebookWorker != null)
        {
            // Only the worker reference is checked here; its timer is used directly.
            ms_PhonebookWorker.m_PBXPhonebookWorkerTimer.Stop();
            ms_PhonebookWorker.m_PBXPhonebookWorkerTimer.Close();
            ms_PhonebookWorker = null;
        }

        // Written on every call, even if Initializer had failed and nothing was started.
        DCEventLog.Log("IpPbxDataCollector stopped successfully", EventLogEntryType.Information);

        ms_cLog.Trace("Close", @"DataCollector stopped!");
    }

    #region Local Helpers

    /// <summary>
    /// The description defaults to the enum name. For example, IsAuthenticated's call with
    /// HttpStatusCode.Unauthorized sends the description "Unauthorized" and logs the message
    /// "Authentication required!".
    /// </summary>
    private void SendResponseCode(HttpStatusCode statusCode, string message, string methodName)
    {
        SendResponseCode(statusCode, statusCode.ToString(), message, methodName, string.Empty);
    }

    /// <summary>
    /// Used where the description differs from the enum name, such as "Bad Request" with a space.
    /// </summary>
    private void SendResponseCode(HttpStatusCode statusCode, string description, string message, string methodName)
    {
        SendResponseCode(statusCode, description, message, methodName, string.Empty);
    }

    /// <summary>
    /// Sets only status code, status description and JSON content type on the WCF response; the
    /// body is whatever the calling operation returns. Every caller in this class passes an empty
    /// userName, so the trace line always shows the session id.
    /// </summary>
    private void SendResponseCode(HttpStatusCode statusCode, string description, string message, string methodName, string userName)
    {
        WebOperationContext ctx = WebOperationContext.Current;

        ctx.OutgoingResponse.StatusCode = statusCode;
        ctx.OutgoingResponse.StatusDescription = description;

        ctx.OutgoingResponse.ContentType = "application/json";
        if (String.IsNullOrEmpty(userName) == true)
            ms_cLog.TraceInfo(methodName, "{0} {1} - {2} ({3})", (int)statusCode, description, message, System.Web.HttpContext.Current.Session.SessionID);
        else
            ms_cLog.TraceInfo(methodName, "{0} {1} - {2} ({3})", (int)statusCode, description, message, userName);
    }

    /// <summary>
    /// Reads the flag Login stored and, on failure, sends the 401 itself, so callers only need to
    /// return null or false. The flag comes from UserData.IsAuthenticated as set by the worker, so
    /// a login that returned 200 with that property false still gets 401 on every later call.
    /// </summary>
    private bool IsAuthenticated()
    {
        bool bIsAutenticated = false;
        try
        {
            // A missing key unboxes null and throws NullReferenceException, and a non-bool value
            // throws InvalidCastException; both are swallowed, leaving false.
            bIsAutenticated = (bool)HttpContext.Current.Session["IsAuthenticated"];
        }
        catch (Exception)
        {
        }
        if(bIsAutenticated == false)
            SendResponseCode(HttpStatusCode.Unauthorized, "Authentication required!", "IsAuthenticated");

        return bIsAutenticated;
    }
    /// <summary>
    /// Returns the UserData object Login stored for this session. A missing entry casts to null
    /// without throwing, so the catch is reached for a value of another type.
    /// </summary>
    public UserData GetSessionData()
    {
        try
        {
            return (UserData)HttpContext.Current.Session["UserData"];
        }
        catch (Exception)
        {
            ms_cLog.TraceError("GetSessionData", "Could not load SessionData for Session '{0}'", System.Web.HttpContext.Current.Session.SessionID);
        }
        return null;
    }

    #endregion Local Helpers

    #region IDataCollector Members

    /// <summary>
    /// Needs no login and no nonce. It reads ms_Config directly, so it depends on Initializer
    /// having run.
    /// </summary>
    public IpPbxServer GetServerList()
    {
        return ms_Config.IpPbxServerList;
    }

    /// <summary>
    /// Each call replaces the session's stored nonce, so only the most recent one is usable by the
    /// next Login in this session.
    /// </summary>
    public string GetNonce()
    {
        try
        {
            // The nonce is stored in the session before it is returned, so a client that never
            // calls this gets 400 from Login.
            String sNonce = SecurityHelper.GetNonce();
            HttpContext.Current.Session["Nonce"] = sNonce;

            ms_cLog.TraceInfo("GetNonce", "{0} / {1}", HttpContext.Current.Session.SessionID, sNonce);

            return sNonce;
        }
        catch (Exception e)
        {
            ms_cLog.TraceException(e, true);
            SendResponseCode(HttpStatusCode.InternalServerError, "An unknown internal server error occured!", "GetNonce");
        }
        return string.Empty;
    }

    /// <summary>
    /// The steps run in a fixed order: validate arguments, check the chosen worker's state, require
    /// a stored nonce, let the worker check the credentials, clear the nonce, check the license
    /// flag, and only then write the session. A failure at any step returns false with its own
    /// status code and leaves the session untouched.
    /// </summary>
    public bool Login(string username, string password, string serverId)
    {
        String sNonce;
        try
        {
            // Short-circuit evaluation means int.Parse only runs after IsNumeric accepted the
            // value. If IsNumeric accepts something int.Parse cannot handle, the exception reaches
            // the outer catch and becomes 500. Example: with two workers, "2" fails because 2 >=
            // 2, and "-1" fails the < 0 test; both get 400.
            if (string.IsNullOrEmpty(username) == true || string.IsNullOrEmpty(password) == true || Common.IsNumeric(serverId) == false
                || int.Parse(serverId) < 0 || int.Parse(serverId) >= ms_lDataWorker.Count)
            {
                SendResponseCode(HttpStatusCode.BadRequest, "Bad Request", "Missing or invalid user credentials!", "Login");
                return false;
            }
            else
            {
                // A worker still Starting gets 503 so the client can retry; any other state that
                // is not Running is treated as a hard failure with 500.
                if (ms_lDataWorker[int.Parse(serverId)].State == DataWorker.ServiceState.Starting)
                {
                    SendResponseCode(HttpStatusCode.ServiceUnavailable, "Service Unavailable", "Try again in a few seconds!", "Login");
                    return false;
                }
                else if (ms_lDataWorker[int.Parse(serverId)].State != DataWorker.ServiceState.Running)
                {
                    SendResponseCode(HttpStatusCode.InternalServerError, "Internal Server Error", "DataCollector cannot start! An internal error occured!", "Login");
                    return false;
                }
            }

            //********************************************************************
            //  1. Prüfen, ob eine gespeicherte Nonce verfügbar ist
            //********************************************************************
            sNonce = string.Empty;
            try
            {
                // A missing Nonce key makes ToString throw on null; the exception is swallowed and
                // sNonce stays empty, which the next check turns into 400.
                sNonce = HttpContext.Current.Session["Nonce"].ToString();
            }
            catch (Exception)
            {
            }

            if(string.IsNullOrEmpty(sNonce) == true)
            {
                SendResponseCode(HttpStatusCode.BadRequest, "Nonce missing. Call method GetNonce first.", "Login");
                return false;
            }

            UserData cPbxUserData = ms_lDataWorker[int.Parse(serverId)].Login(username, password, sNonce);
            // Cleared right after the worker call, whatever the outcome, so each nonce serves a
            // single login attempt and a retry needs a new GetNonce. If the worker's Login throws,
            // this line is skipped and the nonce stays in the session.
            HttpContext.Current.Session["Nonce"] = String.Empty;

            if (cPbxUserData == null)
            {
                SendResponseCode(HttpStatusCode.Forbidden, "Forbidden", "Authentication failed!", "Login");
                return false;
            }
            else
            {
                // Correct credentials alone are not enough: a user whose IsMobilityUser is false
                // gets 401, and nothing is written to the session.
                if (cPbxUserData.IsMobilityUser == false)
                {
                    SendResponseCode(HttpStatusCode.Unauthorized, "Unauthorized", "Insufficient privileges! Missing License!", "Login");
                    return false;
                }
                else
                {
                    // The index is stored on the user object and in the session so that every
                    // later call routes to the same worker.
                    cPbxUserData.ServerId           = int.Parse(serverId);

                    HttpContext.Current.Session["Username"]         = cPbxUserData.Username;
                    HttpContext.Current.Session["UserId"]           = cPbxUserData.UserId;
                    HttpContext.Current.Session["ServerId"]         = cPbxUserData.ServerId;
                    // This flag is what IsAuthenticated() reads on all later calls, and UserData
                    // is what GetCurrentUserData and the list calls read.
                    HttpContext.Current.Session["IsAuthenticated"]  = cPbxUserData.IsAuthenticated;
                    HttpContext.Current.Session["UserData"]         = cPbxUserData;

                    ms_cLog.TraceInfo("Login", "{0} / UserID {1} / SrvID {2} / SID {3} / IsNewSession {4}", cPbxUserData.Username, cPbxUserData.UserId, serverId, System.Web.HttpContext.Current.Session.SessionID, System.Web.HttpContext.Current.Session.IsNewSession);
                    SendResponseCode(HttpStatusCode.OK, "Success", "Authentication successful!", "Login");
                    cPbxUserData = null;
                    return true;
                }
            }
        }
        catch (Exception Exc)
        {
            ms_cLog.TraceException(Exc, true);
            SendResponseCode(HttpStatusCode.InternalServerError, "Internal Server Error", "An unknown internal server error occured!", "Login");

        }
        return false;
    }

    /// <summary>
    /// Session.Clear removes every stored key but keeps the session itself. Afterwards
    /// IsAuthenticated() fails with 401, and a new login needs a fresh GetNonce.
    /// </summary>
    public void Logout()
    {
        try
        {
            // The values are read before Clear; on a session that is not logged in they are null
            // and the trace shows empty fields.
            ms_cLog.TraceInfo("Logout", "{0} ({1})", HttpContext.Current.Session["Username"], HttpContext.Current.Session["UserId"]);
            System.Web.HttpContext.Current.Session.Clear();
            SendResponseCode(HttpStatusCode.OK, "Success", "Logout successful!", "Logout");
        }
        catch (Exception Exc)
        {
            ms_cLog.TraceException(Exc, true);
            SendResponseCode(HttpStatusCode.InternalServerError, "Internal Server Error", "An internal server error occured!", "Logout");
        }
    }

    public List<string> GetPictureList()
    {
        if (IsAuthenticated() == true)
        {
            ms_cLog.TraceInfo("GetPictureList", "Request by " + HttpContext.Current.Session["Username"].ToString());
            // Returns the shared static list itself, not a copy.
            return ms_lUserPictures;
        }
        return null;
    }

    public Forwardings GetForwardings()
    {
        if (IsAuthenticated() == true)
        {
            ms_cLog.TraceInfo("GetForwardings", "Request by " + HttpContext.Current.Session["Username"].ToString());
            // Same routing as the other user operations: ServerId from the session is parsed into
            // a worker index, and UserId is passed on as a string. Both come from Login, which has
            // already checked the index range.
            return ms_lDataWorker[int.Parse(HttpContext.Current.Session["ServerId"].ToString())].GetForwardings(HttpContext.Current.Session["UserId"].ToString());
        }
        return null;
    }

    public PBXPhonebook GetPBXPhonebook(string checksum)
    {
        // Readiness is checked before authentication, so while the phonebook is not ready, even a
        // caller who is not logged in gets 503 rather than 401. This operation writes no
        // per-request trace line.
        if (ms_PhonebookWorker != null && ms_PhonebookWorker.isReady)
        {
            if (IsAuthenticated() == true)
            {
                if (Common.IsNumeric(checksum) == true)
                {
                    // Example with States.Checksum 1234: "0" returns the full Phonebook, "1234"
                    // returns States, and "99" gets 403. Returning States from a method typed
                    // PBXPhonebook means States is assignable to that type.
                    if (int.Parse(checksum) == 0)
                    {
                        return ms_PhonebookWorker.Phonebook;
                    }
                    else if (int.Parse(checksum) > 0 && int.Parse(checksum) == ms_PhonebookWorker.States.Checksum)
                    {
                        return ms_PhonebookWorker.States;
                    }
                    else
                        SendResponseCode(HttpStatusCode.Forbidden, "Forbidden", "Invalid checksum!", "GetPBXPhonebook");
                }
                else
                    SendResponseCode(HttpStatusCode.BadRequest, "Bad Request", "At least one parameter is invalid!", "GetPBXPhonebook");
            }
        }
        else
            SendResponseCode(HttpStatusCode.ServiceUnavailable, "Service Unavailable", "Try again in a few seconds!", "GetPBXPhonebook");

        return null;
    }

    public PersonalPhonebook GetPersonalPhonebook()
    {
        if (IsAuthenticated() == true)
        {
            ms_cLog.TraceInfo("GetPersonalPhonebook", "Request by " + HttpContext.Current.Session["Username"].ToString());
            return ms_lDataWorker[int.Parse(HttpContext.Current.Session["ServerId"].ToString())].GetPersonalPhonebook(HttpContext.Current.Session["UserId"].ToString());
        }
        return null;
    }

    public CallerList GetCallerList(string timestamp)
    {
        if (IsAuthenticated() == true)
        {
            if (Common.IsNumeric(timestamp) == true)
            {
                ms_cLog.TraceInfo("GetCallerList", "Request by " + HttpContext.Current.Session["Username"].ToString());
                // The timestamp is only checked to be numeric and is passed on unchanged as a
                // string, together with the session's UserData.
                return ms_lDataWorker[int.Parse(HttpContext.Current.Session["ServerId"].ToString())].GetCallerList(HttpContext.Current.Session["UserId"].ToString(), timestamp, (UserData)HttpContext.Current.Session["UserData"]);
            }
            else
                SendResponseCode(HttpStatusCode.BadRequest, "Bad Request", "At least one parameter is invalid!", "GetCallerList");
        }
        return null;
    }

    public RedialList GetRedialList(string timestamp)
    {
        if (IsAuthenticated() == true)
        {
            if (Common.IsNumeric(timestamp) == true)
            {
                ms_cLog.TraceInfo("GetRedialList", "Request by " + HttpContext.Current.Session["Username"].ToString());
                return ms_lDataWorker[int.Parse(HttpContext.Current.Session["ServerId"].ToString())].GetRedialList(HttpContext.Current.Session["UserId"].ToString(), timestamp, (UserData)HttpContext.Current.Session["UserData"]);
            }
            else
                SendResponseCode(HttpStatusCode.BadRequest, "Bad Request", "At least one parameter is invalid!", "GetRedialList");
        }
        return null;
    }

    public UserData GetCurrentUserData()
    {
        if (IsAuthenticated() == true)
        {
            ms_cLog.TraceInfo("GetCurrentUserData", "Request by " + HttpContext.Current.Session["Username"].ToString());
            // Returns the same UserData object that Login stored, serialized only through its
            // DataMember properties, so Password, IsAuthenticated, IsAdmin and IsLocked are not
            // sent.
            return (UserData)HttpContext.Current.Session["UserData"];
        }
        return null;
    }

    public bool SetBusyFwd(String destinationNumber, bool isEnabled)
    {
        if (IsAuthenticated() == true)
        {
            // The destination must pass IsNumberOrSipUri or be exactly the string "voicemail"; the
            // comparison is case-sensitive, so "Voicemail" is rejected with 400.
            if (Common.IsNumberOrSipUri(destinationNumber) == true || destinationNumber == "voicemail")
            {
                ms_cLog.TraceInfo("SetBusyFwd", "Request by " + HttpContext.Current.Session["Username"].ToString());

                // The four-argument constructor gives WaitTime -1 and Selected 0.
                ForwardingEntry eEntry = new ForwardingEntry(ForwardingEntry.Type.Busy, destinationNumber, 0, isEnabled);
                return ms_lDataWorker[int.Parse(HttpContext.Current.Session["ServerId"].ToString())].SetForwarding(HttpContext.Current.Session["UserId"].ToString(), eEntry);
            }
            else
                SendResponseCode(HttpStatusCode.BadRequest, "Bad Request", "At least one parameter is invalid!", "SetBusyFwd");
        }
        return false;
    }

    public bool SetNoReplyFwd(String destinationNumber, string waitTime, bool isEnabled)
    {
        if (IsAuthenticated() == true)
        {
            // Both the destination and waitTime must pass before anything is sent to the worker.
            // The waitTime string is parsed with int.Parse after the IsNumeric check.
            if ((Common.IsNumberOrSipUri(destinationNumber) == true || destinationNumber == "voicemail")
                && (Common.IsNumeric(waitTime) == true))
            {
                ms_cLog.TraceInfo("SetNoReplyFwd", "Request by " + HttpContext.Current.Session["Username"].ToString());

                // Only this forwarding type uses the five-argument constructor that carries a real
                // wait time; Selected is again 0.
                ForwardingEntry eEntry = new ForwardingEntry(ForwardingEntry.Type.NoReply, destinationNumber, int.Parse(waitTime), 0, isEnabled);
                return ms_lDataWorker[int.Parse(HttpContext.Current.Session["ServerId"].ToString())].SetForwarding(HttpContext.Current.Session["UserId"].ToString(), eEntry);
            }
            else
                SendResponseCode(HttpStatusCode.BadRequest, "Bad Request", "At least one parameter is invalid!", "SetNoReplyFwd");
        }
        return false;
    }

    public bool SetUnconditionalFwd(String destinationNumber, bool isEnabled)
    {
        if (IsAuthenticated() == true)
        {
            if(Common.IsNumberOrSipUri(destinationNumber) == true || destinationNumber == "voicemail")
            {
                ms_cLog.TraceInfo("SetUnconditionalFwd", "Request by " + HttpContext.Current.Session["Username"].ToString());

                // Same argument shape as SetBusyFwd; only the forwarding type differs.
                ForwardingEntry eEntry = new ForwardingEntry(ForwardingEntry.Type.Unconditional, destinationNumber, 0, isEnabled);
                return ms_lDataWorker[int.Parse(HttpContext.Current.Session["ServerId"].ToString())].SetForwarding(HttpContext.Current.Session["UserId"].ToString(), eEntry);
            }
            else
                SendResponseCode(HttpStatusCode.BadRequest, "Bad Request", "At least one parameter is invalid!", "SetUnconditionalFwd");
        }
        return false;
    }

    public bool ClearCallerList()
    {
        if (IsAuthenticated() == true)
        {
            ms_cLog.TraceInfo("ClearCallerList", "Request by " + HttpContext.Current.Session["Username"].ToString());

            // Returns the worker's result directly. When the session is not authenticated, the 401
            // has already been sent and false is returned.
            return ms_lDataWorker[int.Parse(HttpContext.Current.Session["ServerId"].ToString())].ClearCallerList(HttpContext.Current.Session["UserId"].ToString());
        }
        return false;
    }

    public bool ClearRedialList()
    {
        if (IsAuthenticated() == true)
        {
            ms_cLog.TraceInfo("ClearRedialList", "Request by " + HttpContext.Current.Session["Username"].ToString());

            return ms_lDataWorker[int.Parse(HttpContext.Current.Session["ServerId"].ToString())].ClearRedialList(HttpContext.Current.Session["UserId"].ToString());
        }
        return false;
    }
    #endregion IDataCollector Members
}
#region Forwardings
/// <summary>
/// A collection contract, so the list serializes as a plain array of ForwardingEntry items.
/// </summary>
[CollectionDataContract]
public class Forwardings : List<ForwardingEntry>
{
}

/// <summary>
/// One forwarding rule: its type, destination, wait time, a Selected value and an enabled flag. All
/// five properties are DataMembers, two of them under shorter wire names.
/// </summary>
[DataContract]
public class ForwardingEntry
{
    private ForwardingEntry.Type m_Type;
    private string m_Number;
    private int m_WaitTime;
    private int m_Selected;
    private bool m_Enabled;
    
    /// <summary>
    /// The numeric values are fixed explicitly; with WCF's data contract JSON serializer, enums
    /// travel as these numbers, so changing them changes what clients receive in Id.
    /// </summary>
    public enum Type
    {
        Busy            = 0,
        NoReply         = 1,
        Unconditional   = 2
    }
    
    #region CTOR
    /// <summary>
    /// Sets WaitTime to -1, which marks the entry as having no wait time; SetBusyFwd and
    /// SetUnconditionalFwd use this form.
    /// </summary>
    public ForwardingEntry(ForwardingEntry.Type type, String number, int selected, bool enabled)
    {
        this.m_Type = type;
        this.m_Number = number;
        this.m_WaitTime = -1;
        this.m_Selected = selected;
        this.m_Enabled = enabled;
    }

    public ForwardingEntry(ForwardingEntry.Type type, String number, int waitTime, int selected, bool enabled)
    {
        this.m_Type = type;
        this.m_Number = number;
        this.m_WaitTime = waitTime;
        this.m_Selected = selected;
        this.m_Enabled = enabled;
    }
    #endregion CTOR


    #region Properties
    /// <summary>
    /// The forwarding type is exposed under the member name Id.
    /// </summary>
    [DataMember]
    public ForwardingEntry.Type Id
    {
        get { return this.m_Type; }
        set { this.m_Type = value; }
    }

    /// <summary>
    /// Name makes the wire key "Num" instead of "Number"; renaming the property does not change the
    /// wire format, but changing Name does.
    /// </summary>
    [DataMember(Name = "Num")]
    public string Number
    {
        get { return this.m_Number; }
        set { this.m_Number = value; }
    }

    /// <summary>
    /// Wire key "Time"; it holds -1 for entries built with the four-argument constructor.
    /// </summary>
    [DataMember(Name = "Time")]
    public int WaitTime
    {
        get { return this.m_WaitTime; }
        set { this.m_WaitTime = value; }
    }

    [DataMember]
    public int Selected
    {
        get { return this.m_Selected; }
        set { this.m_Selected = value; }
    }

    [DataMember]
    public bool Enabled
    {
        get { return this.m_Enabled; }
        set { this.m_Enabled = value; }
    }
    #endregion Properties
}
#endregion Forwardings

#region UserData

/// <summary>
/// Built by a DataWorker during Login, stored in the session, passed to the caller and redial list
/// calls, and returned by GetCurrentUserData. Only members marked DataMember are serialized, so
/// adding the attribute to Password or the status flags would send them to clients.
/// </summary>
[DataContract]
public class UserData
{
    #region Data Fields

    /// <summary>
    /// -1 marks an id as not set; for example, ServerId stays -1 until Login assigns the worker
    /// index.
    /// </summary>
    private int             m_UserId = -1;
    private int             m_SiteId = -1;
    private int             m_ServerId = -1;
    private bool            m_IsAdmin = false;
    private bool            m_IsAuthenticated = false;
    private bool            m_IsMobilityUser = false;
    private bool            m_IsLocked = false;
    private string          m_Username = "";
    private string          m_Password = "";
    private string          m_ServerAddress = "";
    private string          m_MailAddress = "";
    private string          m_AreaCode = "";
    private string          m_CountryCode = "";
    private string          m_Plap = "";
    private string          m_IntPrefix = "";
    private string          m_LongDistPrefix = "";
    private List<UserNumberEntry>   m_UserNumbers = null;
    private List<GroupNumberEntry>  m_GroupNumbers = null;

    #endregion Data Fields

    #region CTOR / DTOR

    /// <summary>
    /// Both lists start empty rather than null, so the lookup and trace methods can iterate them on
    /// a fresh object.
    /// </summary>
    public UserData()
    {
        this.m_UserNumbers = new List<UserNumberEntry>();
        this.m_GroupNumbers = new List<GroupNumberEntry>();
    }
    ~UserData()
    {
        this.m_UserNumbers = null;
        this.m_GroupNumbers = null;
    }

    #endregion CTOR / DTOR

    #region Properties

    [DataMember]
    public int UserId
    {
        get { return this.m_UserId; }
        set { this.m_UserId = value; }
    }

    [DataMember]
    public int SiteId
    {
        get { return this.m_SiteId; }
        set { this.m_SiteId = value; }
    }

    [DataMember]
    public string Username
    {
        get { return this.m_Username; }
        set { this.m_Username = value; }
    }

    /// <summary>
    /// Deliberately without DataMember, so it is never part of a serialized response.
    /// </summary>
    public string Password
    {
        get { return this.m_Password; }
        set { this.m_Password = value; }
    }

    [DataMember]
    public int ServerId
    {
        get { return this.m_ServerId; }
        set { this.m_ServerId = value; }
    }

    [DataMember]
    public string ServerAddress
    {
        get { return this.m_ServerAddress; }
        set { this.m_ServerAddress = value; }
    }

    [DataMember]
    public string MailAddress
    {
        get { return this.m_MailAddress; }
        set { this.m_MailAddress = value; }
    }

    [DataMember]
    public bool IsMobilityUser
    {
        get { return this.m_IsMobilityUser; }
        set { this.m_IsMobilityUser = value; }
    }

    /// <summary>
    /// Not serialized; it is copied into the session flag that IsAuthenticated() checks.
    /// </summary>
    public bool IsAuthenticated
    {
        get { return this.m_IsAuthenticated; }
        set { this.m_IsAuthenticated = value; }
    }

    public bool IsAdmin
    {
        get { return this.m_IsAdmin; }
        set { this.m_IsAdmin = value; }
    }

    public bool IsLocked
    {
        get { return this.m_IsLocked; }
        set { this.m_IsLocked = value; }
    }

    [DataMember]
    public string AreaCode
    {
        get { return this.m_AreaCode; }
        set { this.m_AreaCode = value; }
    }

    [DataMember]
    public string CountryCode
    {
        get { return this.m_CountryCode; }
        set { this.m_CountryCode = value; }
    }

    [DataMember]
    public string Plap
    {
        get { return this.m_Plap; }
        set { this.m_Plap = value; }
    }

    [DataMember]
    public string IntPrefix
    {
        get { return this.m_IntPrefix; }
        set { this.m_IntPrefix = value; }
    }

    [DataMember]
    public string LongDistPrefix
    {
        get { return this.m_LongDistPrefix; }
        set { this.m_LongDistPrefix = value; }
    }

    [DataMember]
    public List<UserNumberEntry> UserNumbers
    {
        get { return this.m_UserNumbers; }
        set { this.m_UserNumbers = value; }
    }

    [DataMember]
    public List<GroupNumberEntry> GroupNumbers
    {
        get { return this.m_GroupNumbers; }
        set { this.m_GroupNumbers = value; }
    }

    #endregion Properties

    #region Methods

    /// <summary>
    /// Linear search by exact string equality in the user list, or in the group list when
    /// isGroupNumber is true. It returns the first matching index, or -1 when nothing matches.
    /// Example: with user numbers "100" and "200", looking up "200" as a user number returns 1,
    /// while looking it up as a group number returns -1.
    /// </summary>
    public int GetInternalNumberIndex(string internalNumber, bool isGroupNumber)
    {
        if (isGroupNumber == false)
        {
            for (int i = 0; (i < this.m_UserNumbers.Count); i++)
            {
                if (internalNumber == this.m_UserNumbers[i].InternalNumber)
                    return i;
            }
        }
        else
        {
            for (int i = 0; (i < this.m_GroupNumbers.Count); i++)
            {
                if (internalNumber == this.m_GroupNumbers[i].InternalNumber)
                    return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// Builds a multi-line dump for tracing, with each internal number followed by its public
    /// numbers prefixed "Public &gt; ". Password is not included.
    /// </summary>
    public String getTraceText()
    {
        String strText = "\r\n----------------------------------------------\r\n";

        strText = strText + "Username: " + this.m_Username + "\r\n";
        strText = strText + "UserID: " + this.m_UserId + "\r\n";
        strText = strText + "IsAuthenticated: " + this.m_IsAuthenticated + "\r\n";
        strText = strText + "IsMobilityUser: " + this.IsMobilityUser + "\r\n";
        strText = strText + "IsLocked: " + this.IsLocked + "\r\n";
        strText = strText + "ServerId: " + this.m_ServerId + "\r\n";
        strText = strText + "ServerAddress: " + this.m_ServerAddress + "\r\n";
        strText = strText + "MailAddress: " + this.m_MailAddress + "\r\n";
        strText = strText + "AreaCode: " + this.m_AreaCode + "\r\n";
        strText = strText + "CountryCode: " + this.m_CountryCode + "\r\n";
        strText = strText + "Plap: " + this.m_Plap + "\r\n";
        strText = strText + "IntPrefix: " + this.m_IntPrefix + "\r\n";
        strText = strText + "LongDistPrefix: " + this.m_LongDistPrefix + "\r\n";
        strText = strText + "Plap: " + this.m_Plap + "\r\n";

        foreach (UserNumberEntry cUserData in this.m_UserNumbers)
        {
            strText = strText + @"User Internal Number = " + cUserData.InternalNumber + "\r\n";
            for (int i = 0; i < cUserData.PublicNumbers.Count; i++)
            {
                strText = strText + "Public > " + cUserData.PublicNumbers[i] + "\r\n";
            }
        }

        foreach (GroupNumberEntry cGroupData in this.m_GroupNumbers)
        {
            // Null Name or InternalNumber values concatenate as empty text, so the
            // default-constructed group entry prints without error.
            strText += @"Group Internal Number = " + cGroupData.InternalNumber + " (Name '" + cGroupData.Name + "') \r\n";
            for (int i = 0; i < cGroupData.PublicNumbers.Count; i++)
            {
                strText = strText + "Public > " + cGroupData.PublicNumbers[i] + "\r\n";
            }
        }

        strText += "----------------------------------------------\r\n";
        return strText;
    }
    #endregion Methods
}
#endregion UserData

#region Number List Data
/// <summary>
/// One internal number with the public numbers mapped to it, as listed in UserData.UserNumbers.
/// </summary>
[DataContract]
public class UserNumberEntry
{
    private string m_InternalNumber;
    private List<string> m_PublicNumbers;
    
    #region CTOR / DTOR
    public UserNumberEntry()
    {
        this.m_InternalNumber = "";
        this.m_PublicNumbers = new List<string>();
    }
    ~UserNumberEntry()
    {
        this.m_PublicNumbers = null;
    }
    #endregion CTOR / DTOR
    
    /// <summary>
    /// Stores the caller's list reference rather than a copy, so later changes to that list show up
    /// here.
    /// </summary>
    public UserNumberEntry(string internalNumber, List<string> publicNumbers)
    {
        this.m_InternalNumber = internalNumber;
        this.m_PublicNumbers = publicNumbers;
    }

    #region Properties
    [DataMember]
    public string InternalNumber
    {
        get { return this.m_InternalNumber; }
        set { this.m_InternalNumber = value; }
    }

    [DataMember]
    public List<string> PublicNumbers
    {
        get { return this.m_PublicNumbers; }
        set { this.m_PublicNumbers = value; }
    }
    #endregion Properties
}

/// <summary>
/// A group's name, internal number and public numbers. The parameterless constructor leaves Name
/// and InternalNumber null, which GetInternalNumberIndex only matches against a null search value.
/// </summary>
[DataContract]
public class GroupNumberEntry
{
    private string m_Name;
    private string m_InternalNumber;
    private List<string> m_PublicNumbers;

    #region CTOR / DTOR
    public GroupNumberEntry()
    {
        this.m_PublicNumbers = new List<string>();
    }
    /// <summary>
    /// Like UserNumberEntry, this keeps the passed list reference rather than copying it.
    /// </summary>
    public GroupNumberEntry(string name, string internalNumber, List<string> publicNumbers)
    {
        this.m_Name = name;
        this.m_InternalNumber = internalNumber;
        this.m_PublicNumbers = publicNumbers;
    }
    ~GroupNumberEntry()
    {
        this.m_PublicNumbers = null;
    }
    #endregion CTOR / DTOR

    #region Properties
    [DataMember]
    public string Name
    {
        get { return this.m_Name; }
        set { this.m_Name = value; }
    }

    [DataMember]
    public string InternalNumber
    {
        get { return this.m_InternalNumber; }
        set { this.m_InternalNumber = value; }
    }

    [DataMember]
    public List<string> PublicNumbers
    {
        get { return this.m_PublicNumbers; }
        set { this.m_PublicNumbers = value; }
    }
    #endregion Properties
}
#endregion Number List Data

#region UserPresenceDataEntry

/// <summary>
/// A presence record: away and do-not-disturb flags, three status texts and two expiry times, plus
/// a version number. The DateTime fields stay at DateTime.MinValue unless set.
/// </summary>
[DataContract]
public class UserPresenceDataEntry
{
    private int m_UserId = -1;
    /// <summary>
    /// Starts at 0, while UserId starts at -1 as the marker for an unset user.
    /// </summary>
    private int m_Version = 0;
    private bool m_IsAway = false;
    private bool m_IsDND = false;

    private string m_FreeStatusText = "";
    private string m_AppointmentText = "";
    private string m_CurrentText = "";

    private DateTime m_StateExpiration;
    private DateTime m_AppointmentTextExpiration;

    [DataMember]
    public int UserId
    {
        get { return this.m_UserId; }
        set { this.m_UserId = value; }
    }

    [DataMember]
    public bool IsAway
    {
        get { return this.m_IsAway; }
        set { this.m_IsAway = value; }
    }

    [DataMember]
    public bool IsDND
    {
        get { return this.m_IsDND; }
        set { this.m_IsDND = value; }
    }

    [DataMember]
    public string FreeStatusText
    {
        get { return this.m_FreeStatusText; }
        set { this.m_FreeStatusText = value; }
    }

    [DataMember]
    public string AppointmentText
    {
        get { return this.m_AppointmentText; }
        set { this.m_AppointmentText = value; }
    }

    [DataMember]
    public string CurrentText
    {
        get { return this.m_CurrentText; }
        set { this.m_CurrentText = value; }
    }

    [DataMember]
    public DateTime StateExpiration
    {
        get { return this.m_StateExpiration; }
        set { this.m_StateExpiration = value; }
    }

    [DataMember]
    public DateTime AppointmentTextExpiration
    {
        get { return this.m_AppointmentTextExpiration; }
        set { this.m_AppointmentTextExpiration = value; }
    }

    [DataMember]
    public int Version
    {
        get { return this.m_Version; }
        set { this.m_Version = value; }
    }
}

#endregion UserPresenceDataEntry
