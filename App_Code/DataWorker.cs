/*
 * Serves one configured PBX login: the constructor takes a login row index, and a background
 * thread opens a CDSlib connection for it and sets State to Running or Failure. The public methods
 * wrap that connection, parsing string user ids and turning returned collections into the app's
 * own list and phonebook types. Caller and redial lists are incremental, holding only entries
 * newer than a caller-supplied Unix timestamp, with numbers rewritten into '+' form from the
 * user's dialing prefixes. Most methods trace exceptions and return null or false; Login and
 * GetForwardings let them reach the caller.
 */
using System;
using System.Net.NetworkInformation;
using System.Threading;
using System.Diagnostics;


using SWConfigDataSharedLib.Tracing;
using SWConfigDataClientLib.Proxies.UserPhoneBook;
using SWConfigDataClientLib.Proxies.PhoneClient;

public class DataWorker
{

    private static STraceInfo ms_cLog = new STraceInfo(new TraceSwitch("DataWorker", "DataWorker", "2"), typeof(DataWorker));

    /// <summary>
    /// Null until Init assigns it on the worker thread; State stays Starting until then.
    /// </summary>
    private CDSlib m_CDSConnection;
    private Settings.LoginsRow m_LoginData;

    /// <summary>
    /// Starting is the default value of a new worker because it is the first member; Init moves to
    /// Running or Failure, and the finalizer sets Stopping.
    /// </summary>
    public enum ServiceState
    {
        Starting,
        Running,
        Failure,
        Stopping
    }


    private System.Threading.Thread m_DataWorkerThread;

    /// <summary>
    /// Used both as the index into Logins and as the server id passed to CDSlib.
    /// </summary>
    private int m_ServerId;

    private DataWorker.ServiceState m_State;
    public DataWorker.ServiceState State
    {
        get { return m_State; }
        set { m_State = value; }
    }


    public DataWorker(int serverId)
    {
        m_ServerId = serverId;
        // serverId must be a valid Logins row index, otherwise this throws before the thread is
        // created.
        m_LoginData = DataCollector.ms_Config.Settings.Logins[serverId];

        // Init runs on a named background thread so construction returns at once and the thread
        // does not keep the process alive.
        m_DataWorkerThread = new Thread(Init);
        m_DataWorkerThread.Name = "DataWorker" + serverId.ToString();
        m_DataWorkerThread.IsBackground = true;
        m_DataWorkerThread.Start();
    }

    ~DataWorker()
    {
        // Only marks the state and traces; the thread and connection are left as they are.
        m_State = ServiceState.Stopping;
        ms_cLog.Trace("dtor", "Stopping DataWorker '" + m_LoginData.Name + "'...");
    }

    private void Init()
    {
        try
        {
            m_CDSConnection = new CDSlib(m_ServerId, false);
            // A false return from Connect and an exception both end in Failure; only a successful
            // Connect sets Running.
            if (m_CDSConnection.Connect())
            {
                m_State = ServiceState.Running;
                ms_cLog.TraceInfo("Init", "DataWorker Init complete (" + m_LoginData.Name + ")");
            }
            else
            {
                m_State = ServiceState.Failure;
                ms_cLog.TraceError("Init", "DataWorker Init failed (" + m_LoginData.Name + ") >> CDS Connection failed");
            }
        }
        catch (Exception ex)
        {
            m_State = ServiceState.Failure;
            ms_cLog.TraceException(ex, true);
            ms_cLog.TraceError("Init", "DataWorker Init failed (" + m_LoginData.Name + ")");
        }
    }

    public UserData Login(string username, string password, string nonce)
    {
        // Each five-letter token is turned back into a punctuation character before the
        // credentials are checked, e.g. "abcvyyyvd" becomes "abc;d".
        username = username.Replace("vyyyv", ";");
        username = username.Replace("wyyyw", "=");
        username = username.Replace("yxxxy", "#");
        username = username.Replace("xyyyx", "+");
        username = username.Replace("zyyyz", "&");
        return m_CDSConnection.CheckUserCredentials(username, password, nonce);
    }

    public Forwardings GetForwardings(String userid)
    {
        // No try block: a non-numeric userid makes int.Parse throw to the caller.
        return m_CDSConnection.GetForwardings(int.Parse(userid));
    }

    public PersonalPhonebook GetPersonalPhonebook(String userId)
    {
        try
        {
            // Copies each entry's id, hidden flag, name and search number into a
            // PersonalPhonebook; any failure, such as a non-numeric id, is traced and gives null.
            UserPhoneBookEntrySortableCollection ppb = m_CDSConnection.GetPersonalPhonebook(int.Parse(userId));
            PersonalPhonebook ppb_phonebook = new PersonalPhonebook();
            foreach (UserPhoneBookEntry entry in ppb)
            {
                ppb_phonebook.Add(new PersonalPhonebookEntry(entry.EntryID, entry.Hide, entry.Name, entry.SearchNumber));
            }

            ppb = null;
            return ppb_phonebook;
        }
        catch (Exception ex)
        {
            ms_cLog.TraceException(ex, true);
        }
        return null;

    }

    public CallerList GetCallerList(String userId, String timestamp, UserData userData)
    {
        try
        {
            UserPhoneCallListEntrySortableCollection cl = m_CDSConnection.GetCallerList(int.Parse(userId));

            CallerList caller_list = new CallerList();
            // Only entries newer than this timestamp and not Viewed are returned. Timestamp starts
            // as the input and takes the time of the first qualifying entry in collection order,
            // e.g. input 1000 with new entries at 1500 then 1200 returns Timestamp 1500 and both
            // entries; with none it echoes 1000.
            int newTimestamp = int.Parse(timestamp);
            Boolean bSetTimestamp = true;
            caller_list.Timestamp = newTimestamp;
            foreach (UserPhoneCallListEntry entry in cl)
            {
                if (Common.GetUnixTimestamp(entry.DateTimeUTC.DateTime) > newTimestamp && entry.State != SPCState.Viewed)
                {
                    if (bSetTimestamp)
                    {
                        caller_list.Timestamp = Common.GetUnixTimestamp(entry.DateTimeUTC.DateTime);
                        bSetTimestamp = false;
                    }

                    CallerListEntry callerEntry = new CallerListEntry();
                    callerEntry.Callback = ResolveCallbackState(entry.CallbackState);
                    callerEntry.Date = entry.DateTimeLocal.DateTime.ToString();

                    // Name filtering follows the UseFiltersForCallerLists flag in General[0].
                    if (DataCollector.ms_Config.Settings.General[0].UseFiltersForCallerLists)
                    {
                        callerEntry.Name = Common.applyNameFilter(entry.CallingName);
                    }
                    else
                    {
                        callerEntry.Name = entry.CallingName;
                    }
                    callerEntry.Num = makeCanonicalNumber(entry.CallingNumber, userData);
                    callerEntry.State = ResolveCallState(entry.State);
                    // The Viewed flag is sent as 1 or 0.
                    callerEntry.Viewed = (short)(entry.Viewed ? 1 : 0);
                    caller_list.Data.Add(callerEntry);
                }
            }

            cl = null;
            return caller_list;
        }
        catch (Exception ex)
        { ms_cLog.TraceException(ex, true); }
        return null;
    }

    public RedialList GetRedialList(String userId, String timestamp, UserData userData)
    {
        try
        {
            RedialItemEntrySortableCollection rl = m_CDSConnection.GetRedialList(int.Parse(userId));
            RedialList redial_list = new RedialList();
            int newTimestamp = int.Parse(timestamp);
            Boolean bSetTimestamp = true;

            redial_list.Timestamp = newTimestamp;
            foreach (RedialItemEntry entry in rl)
            {
                // Same incremental rule as the caller list but without the Viewed check; each
                // entry keeps its own Id.
                if (Common.GetUnixTimestamp(entry.DateTimeUTC.DateTime) > newTimestamp)
                {
                    if (bSetTimestamp)
                    {
                        redial_list.Timestamp = Common.GetUnixTimestamp(entry.DateTimeUTC.DateTime);
                        bSetTimestamp = false;
                    }

                    RedialListEntry redialEntry = new RedialListEntry();
                    redialEntry.Id = entry.Id;
                    redialEntry.Date = entry.DateTimeLocal.DateTime.ToString();

                    if (DataCollector.ms_Config.Settings.General[0].UseFiltersForRedialLists)
                    {
                        redialEntry.Name = Common.applyNameFilter(entry.Name);
                    }
                    else
                    {
                        redialEntry.Name = entry.Name;
                    }

                    redialEntry.Num = makeCanonicalNumber(entry.Number, userData);
                    redial_list.Data.Add(redialEntry);

                }
            }

            rl = null;
            return redial_list;
        }
        catch (Exception ex)
        { ms_cLog.TraceException(ex, true); }
        return null;
    }

    public Boolean SetForwarding(String userId, ForwardingEntry data)
    {
        try
        {
            // Every run of eight zeros becomes '+', e.g. "000000004144123" becomes "+4144123",
            // before the number goes to CDSlib.
            data.Number = data.Number.Replace("00000000", "+");
            // True only when the matching CDSlib call reports success; an Id outside the three
            // cases, a false result or an exception all give false. NoReply is the only type that
            // also sends WaitTime.
            switch (data.Id)
            {
                case ForwardingEntry.Type.Busy:
                    if (m_CDSConnection.SetBusyFwd(int.Parse(userId), data.Number, data.Enabled))
                        return true;
                    break;

                case ForwardingEntry.Type.NoReply:
                    if (m_CDSConnection.SetNoReplyFwd(int.Parse(userId), data.Number, data.WaitTime, data.Enabled))
                        return true;
                    break;

                case ForwardingEntry.Type.Unconditional:
                    if (m_CDSConnection.SetUnconditionalFwd(int.Parse(userId), data.Number, data.Enabled))
                        return true;
                    break;
            }
        }
        catch (Exception ex)
        { ms_cLog.TraceException(ex, true); }
        return false;
    }

    public Boolean ClearCallerList(String userId)
    {
        try
        {
            // Returns CDSlib's own result; a parse or call exception gives false.
            return m_CDSConnection.ClearCallerList(int.Parse(userId));
        }
        catch (Exception ex)
        { ms_cLog.TraceException(ex, true); }
        return false;
    }

    public Boolean ClearRedialList(String userId)
    {
        try
        {
            return m_CDSConnection.ClearRedialList(int.Parse(userId));
        }
        catch (Exception ex)
        { ms_cLog.TraceException(ex, true); }
        return false;
    }


    public UserPresenceDataEntry GetUserPresenceData(int userId)
    {
        try
        {
            // Takes an int id directly, unlike the other wrappers; exceptions give null.
            return m_CDSConnection.GetUserPresenceData(userId);
        }
        catch (Exception ex)
        { ms_cLog.TraceException(ex, true); }
        return null;
    }

    /// <summary>
    /// Maps callback states to the codes 0 to 3 sent to clients; unlisted values fall back to 0,
    /// the same as CallbackNone.
    /// </summary>
    public short ResolveCallbackState(SPCBState state)
    {
        switch (state)
        {
            case SPCBState.CallbackNone: return 0;
            case SPCBState.CallbackNoRingIn: return 1;
            case SPCBState.CallbackNoAnswerNoRing: return 2;
            case SPCBState.CallbackNoAnswerRingCallback: return 3;
            default: return 0;
        }
    }

    /// <summary>
    /// Called and NewDirectCall give 0; Left, NotTaken and Viewed give 1; Taken gives 4, Redirected
    /// 5; TakenOnAnotherDevice and any unlisted state give 6.
    /// </summary>
    public short ResolveCallState(SPCState state)
    {
        switch (state)
        {
            case SPCState.Called: return 0;
            case SPCState.NewDirectCall: return 0;
            case SPCState.Left: return 1;
            case SPCState.NotTaken: return 1;
            case SPCState.Viewed: return 1;
            case SPCState.Taken: return 4;
            case SPCState.Redirected: return 5;
            case SPCState.TakenOnAnotherDevice: return 6;
            default: return 6;
        }
    }

    private string makeCanonicalNumber(string number, UserData userData)
    {
        try
        {

            // Numbers that are empty, already contain '+' or '@', or do not begin with the user's
            // Plap prefix are returned unchanged.
            if (string.IsNullOrEmpty(number) ||
                number.Contains("+") ||
                number.Contains("@") ||
                !number.StartsWith(userData.Plap))
            {
                return number;
            }

            string firstPartNumber = number.Substring(0, userData.Plap.Length);
            if (firstPartNumber == userData.Plap)
            {
                // The Plap prefix is stripped, then the rest is tested against IntPrefix, then
                // LongDistPrefix, then "11". With Plap "0", IntPrefix "00", LongDistPrefix "0",
                // CountryCode "41", AreaCode "44": "0012345" becomes "012345", matches "0" and
                // returns "+4112345"; "0555" becomes "555", matches nothing and returns
                // "+4144555".
                number = number.Substring(userData.Plap.Length);
            }

            // Math.Min keeps Substring in range when the remaining number is shorter than the
            // prefix.
            firstPartNumber = number.Substring(0, Math.Min(number.Length, userData.IntPrefix.Length));
            if (firstPartNumber == userData.IntPrefix)
            {
                return "+" + number.Substring(userData.IntPrefix.Length);
            }

            firstPartNumber = number.Substring(0, Math.Min(number.Length, userData.LongDistPrefix.Length));
            if (firstPartNumber == userData.LongDistPrefix)
            {
                return "+" + userData.CountryCode + number.Substring(userData.LongDistPrefix.Length);
            }

            firstPartNumber = number.Substring(0, Math.Min(number.Length, 2));
            // Numbers starting with "11" once the Plap prefix is removed are returned with no
            // prefix added.
            if (firstPartNumber == "11")
            {
                return number;
            }

            return "+" + userData.CountryCode + userData.AreaCode + number;


        }
        catch (Exception ex)
        {
            ms_cLog.TraceException(ex, true);
            ms_cLog.TraceError("makeCanonicalNumber", "Conversion failed!");
        }
        // After an exception the number is returned as it stands at that point, which may already
        // lack the Plap prefix.
        return number;
    }

}
