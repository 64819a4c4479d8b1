/*
 * Keeps an in-memory copy of one PBX server's phonebook, loaded through a CDSlib connection and
 * refreshed on a one-shot timer. The constructor reads the settings and arms the timer so that
 * Init runs first; Init connects and then switches the timer's handler to LoadPBXPhonebook. The
 * first load builds all entries from scratch with BuildPBXPhonebook, and later loads apply server
 * deltas with UpdatePBXPhonebook. After either one, entries without numbers are pruned, and a
 * checksum and a state list are rebuilt into a second PBXPhonebook object. Ref ids of excluded,
 * orphaned or deleted items are remembered across cycles so later deltas can skip them.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Timers;
using System.Text.RegularExpressions;
using SWConfigDataSharedLib;
using SWConfigDataClientLib;
using System.Diagnostics;

// CDSClientLib
using PhonebookClientEntityID = SWConfigDataClientLib.WSUserPhoneBook.EntityID;
using QualifiedEntityType = SWConfigDataClientLib.WSUserPhoneBook.QualilifiedEntityType;
using PhonebookPhonebookStatus = SWConfigDataClientLib.WSUserPhoneBook.PhonebookStatus;
using PhonebookDataEntryBase = SWConfigDataClientLib.WSUserPhoneBook.TPBXPhonebookDataEntryBase;
using PhonebookUserData = SWConfigDataClientLib.WSUserPhoneBook.TPBXPhonebookUserData;
using PhonebookGroupData = SWConfigDataClientLib.WSUserPhoneBook.TPBXPhonebookGroupData;
using PhonebookInternalNumberData = SWConfigDataClientLib.WSUserPhoneBook.TPBXPhonebookInternalNumberData;
using PhonebookPublicNumberData = SWConfigDataClientLib.WSUserPhoneBook.TPBXPhonebookPublicNumberData;
using PhonebookExternalNumberData = SWConfigDataClientLib.WSUserPhoneBook.TPBXPhonebookExternalNumberData;
using PhonebookStatusEntry = SWConfigDataClientLib.WSUserPhoneBook.TPBXPhonebookStatusEntry2;
using PhonebookEditablePhonebookEntryData = SWConfigDataClientLib.WSUserPhoneBook.TPBXEditablePhonebookEntryData;

// -- CLASS PBXPhonebookWorker --
public class PBXPhonebookWorker
{
    // -- PRIVATE MEMBERS --
    private CDSlib                  m_CDSConnection;
    /// <summary>
    /// Login row for this worker, picked by using the server id directly as the row index into the
    /// Logins table; only its Name is read in this class, and only for trace text.
    /// </summary>
    private Settings.LoginsRow      m_LoginData;
    /// <summary>
    /// First General settings row; its UseFiltersForPBXPhonebook and UseExclusions flags decide, on
    /// every build and update, whether names are filtered and whether exclusion rules are checked
    /// at all.
    /// </summary>
    private Settings.GeneralRow     m_GeneralData;
    private Settings.FiltersDataTable m_FilterData;
    /// <summary>
    /// Exclusion rules checked by isExclusion in table order, one rule per row; the first matching
    /// row decides.
    /// </summary>
    private Settings.ExclusionsDataTable m_ExclusionsData;
    /// <summary>
    /// Ref ids from the server's deleted list that UpdatePBXPhonebook has already handled. A ref id
    /// in here is not acted on again, so a deletion repeated in later deltas is ignored. The list
    /// is only added to while the worker lives.
    /// </summary>
    private List<long>              m_DeletedEntries;
    /// <summary>
    /// Ref ids of entities that matched an exclusion rule and of numbers whose owning entry could
    /// not be found. UpdatePBXPhonebook skips deletions and number deltas whose ref id is listed,
    /// so a number whose owner was excluded stays out when it shows up again.
    /// </summary>
    private List<long>              m_ExcludedEntries;
    /// <summary>
    /// Live phonebook, keyed by the server ref id of each user, group or editable entry; builds,
    /// updates and pruning all run under a lock on this same object.
    /// </summary>
    private PBXPhonebook            m_PBXPhonebook;
    /// <summary>
    /// Second PBXPhonebook whose States list, Checksum, ServerProcessRef and ServerTimeStamp mirror
    /// the live book after each successful build or update; this class never fills its Entries.
    /// </summary>
    private PBXPhonebook            m_PBXPhonebookStates;
    /// <summary>
    /// Scratch reference to the entry being created; it is replaced for each new user, group or
    /// editable entry and carries nothing from one call to the next.
    /// </summary>
    private PBXPhonebookEntry       m_PBXPhonebookEntry;
    /// <summary>
    /// Subscribed to the timer by the constructor and removed again by Init once the connection
    /// succeeds.
    /// </summary>
    private System.Timers.ElapsedEventHandler m_EventHandlerInit;
    /// <summary>
    /// Subscribed by Init in place of the init handler; from then on each timer tick runs a load.
    /// </summary>
    private System.Timers.ElapsedEventHandler m_EventHandlerLoad;
    /// <summary>
    /// Used both as the row index into the Logins table and as the first argument when Init creates
    /// the CDSlib connection.
    /// </summary>
    private Int32                   m_ServerId;
    /// <summary>
    /// Reload period; the settings hold it in seconds and the constructor turns it into
    /// milliseconds, with a floor of 5000.
    /// </summary>
    private Int32                   m_ReloadTime;
    /// <summary>
    /// Lifecycle: Starting until the first full build succeeds, then Running. Failure is set only
    /// when Init cannot connect, and Stopping only by the finalizer.
    /// </summary>
    private ServiceState            m_State;


    // -- PUBLIC PROPERTIES --
    public enum ServiceState
    {
        /// <summary>
        /// Set in the constructor; while in this state every load requests a full reload and runs
        /// BuildPBXPhonebook, so a failed first build is retried from scratch on the next tick.
        /// </summary>
        Starting = 0,
        /// <summary>
        /// Reached once the first full build, pruning and checksum have finished; from then on
        /// loads apply deltas through UpdatePBXPhonebook.
        /// </summary>
        Running = 1,
        /// <summary>
        /// Set only when Init cannot connect; that path does not restart the timer, so nothing in
        /// this class runs Init or a load again.
        /// </summary>
        Failure = 2,
        /// <summary>
        /// Set only by the finalizer, after which isReady stays false.
        /// </summary>
        Stopping = 3
    }

    /// <summary>
    /// True only in Running, i.e. once the first full build has produced entries, states and a
    /// checksum; Starting, Failure and Stopping all give false.
    /// </summary>
    public bool isReady
    {  get   { if (m_State == ServiceState.Running)    { return true;  }   else    { return false; }     } }

    /// <summary>
    /// Returns the live object itself, not a copy; the worker keeps changing it on timer threads
    /// while holding a lock on this instance, so a reader wanting a consistent view has to lock the
    /// same object.
    /// </summary>
    public PBXPhonebook Phonebook
    {
        get
        {
            return m_PBXPhonebook;
        }
    }

    /// <summary>
    /// Returns the object holding the state list, checksum, process ref and timestamp of the last
    /// rebuild; it is rebuilt while a lock on this instance is held.
    /// </summary>
    public PBXPhonebook States
    {
        get
        {
            return m_PBXPhonebookStates;
        }
    }

    // -- PUBLIC MEMBERS --
    public System.Timers.Timer      m_PBXPhonebookWorkerTimer;

    
    // -- CONSTRUCTOR --
    public PBXPhonebookWorker(Int32 serverId)
    {
        // -- INIT MEMBERS --
        m_ServerId = serverId;
        // LoadPBXPhonebook reads this to choose between a full build and a delta update.
        m_State = ServiceState.Starting;
        // Still in seconds at this point; converted to milliseconds further down.
        m_ReloadTime = DataCollector.ms_Config.Settings.General[0].PBXPhonebookReloadTime;
        m_GeneralData = DataCollector.ms_Config.Settings.General[0];
        m_FilterData = DataCollector.ms_Config.Settings.Filters;
        // The table object is kept by reference, so isExclusion reads whatever rows it holds at
        // the time of each check.
        m_ExclusionsData = DataCollector.ms_Config.Settings.Exclusions;
        // Logins is indexed by serverId itself, so the id must be a valid row position in that
        // table or the constructor throws here.
        m_LoginData = DataCollector.ms_Config.Settings.Logins[serverId];
        // -- INIT LISTS --
        m_PBXPhonebook = new PBXPhonebook();
        // A separate instance, so the published states and checksum have their own lock apart from
        // the live entries.
        m_PBXPhonebookStates = new PBXPhonebook();
        m_EventHandlerInit = new System.Timers.ElapsedEventHandler(Init);
        m_EventHandlerLoad = new System.Timers.ElapsedEventHandler(LoadPBXPhonebook);
        // Neither tracking list is ever cleared in this class; both only grow until the finalizer
        // drops them.
        m_ExcludedEntries = new List<long>();
        m_DeletedEntries = new List<long>();

        // -- CONVERT/SET RELOADTIME --
        if(m_ReloadTime >= 5)
        {
            // Values of 5 or more are seconds; for example a setting of 30 becomes 30000 ms.
            m_ReloadTime = (m_ReloadTime * 1000);   // s >> ms
        }
        else    // Set default 5sec
        {
            // Anything below 5, including 0 or a negative setting, falls back to 5000 ms, so
            // reloads are never scheduled less than 5 seconds apart.
            m_ReloadTime = 5000;  // 5s
        }

        // -- INIT HEARTBEAT TIMER --
        // After 15ms Init() will be called
        m_PBXPhonebookWorkerTimer = new System.Timers.Timer(15);
        // Until Init has connected, each Elapsed runs Init; Init replaces this handler with the
        // load handler.
        m_PBXPhonebookWorkerTimer.Elapsed += m_EventHandlerInit;
        // One-shot timer: it fires once per Start, and the next cycle begins only when
        // LoadPBXPhonebook calls Start at its end, so this timer does not start a new load while
        // one is still running.
        m_PBXPhonebookWorkerTimer.AutoReset = false;
        // Starts the 15 ms countdown; Init then runs on a timer thread, so the constructor returns
        // without waiting for the server.
        m_PBXPhonebookWorkerTimer.Start();
    }

    // -- DESTRUCTOR --
    ~PBXPhonebookWorker()
    {
        // Finalizer: marks the worker Stopping and drops both tracking lists before tracing; it
        // does not stop the timer or touch the connection.
        m_State = ServiceState.Stopping;
        m_DeletedEntries = null;
        m_ExcludedEntries = null;
        ms_cLog.Trace("dtor", "Stopping PBXPhonebookWorker '" + m_LoginData.Name + "'...");
    }

    /// <summary>
    /// Shared trace object for all workers. The TraceSwitch is named PbWorker with default value 2,
    /// which .NET reads as TraceLevel.Warning; a switch of that name in the application
    /// configuration can override it.
    /// </summary>
    private static SWConfigDataSharedLib.Tracing.STraceInfo ms_cLog = new SWConfigDataSharedLib.Tracing.STraceInfo(new System.Diagnostics.TraceSwitch("PbWorker", "PbWorker", "2"), typeof(PBXPhonebookWorker));

    // -- INIT --
    private void Init(object sender, ElapsedEventArgs e)
    {
        // A fresh connection object is made on each Init call for this worker's server id, before
        // any connect attempt.
        m_CDSConnection = new CDSlib(m_ServerId, true);
        
        // -- TRY CONNECT --
        if( m_CDSConnection.Connect() == true )
        {
            // Configure timer to reload cycle
            m_PBXPhonebookWorkerTimer.Interval = m_ReloadTime;
            // Swaps the handler. The timer is not started here; instead the first load runs
            // directly below, and that load restarts the timer at its end.
            m_PBXPhonebookWorkerTimer.Elapsed -= m_EventHandlerInit;
            m_PBXPhonebookWorkerTimer.Elapsed += m_EventHandlerLoad;
            ms_cLog.TraceInfo("Init", "PBXPhonebookWorker init complete (" + m_LoginData.Name + ")");
            // Null sender and arguments are fine because LoadPBXPhonebook reads neither; m_State
            // is still Starting, so this first call does a full build.
            LoadPBXPhonebook(null, null);
        }
        else
        {
            // The worker stops here for good: the timer is not restarted and isReady stays false.
            m_State = ServiceState.Failure;
            ms_cLog.TraceError("Init", "PBXPhonebookWorker Init failed (" + m_LoginData.Name + ") >> CDS Connection failed");
        }
    }

    // -- LoadPBXPhonebook --
    private void LoadPBXPhonebook(object sender, ElapsedEventArgs e)
    {
        // Built up below from the entry count plus lengths, counts, numeric values and ref ids; a
        // worked example is given where the values are added.
        long checksum = 0;
        bool isUpdated = false;
        // A full reload is requested only before the first successful build, so a first build that
        // threw also asks the server for all data again on the next tick.
        bool ForceFullReload = false;

        // Check if full reload is needed
        if (m_State == ServiceState.Starting) { ForceFullReload = true; }

        // -- LOAD ALL BASEDATA VIA WEBSERVICE --
        try
        {
            // Valid basedata loaded?
            if (m_CDSConnection.LoadPBXPhonebook(ForceFullReload, m_PBXPhonebook.ServerTimeStamp) == true)
            {
                // -- COLLECT ALL ENTIES --
                lock (m_PBXPhonebook)
                {
                    // Initial build
                    if (m_State == ServiceState.Starting)
                    {
                        // Cleared first so a retried first build does not meet ref ids left over
                        // from an earlier attempt that failed partway.
                        m_PBXPhonebook.Entries.Clear();
                        if (BuildPBXPhonebook() == false)
                        {
                            // The throw lands in the catch below, which traces it and restarts the
                            // timer; m_State stays Starting, so the next tick tries a full build
                            // again.
                            throw new Exception("PBXPhonebook building failed!");
                        }
                    }
                    // Changed build
                    else if (m_State == ServiceState.Running)
                    {
                        // False both when the server reports no change and when the update threw;
                        // either way the states, the checksum and the connection's collections are
                        // left as they were.
                        isUpdated = UpdatePBXPhonebook();
                    }

                    // Build complete
                    if (m_State == ServiceState.Starting || isUpdated == true)
                    {
                        // -- BUILD STATES --
                        lock (m_PBXPhonebookStates)
                        {
                            // The state list is rebuilt from scratch each time; its order follows
                            // the enumeration order of Entries.Values.
                            m_PBXPhonebookStates.States.Clear();

                            // Start generating Checksum
                            checksum = m_PBXPhonebook.Entries.Count;

                            // Clean entries
                            List<long> lDeletedEntries = new List<long>();

                            // Collect all informations to track changes
                            foreach (PBXPhonebookEntry pbEntry in m_PBXPhonebook.Entries.Values)
                            {
                                // Entries whose INum and PNum counts are both zero are not
                                // counted; they are queued for removal from the live book instead.
                                if (pbEntry.INum.Count > 0 || pbEntry.PNum.Count > 0)
                                {
                                    checksum += pbEntry.Name.Length;
                                    // Groups and editable entries get no MailAddress assigned by
                                    // BuildPBXPhonebook, so the value read here is whatever
                                    // PBXPhonebookEntry starts with.
                                    checksum += pbEntry.MailAddress.Length;

                                    checksum += pbEntry.InternalNumbers.Count;
                                    checksum += pbEntry.PublicNumbers.Count;

                                    foreach (String str in pbEntry.InternalNumbers.Values)
                                    {
                                        checksum += str.Length;
                                        // Number text that passes Common.IsNumeric as an integer
                                        // adds its parsed value as well as its length; other text
                                        // adds only its length.
                                        if (Common.IsNumeric(str, System.Globalization.NumberStyles.Integer))
                                        {
                                            checksum += long.Parse(str);
                                        }
                                    }

                                    foreach (long l in pbEntry.InternalNumbers.Keys)
                                    {
                                        checksum += l;
                                    }

                                    // Public numbers add only their lengths and keys, never a
                                    // parsed value; the key -1 that holds an editable entry's dial
                                    // number lowers the sum by one.
                                    foreach (String str in pbEntry.PublicNumbers.Values)
                                    {
                                        checksum += str.Length;
                                    }

                                    foreach (long l in pbEntry.PublicNumbers.Keys)
                                    {
                                        checksum += l;
                                    }

                                    // One state per kept entry: the value ResolveState gave it, -1
                                    // for an unknown status, or the entry's initial value if no
                                    // status was received.
                                    m_PBXPhonebookStates.States.Add(pbEntry.StateId);
                                }
                                else
                                {
                                    // Removal is collected here and done after the loop, because
                                    // changing a standard .NET collection while enumerating its
                                    // values throws.
                                    lDeletedEntries.Add(pbEntry.RefId);
                                    ms_cLog.TraceVerbose("LoadPBXPhonebook", pbEntry.Name + " removed >> No internal or external numbers found");
                                }
                            }

                            // Clean deleted entries
                            foreach (long l in lDeletedEntries)
                            {
                                // Pruned ref ids go into neither m_DeletedEntries nor
                                // m_ExcludedEntries, so a later delta that lists such an entity
                                // adds it back as a new entry.
                                m_PBXPhonebook.Entries.Remove(l);
                            }
                            lDeletedEntries = null;

                            ms_cLog.TraceInfo("LoadPBXPhonebook", "Checksum generated >> " + checksum.ToString());

                            // Set Checksum
                            m_PBXPhonebook.Checksum = checksum;
                            m_PBXPhonebookStates.Checksum = checksum;

                            // Records which server snapshot the states belong to;
                            // BuildPBXPhonebook or UpdatePBXPhonebook advanced these values just
                            // before.
                            m_PBXPhonebookStates.ServerProcessRef = m_PBXPhonebook.ServerProcessRef;
                            m_PBXPhonebookStates.ServerTimeStamp = m_PBXPhonebook.ServerTimeStamp;
                        }

                        // Runs only after states and checksum are rebuilt; when an update reports
                        // no change or fails, this is skipped and the connection keeps its
                        // collections.
                        m_CDSConnection.ClearPBXPhonebookCollections();

                        // Set worker running
                        if (m_State == ServiceState.Starting)
                        {
                            // Only a Starting worker moves to Running, and only once build,
                            // pruning and checksum have all completed.
                            m_State = ServiceState.Running;
                        }
                    }
                }
            }
            else
            {
                // Nothing changes on this path: m_State and the stored timestamp stay as they are,
                // so the next tick asks again with the same timestamp.
                ms_cLog.TraceError("LoadPBXPhonebook", "PBXPhonebook could not be loaded. Aborting...");
            }

            // Restart timer for next reload
            m_PBXPhonebookWorkerTimer.Start();
        }
        catch (Exception ex)
        {
            ms_cLog.TraceException(ex, true);
            ms_cLog.TraceError("LoadPBXPhonebook", "Exception occured. Aborting...");
            // Any exception, including the one thrown for a failed first build, is traced and the
            // timer restarted, so one bad cycle does not end the reloading; the locks are released
            // as the exception leaves their blocks.
            m_PBXPhonebookWorkerTimer.Start();
        }
    }

    // -- BuildPhonebook --
    private bool BuildPBXPhonebook()
    {
        // Key of the owning entry found by each lookup below; -1 means no match, as every check
        // here assumes.
        long remRefId = -1;

        // This runs before the try, so an exception here is caught by LoadPBXPhonebook's catch
        // rather than by the one below.
        ms_cLog.TraceInfo("BuildPBXPhonebook", "Getting all entries >> " + m_CDSConnection.m_PbUserData.Length.ToString() + " / ServerTS " + m_CDSConnection.m_PbServerTimeStamp.ToString());

        try
        {
            ms_cLog.TraceVerbose("BuildPBXPhonebook", m_CDSConnection.GetPBXPhonebookTraceText());

            ///////////////////////
            // MAIN USER ENTRIES //
            ///////////////////////
            foreach (PhonebookUserData pbUser in m_CDSConnection.m_PbUserData)
            {
                // Excluded users never enter the book. Their ref ids are recorded below, so
                // deletion events for them are skipped, while later user deltas are checked
                // against the rules again.
                if (isExclusion(pbUser.m_strName) == false)
                {
                    m_PBXPhonebookEntry = new PBXPhonebookEntry();

                    // -- LINK MEMBERS --
                    m_PBXPhonebookEntry.Id = pbUser.m_EntityID.m_iEntityID;

                    // User name filter
                    if (m_GeneralData.UseFiltersForPBXPhonebook == true)
                    {
                        // The filtered name is what gets stored, matched for a picture and counted
                        // in the checksum; the exclusion check above used the unfiltered name.
                        m_PBXPhonebookEntry.Name = Common.applyNameFilter(pbUser.m_strName);
                    }
                    else
                    {
                        m_PBXPhonebookEntry.Name = pbUser.m_strName;
                    }

                    m_PBXPhonebookEntry.MailAddress = pbUser.m_strEmail;
                    m_PBXPhonebookEntry.SiteId = pbUser.m_EntityID.m_iSiteID;
                    // RefId is also the key used in Entries, so for entries added here the two
                    // always agree.
                    m_PBXPhonebookEntry.RefId = pbUser.m_lRefID;
                    m_PBXPhonebookEntry.EntityID = pbUser.m_EntityID.m_iEntityID;
                    m_PBXPhonebookEntry.Type = GetEntityTypeId(pbUser.m_EntityID.m_eQualifiedEntityType);
                    m_PBXPhonebookEntry.Timestamp = pbUser.m_lTimeStamp;

                    // Collect picture id
                    m_PBXPhonebookEntry.PictureId = GetPictureIdByUsername(m_PBXPhonebookEntry.Name);

                    // Add user to list
                    m_PBXPhonebook.Entries.Add(pbUser.m_lRefID, m_PBXPhonebookEntry);
                }
                else
                {
                    // From here on UpdatePBXPhonebook ignores deletion events for this ref id.
                    m_ExcludedEntries.Add(pbUser.m_lRefID);
                    ms_cLog.TraceVerbose("BuildPBXPhonebook", "User excluded -> " + pbUser.m_strName + " (Ref Id " + pbUser.m_lRefID.ToString() + " / Entity ID " + pbUser.m_EntityID.m_iEntityID.ToString() + " / Site " + pbUser.m_EntityID.m_iSiteID.ToString() + ")");
                }
            }

            ////////////////////////
            // MAIN GROUP ENTRIES //
            ////////////////////////
            foreach (PhonebookGroupData pbGroup in m_CDSConnection.m_PbGroupData)
            {
                if (isExclusion(pbGroup.m_strName) == false)
                {
                    // Groups get neither a MailAddress nor a PictureId here, unlike users;
                    // UpdatePBXPhonebook does set a PictureId when a group's name arrives in a
                    // delta.
                    m_PBXPhonebookEntry = new PBXPhonebookEntry();

                    // -- LINK MEMBERS --
                    m_PBXPhonebookEntry.Id = pbGroup.m_EntityID.m_iEntityID;

                    // User name filter
                    if (m_GeneralData.UseFiltersForPBXPhonebook == true)
                    {
                        m_PBXPhonebookEntry.Name = Common.applyNameFilter(pbGroup.m_strName);
                    }
                    else
                    {
                        m_PBXPhonebookEntry.Name = pbGroup.m_strName;
                    }

                    m_PBXPhonebookEntry.SiteId = pbGroup.m_EntityID.m_iSiteID;
                    m_PBXPhonebookEntry.RefId = pbGroup.m_lRefID;
                    m_PBXPhonebookEntry.EntityID = pbGroup.m_EntityID.m_iEntityID;
                    m_PBXPhonebookEntry.Type = GetEntityTypeId(pbGroup.m_EntityID.m_eQualifiedEntityType);
                    m_PBXPhonebookEntry.Timestamp = pbGroup.m_lTimeStamp;

                    // Add user to list
                    m_PBXPhonebook.Entries.Add(pbGroup.m_lRefID, m_PBXPhonebookEntry);
                }
                else
                {
                    m_ExcludedEntries.Add(pbGroup.m_lRefID);
                    // Same bookkeeping as for excluded users: the ref id is remembered and a
                    // verbose trace written.
                    ms_cLog.TraceVerbose("BuildPBXPhonebook", "Group excluded -> " + pbGroup.m_strName + " (Ref Id " + pbGroup.m_lRefID.ToString() + " / Entity ID " + pbGroup.m_EntityID.m_iEntityID.ToString() + " / Site " + pbGroup.m_EntityID.m_iSiteID.ToString() + ")");
                }
            }


            ///////////////////////////////
            // MAIN PHONEBOOK ENTRY LIST //
            ///////////////////////////////
            foreach (PhonebookEditablePhonebookEntryData pbPbEntry in m_CDSConnection.m_PbEditablePhonebookEntryData)
            {
                // Hidden editable entries are neither added nor recorded as excluded; only visible
                // entries that match an exclusion rule go into m_ExcludedEntries.
                if (pbPbEntry.m_bHide == false && isExclusion(pbPbEntry.m_strName) == false)
                {
                    m_PBXPhonebookEntry = new PBXPhonebookEntry();

                    // User name filter
                    if (m_GeneralData.UseFiltersForPBXPhonebook == true)
                    {
                        m_PBXPhonebookEntry.Name = Common.applyNameFilter(pbPbEntry.m_strName);
                    }
                    else
                    {
                        m_PBXPhonebookEntry.Name = pbPbEntry.m_strName;
                    }

                    m_PBXPhonebookEntry.SiteId = pbPbEntry.m_EntityID.m_iSiteID;
                    m_PBXPhonebookEntry.RefId = pbPbEntry.m_lRefID;
                    m_PBXPhonebookEntry.EntityID = pbPbEntry.m_EntityID.m_iEntityID;
                    m_PBXPhonebookEntry.Type = GetEntityTypeId(pbPbEntry.m_EntityID.m_eQualifiedEntityType);
                    m_PBXPhonebookEntry.Timestamp = pbPbEntry.m_lTimeStamp;
                    // The dial number is stored as a public number under the fixed key -1;
                    // UpdatePBXPhonebook uses that key to replace or remove it.
                    m_PBXPhonebookEntry.PublicNumbers.Add(-1, pbPbEntry.m_strDialNumber);
                    
                    // Collect picture id
                    m_PBXPhonebookEntry.PictureId = GetPictureIdByUsername(m_PBXPhonebookEntry.Name);
                    
                    // Add user to list
                    m_PBXPhonebook.Entries.Add(pbPbEntry.m_lRefID, m_PBXPhonebookEntry);
                }
                else if(pbPbEntry.m_bHide == false)
                {
                    m_ExcludedEntries.Add(pbPbEntry.m_lRefID);
                    ms_cLog.TraceVerbose("BuildPBXPhonebook", "Phonebook entry excluded -> " + pbPbEntry.m_strName + " (Ref Id " + pbPbEntry.m_lRefID.ToString() + " / Entity ID " + pbPbEntry.m_EntityID.m_iEntityID.ToString() + " / Site " + pbPbEntry.m_EntityID.m_iSiteID.ToString() + ")");
                }
                else
                {
                    // Hidden entries are only traced, so a later delta that unhides one goes
                    // through the add path in UpdatePBXPhonebook.
                    ms_cLog.TraceVerbose("BuildPBXPhonebook", "Phonebook entry hidden -> " + pbPbEntry.m_strName + " (Ref Id " + pbPbEntry.m_lRefID.ToString() + " / Entity ID " + pbPbEntry.m_EntityID.m_iEntityID.ToString() + " / Site " + pbPbEntry.m_EntityID.m_iSiteID.ToString() + ")");
                }
            }

            ////////////
            // STATES //
            ////////////
            foreach (PhonebookStatusEntry pbStatus in m_CDSConnection.m_PbStatusEntry)
            {
                // Runs after all entity loops so the entries exist. Each status is looked up as
                // type User, so a status for any other kind of entity finds no match and is
                // skipped.
                remRefId = m_PBXPhonebook.GetRefIdByEntityIdAndSiteId(pbStatus.m_EntityID.m_iEntityID, pbStatus.m_EntityID.m_iSiteID, PBXPhonebook.EntityType.User);
                if (remRefId > -1)
                {
                    // ResolveState gives -1 for a status it does not know.
                    m_PBXPhonebook.Entries[remRefId].StateId = ResolveState(pbStatus.m_eStatus);
                }
                else
                {
                    ms_cLog.TraceVerbose("BuildPBXPhonebook", "State skipped (Entity ID " + pbStatus.m_EntityID.m_iEntityID.ToString() + " / Site " + pbStatus.m_EntityID.m_iSiteID.ToString() + ")");
                }
            }

            ///////////////////////
            // INTERNAL NUMBERS //
            /////////////////////
            foreach (PhonebookInternalNumberData pbIntNum in m_CDSConnection.m_PbInternalNumberData)
            {
                // Each number is matched to its owner by entity id, site id and converted type; an
                // unknown qualified type is passed as GlobalPhonebookEntry.
                remRefId = m_PBXPhonebook.GetRefIdByEntityIdAndSiteId(pbIntNum.m_EntityID.m_iEntityID, pbIntNum.m_EntityID.m_iSiteID, GetConvertedEntityType(pbIntNum.m_EntityID.m_eQualifiedEntityType));
                if (remRefId > -1)
                {
                    if (pbIntNum.m_bHide == false)
                    {
                        // Keyed by the number's own ref id, which deletions and later deltas use
                        // to find it again.
                        m_PBXPhonebook.Entries[remRefId].InternalNumbers.Add(pbIntNum.m_lRefID, pbIntNum.m_strNumber);
                    }
                    else
                    {
                        // Hidden numbers of a known owner are not recorded as excluded, so a later
                        // delta that unhides one adds it.
                        ms_cLog.TraceVerbose("BuildPBXPhonebook", "Internal Number hidden -> " + pbIntNum.m_strNumber + " (Ref Id " + pbIntNum.m_lRefID.ToString() + " / Entity ID " + pbIntNum.m_EntityID.m_iEntityID.ToString() + " / Site " + pbIntNum.m_EntityID.m_iSiteID.ToString() + ")");
                    }
                }
                else
                {
                    // Orphan numbers, including those whose owner was excluded, are recorded so
                    // that UpdatePBXPhonebook skips their later deltas at its first check.
                    m_ExcludedEntries.Add(pbIntNum.m_lRefID);
                    ms_cLog.TraceVerbose("BuildPBXPhonebook", "Internal Number skipped -> " + pbIntNum.m_strNumber + " (Ref Id " + pbIntNum.m_lRefID.ToString() + " / Entity ID " + pbIntNum.m_EntityID.m_iEntityID.ToString() + " / Site " + pbIntNum.m_EntityID.m_iSiteID.ToString() + ")");
                }
            }

            //////////////////////
            // PUBLIC NUMBERS //
            ///////////////////
            foreach (PhonebookPublicNumberData pbPubNum in m_CDSConnection.m_PbPublicNumberData)
            {
                // Same owner lookup and hide handling as internal numbers, but stored in
                // PublicNumbers.
                remRefId = m_PBXPhonebook.GetRefIdByEntityIdAndSiteId(pbPubNum.m_EntityID.m_iEntityID, pbPubNum.m_EntityID.m_iSiteID, GetConvertedEntityType(pbPubNum.m_EntityID.m_eQualifiedEntityType));
                if (remRefId > -1)
                {
                    if (pbPubNum.m_bHide == false)
                    {
                        m_PBXPhonebook.Entries[remRefId].PublicNumbers.Add(pbPubNum.m_lRefID, pbPubNum.m_strNumber);
                    }
                    else
                    {
                        ms_cLog.TraceVerbose("BuildPBXPhonebook", "Public Number hidden -> " + pbPubNum.m_strNumber + " (Ref Id " + pbPubNum.m_lRefID.ToString() + " / Entity ID " + pbPubNum.m_EntityID.m_iEntityID.ToString() + " / Site " + pbPubNum.m_EntityID.m_iSiteID.ToString() + ")");
                    }
                }
                else
                {
                    // Recorded like orphan internal numbers.
                    m_ExcludedEntries.Add(pbPubNum.m_lRefID);
                    ms_cLog.TraceVerbose("BuildPBXPhonebook", "Public Number skipped -> " + pbPubNum.m_strNumber + " (Ref Id " + pbPubNum.m_lRefID.ToString() + " / Entity ID " + pbPubNum.m_EntityID.m_iEntityID.ToString() + " / Site " + pbPubNum.m_EntityID.m_iSiteID.ToString() + ")");
                }
            }

            ////////////////////////
            // EXTERNAL NUMBERS //
            /////////////////////
            foreach (PhonebookExternalNumberData pbExNum in m_CDSConnection.m_PbExternalNumberData)
            {
                // External numbers have no map of their own; each is filed as public or internal
                // below by its text.
                remRefId = m_PBXPhonebook.GetRefIdByEntityIdAndSiteId(pbExNum.m_EntityID.m_iEntityID, pbExNum.m_EntityID.m_iSiteID, GetConvertedEntityType(pbExNum.m_EntityID.m_eQualifiedEntityType));
                if (remRefId > -1)
                {
                    if (pbExNum.m_bHide == false)
                    {
                        // Public
                        if (pbExNum.m_strNumber.StartsWith("+") || pbExNum.m_strNumber.Contains("@"))
                        {
                            // Text starting with "+" or containing "@" is filed as public,
                            // anything else as internal; "+123" and "name@host" become public
                            // numbers, "123" an internal one.
                            m_PBXPhonebook.Entries[remRefId].PublicNumbers.Add(pbExNum.m_lRefID, pbExNum.m_strNumber);
                            ms_cLog.TraceVerbose("BuildPBXPhonebook", "External Number added as Public Number -> " + pbExNum.m_strNumber + " (Ref Id " + pbExNum.m_lRefID.ToString() + " / Entity ID " + pbExNum.m_EntityID.m_iEntityID.ToString() + " / Site " + pbExNum.m_EntityID.m_iSiteID.ToString() + ")");
                        }
                        // Internal
                        else
                        {
                            // Kept under the external number's ref id inside InternalNumbers, so
                            // the update path looks for it there first.
                            m_PBXPhonebook.Entries[remRefId].InternalNumbers.Add(pbExNum.m_lRefID, pbExNum.m_strNumber);
                            ms_cLog.TraceVerbose("BuildPBXPhonebook", "External Number added as Internal Number -> " + pbExNum.m_strNumber + " (Ref Id " + pbExNum.m_lRefID.ToString() + " / Entity ID " + pbExNum.m_EntityID.m_iEntityID.ToString() + " / Site " + pbExNum.m_EntityID.m_iSiteID.ToString() + ")");
                        }
                    }
                    else
                    {
                        ms_cLog.TraceVerbose("BuildPBXPhonebook", "External Number hidden -> " + pbExNum.m_strNumber + " (Ref Id " + pbExNum.m_lRefID.ToString() + " / Entity ID " + pbExNum.m_EntityID.m_iEntityID.ToString() + " / Site " + pbExNum.m_EntityID.m_iSiteID.ToString() + ")");
                    }
                }
                else
                {
                    // Recorded like other orphan numbers.
                    m_ExcludedEntries.Add(pbExNum.m_lRefID);
                    ms_cLog.TraceVerbose("BuildPBXPhonebook", "External Number skipped -> " + pbExNum.m_strNumber + " (Ref Id " + pbExNum.m_lRefID.ToString() + " / Entity ID " + pbExNum.m_EntityID.m_iEntityID.ToString() + " / Site " + pbExNum.m_EntityID.m_iSiteID.ToString() + ")");
                }
            }

            // Sorted once after every entry exists; the ordering itself is defined by the Entries
            // type.
            m_PBXPhonebook.Entries.Sort();
            m_PBXPhonebook.ServerProcessRef = m_CDSConnection.m_PbServerProcessRef;
            // Becomes the basis of the next LoadPBXPhonebook request; written only after every
            // loop succeeded, so a build that threw leaves it unchanged.
            m_PBXPhonebook.ServerTimeStamp = m_CDSConnection.m_PbServerTimeStamp;
            ms_cLog.TraceVerbose("BuildPBXPhonebook", m_PBXPhonebook.GetPBXPhonebookTraceText());
            ms_cLog.TraceInfo("BuildPBXPhonebook", "Process complete!");

            return true;

        }
        catch (Exception ex)
        {
            // Any exception returns false, which LoadPBXPhonebook turns into a thrown exception;
            // entries added so far stay until the retry clears them, while ref ids added to
            // m_ExcludedEntries stay for good.
            ms_cLog.TraceException(ex, true);
        }
        return false;
    }

    // -- UpdatePBXPhonebook --
    private bool UpdatePBXPhonebook()
    {
        // Key of the entry owning the number being handled; -1 means no match.
        long remRefId = -1;
        // Filled by the deletion lookup with the key of the entry that owns a deleted number.
        long newRefId = -1;
        bool isNumber;
        // Set when anything is added, which decides whether the entries are re-sorted at the end.
        bool newEntrie = false;

        ms_cLog.TraceInfo("UpdatePBXPhonebook", "Checking for updates...");

        try
        {
            // With no change the method returns before touching anything, so LoadPBXPhonebook
            // skips the state and checksum rebuild and does not clear the connection's
            // collections.
            if (m_CDSConnection.HasPBXPhonebookChanged() == false)
            {
                ms_cLog.TraceInfo("UpdatePBXPhonebook", "No Updates found!");
                return false;
            }
            
            ms_cLog.TraceVerbose("UpdatePBXPhonebook", m_CDSConnection.GetPBXPhonebookTraceText());
            
            /////////////
            // DELETED //
            /////////////
            foreach (long l in m_CDSConnection.m_PbDeletedEntries)
            {
                // Check for old events
                if (m_DeletedEntries.Contains(l) == false && m_ExcludedEntries.Contains(l) == false)
                {
                    // User or Group
                    if (m_PBXPhonebook.Entries.ContainsKey(l) == true)
                    {
                        // A deleted ref id is tried first as an entry key, then as a number ref
                        // id; ids already handled or excluded were filtered out by the check
                        // above.
                        ms_cLog.TraceInfo("UpdatePBXPhonebook", GetEntityTypeName(m_PBXPhonebook.Entries[l].Type) + " removed -> " + m_PBXPhonebook.Entries[l].Name + " -> E " + m_PBXPhonebook.Entries[l].EntityID.ToString() + " / S " + m_PBXPhonebook.Entries[l].SiteId.ToString());
                        m_PBXPhonebook.Entries.Remove(l);
                    }
                    // Number
                    else if(m_PBXPhonebook.FindPBXPhonebookEntryByNumRefId(l, out newRefId, out isNumber) == true)
                    {
                        // True means the ref id was found among internal numbers and false among
                        // public ones; newRefId is the key of the owning entry.
                        if (isNumber == true)
                        {
                            // Internal
                            ms_cLog.TraceInfo("UpdatePBXPhonebook", "Internal Number removed -> " + m_PBXPhonebook.Entries[newRefId].InternalNumbers[l] + " / " + m_PBXPhonebook.Entries[newRefId].Name + " / E " + m_PBXPhonebook.Entries[newRefId].EntityID.ToString() + " / S " + m_PBXPhonebook.Entries[newRefId].SiteId.ToString());
                            m_PBXPhonebook.Entries[newRefId].InternalNumbers.Remove(l);
                        }
                        else
                        {
                            // Public
                            ms_cLog.TraceInfo("UpdatePBXPhonebook", "Public Number removed -> " + m_PBXPhonebook.Entries[newRefId].PublicNumbers[l] + " / " + m_PBXPhonebook.Entries[newRefId].Name + " / E " + m_PBXPhonebook.Entries[newRefId].EntityID.ToString() + " / S " + m_PBXPhonebook.Entries[newRefId].SiteId.ToString());
                            m_PBXPhonebook.Entries[newRefId].PublicNumbers.Remove(l);
                        }
                    
                    }
                    else
                    {
                        // Still recorded below, so this deletion is not tried again even if the
                        // item shows up in a later delta.
                        ms_cLog.TraceVerbose("UpdatePBXPhonebook", "Unidentified entry cannot be deleted -> RefId " + l.ToString());
                    }

                    // Track deleted entry
                    m_DeletedEntries.Add(l);
                }

            }

            //////////////
            // USERS //
            //////////////
            foreach (PhonebookUserData pbUser in m_CDSConnection.m_PbUserData)
            {
                // Add missing entries to phonebook
                if (m_PBXPhonebook.Entries.ContainsKey(pbUser.m_lRefID) == false)
                {
                    // New users get the same exclusion check and setup as in BuildPBXPhonebook;
                    // users already in the book are updated in place and not checked against the
                    // rules again.
                    if (isExclusion(pbUser.m_strName) == false)
                    {
                        m_PBXPhonebookEntry = new PBXPhonebookEntry();

                        // -- LINK MEMBERS --
                        m_PBXPhonebookEntry.Id = pbUser.m_EntityID.m_iEntityID;

                        // User name filter
                        if (m_GeneralData.UseFiltersForPBXPhonebook == true)
                        {
                            m_PBXPhonebookEntry.Name = Common.applyNameFilter(pbUser.m_strName);
                        }
                        else
                        {
                            m_PBXPhonebookEntry.Name = pbUser.m_strName;
                        }

                        m_PBXPhonebookEntry.MailAddress = pbUser.m_strEmail;
                        m_PBXPhonebookEntry.SiteId = pbUser.m_EntityID.m_iSiteID;
                        m_PBXPhonebookEntry.RefId = pbUser.m_lRefID;
                        m_PBXPhonebookEntry.EntityID = pbUser.m_EntityID.m_iEntityID;
                        m_PBXPhonebookEntry.Type = GetEntityTypeId(pbUser.m_EntityID.m_eQualifiedEntityType);
                        m_PBXPhonebookEntry.Timestamp = pbUser.m_lTimeStamp;

                        // Collect picture id
                        m_PBXPhonebookEntry.PictureId = GetPictureIdByUsername(m_PBXPhonebookEntry.Name);

                        // Add user to list
                        m_PBXPhonebook.Entries.Add(pbUser.m_lRefID, m_PBXPhonebookEntry);
                        // Marks that a sort is needed at the end.
                        newEntrie = true;
                        ms_cLog.TraceInfo("UpdatePBXPhonebook", "User added -> " + pbUser.m_strName + " -> R " + pbUser.m_lRefID.ToString() + " / E " + pbUser.m_EntityID.m_iEntityID.ToString() + " / S " + pbUser.m_EntityID.m_iSiteID.ToString());
                    }
                    else
                    {
                        // Also makes later deletion events for this ref id be skipped.
                        m_ExcludedEntries.Add(pbUser.m_lRefID);
                        ms_cLog.TraceInfo("UpdatePBXPhonebook", "User excluded -> " + pbUser.m_strName + " -> R " + pbUser.m_lRefID.ToString() + " / E " + pbUser.m_EntityID.m_iEntityID.ToString() + " / S " + pbUser.m_EntityID.m_iSiteID.ToString());
                    }
                }
                // Update existing entries
                else
                {
                    // Set new Name
                    if (pbUser.m_strName != null)
                    {
                        // Reached only when the delta carries a name; a null name keeps the stored
                        // name and picture id.
                        if (m_GeneralData.UseFiltersForPBXPhonebook == true)
                        {
                            m_PBXPhonebook.Entries[pbUser.m_lRefID].Name = Common.applyNameFilter(pbUser.m_strName);
                        }
                        else
                        {
                            m_PBXPhonebook.Entries[pbUser.m_lRefID].Name = pbUser.m_strName;
                        }

                        // Collect and update picture id
                        m_PBXPhonebook.Entries[pbUser.m_lRefID].PictureId = GetPictureIdByUsername(m_PBXPhonebook.Entries[pbUser.m_lRefID].Name);
                    }

                    // Set new Mail
                    if (pbUser.m_strEmail != null)
                    {
                        // Unlike the name, a null e-mail clears the stored address to an empty
                        // string rather than keeping the old one, so the checksum's
                        // MailAddress.Length never reads null for updated users.
                        m_PBXPhonebook.Entries[pbUser.m_lRefID].MailAddress = pbUser.m_strEmail;
                    }
                    else
                    {
                        m_PBXPhonebook.Entries[pbUser.m_lRefID].MailAddress = "";
                    }

                    // Written for every user present in the delta, even if nothing visible
                    // changed.
                    ms_cLog.TraceInfo("UpdatePBXPhonebook", "User updated -> " + pbUser.m_strName + " -> R " + pbUser.m_lRefID.ToString() + " / E " + pbUser.m_EntityID.m_iEntityID.ToString() + " / S " + pbUser.m_EntityID.m_iSiteID.ToString());
                }
            }

            //////////////
            // GROUPS //
            //////////////
            foreach (PhonebookGroupData pbGroup in m_CDSConnection.m_PbGroupData)
            {
                // Add missing entries to phonebook
                if (m_PBXPhonebook.Entries.ContainsKey(pbGroup.m_lRefID) == false)
                {
                    // Same add path as in BuildPBXPhonebook: no MailAddress and no picture for a
                    // new group.
                    if (isExclusion(pbGroup.m_strName) == false)
                    {
                        m_PBXPhonebookEntry = new PBXPhonebookEntry();

                        // -- LINK MEMBERS --
                        m_PBXPhonebookEntry.Id = pbGroup.m_EntityID.m_iEntityID;

                        // Group name filter
                        if (m_GeneralData.UseFiltersForPBXPhonebook == true)
                        {
                            m_PBXPhonebookEntry.Name = Common.applyNameFilter(pbGroup.m_strName);
                        }
                        else
                        {
                            m_PBXPhonebookEntry.Name = pbGroup.m_strName;
                        }

                        m_PBXPhonebookEntry.SiteId = pbGroup.m_EntityID.m_iSiteID;
                        m_PBXPhonebookEntry.RefId = pbGroup.m_lRefID;
                        m_PBXPhonebookEntry.EntityID = pbGroup.m_EntityID.m_iEntityID;
                        m_PBXPhonebookEntry.Type = GetEntityTypeId(pbGroup.m_EntityID.m_eQualifiedEntityType);
                        m_PBXPhonebookEntry.Timestamp = pbGroup.m_lTimeStamp;

                        // Add group to list
                        m_PBXPhonebook.Entries.Add(pbGroup.m_lRefID, m_PBXPhonebookEntry);
                        newEntrie = true;
                        ms_cLog.TraceInfo("UpdatePBXPhonebook", "Group added -> " + pbGroup.m_strName + " -> R " + pbGroup.m_lRefID.ToString() + " / E " + pbGroup.m_EntityID.m_iEntityID.ToString() + " / S " + pbGroup.m_EntityID.m_iSiteID.ToString());
                    }
                    else
                    {
                        m_ExcludedEntries.Add(pbGroup.m_lRefID);
                        ms_cLog.TraceInfo("UpdatePBXPhonebook", "Group excluded -> " + pbGroup.m_strName + " -> R " + pbGroup.m_lRefID.ToString() + " / E " + pbGroup.m_EntityID.m_iEntityID.ToString() + " / S " + pbGroup.m_EntityID.m_iSiteID.ToString());
                    }
                }
                // Update existing entries
                else
                {
                    // Set new Name
                    if (pbGroup.m_strName != null)
                    {
                        // Existing groups only take a new name and picture id; the update is
                        // traced only when a name was sent.
                        if (m_GeneralData.UseFiltersForPBXPhonebook == true)
                        {
                            m_PBXPhonebook.Entries[pbGroup.m_lRefID].Name = Common.applyNameFilter(pbGroup.m_strName);
                        }
                        else
                        {
                            m_PBXPhonebook.Entries[pbGroup.m_lRefID].Name = pbGroup.m_strName;
                        }

                        // Collect and update picture id
                        m_PBXPhonebook.Entries[pbGroup.m_lRefID].PictureId = GetPictureIdByUsername(m_PBXPhonebook.Entries[pbGroup.m_lRefID].Name);
                        ms_cLog.TraceInfo("UpdatePBXPhonebook", "Group updated -> " + pbGroup.m_strName + " -> R " + pbGroup.m_lRefID.ToString() + " / E " + pbGroup.m_EntityID.m_iEntityID.ToString() + " / S " + pbGroup.m_EntityID.m_iSiteID.ToString());
                    }
                }
            }

            ///////////////////////////////
            // MAIN PHONEBOOK ENTRY LIST //
            ///////////////////////////////
            foreach (PhonebookEditablePhonebookEntryData pbPbEntry in m_CDSConnection.m_PbEditablePhonebookEntryData)
            {
                // Add missing entries to phonebook
                if (m_PBXPhonebook.Entries.ContainsKey(pbPbEntry.m_lRefID) == false)
                {
                    // Hidden entries are neither added nor recorded as excluded, so a later delta
                    // that unhides one adds it then.
                    if (pbPbEntry.m_bHide == false && isExclusion(pbPbEntry.m_strName) == false)
                    {
                        m_PBXPhonebookEntry = new PBXPhonebookEntry();

                        // User name filter
                        if (m_GeneralData.UseFiltersForPBXPhonebook == true)
                        {
                            m_PBXPhonebookEntry.Name = Common.applyNameFilter(pbPbEntry.m_strName);
                        }
                        else
                        {
                            m_PBXPhonebookEntry.Name = pbPbEntry.m_strName;
                        }

                        m_PBXPhonebookEntry.SiteId = pbPbEntry.m_EntityID.m_iSiteID;
                        m_PBXPhonebookEntry.RefId = pbPbEntry.m_lRefID;
                        m_PBXPhonebookEntry.EntityID = pbPbEntry.m_EntityID.m_iEntityID;
                        m_PBXPhonebookEntry.Type = GetEntityTypeId(pbPbEntry.m_EntityID.m_eQualifiedEntityType);
                        m_PBXPhonebookEntry.Timestamp = pbPbEntry.m_lTimeStamp;
                        // Dial number under key -1, as in BuildPBXPhonebook.
                        m_PBXPhonebookEntry.PublicNumbers.Add(-1, pbPbEntry.m_strDialNumber);

                        // Collect picture id
                        m_PBXPhonebookEntry.PictureId = GetPictureIdByUsername(m_PBXPhonebookEntry.Name);

                        // Add entry to list
                        m_PBXPhonebook.Entries.Add(pbPbEntry.m_lRefID, m_PBXPhonebookEntry);
                        newEntrie = true;
                        ms_cLog.TraceInfo("UpdatePBXPhonebook", "Phonebook entry added -> " + pbPbEntry.m_strName + " -> R " + pbPbEntry.m_lRefID.ToString() + " / E " + pbPbEntry.m_EntityID.m_iEntityID.ToString() + " / S " + pbPbEntry.m_EntityID.m_iSiteID.ToString());
                    }
                    else if (pbPbEntry.m_bHide == true)
                    {
                        ms_cLog.TraceInfo("UpdatePBXPhonebook", "Phonebook entry hidden -> " + pbPbEntry.m_strName + " -> R " + pbPbEntry.m_lRefID.ToString() + " / E " + pbPbEntry.m_EntityID.m_iEntityID.ToString() + " / S " + pbPbEntry.m_EntityID.m_iSiteID.ToString());
                    }
                    else
                    {
                        m_ExcludedEntries.Add(pbPbEntry.m_lRefID);
                        ms_cLog.TraceInfo("UpdatePBXPhonebook", "Phonebook entry excluded -> " + pbPbEntry.m_strName + " -> R " + pbPbEntry.m_lRefID.ToString() + " / E " + pbPbEntry.m_EntityID.m_iEntityID.ToString() + " / S " + pbPbEntry.m_EntityID.m_iSiteID.ToString());
                    }
                }
                // Update existing entries
                else
                {
                    // Remove PhonebookEntry if marked as hidden
                    if (pbPbEntry.m_bHide == true)
                    {
                        // The removal touches neither tracking list, so a later visible delta for
                        // the same ref id adds the entry again as new.
                        m_PBXPhonebook.Entries.Remove(pbPbEntry.m_lRefID);
                        ms_cLog.TraceInfo("UpdatePBXPhonebook", "Phonebook entry removed (now hidden) -> " + pbPbEntry.m_strName + " -> R " + pbPbEntry.m_lRefID.ToString() + " / E " + pbPbEntry.m_EntityID.m_iEntityID.ToString() + " / S " + pbPbEntry.m_EntityID.m_iSiteID.ToString());
                    }
                    // Update existing Phonebook Entry
                    else
                    {
                        // Set new Name
                        if (pbPbEntry.m_strName != null)
                        {
                            if (m_GeneralData.UseFiltersForPBXPhonebook == true)
                            {
                                m_PBXPhonebook.Entries[pbPbEntry.m_lRefID].Name = Common.applyNameFilter(pbPbEntry.m_strName);
                            }
                            else
                            {
                                m_PBXPhonebook.Entries[pbPbEntry.m_lRefID].Name = pbPbEntry.m_strName;
                            }

                            // Collect and update picture id
                            m_PBXPhonebook.Entries[pbPbEntry.m_lRefID].PictureId = GetPictureIdByUsername(m_PBXPhonebook.Entries[pbPbEntry.m_lRefID].Name);
                        }
                        
                        // Set new dial number
                        if (pbPbEntry.m_strDialNumber != null)
                        {
                            // Indexer assignment adds key -1 or overwrites it; a null dial number
                            // removes the key instead.
                            m_PBXPhonebook.Entries[pbPbEntry.m_lRefID].PublicNumbers[-1] = pbPbEntry.m_strDialNumber;
                        }
                        else
                        {
                            m_PBXPhonebook.Entries[pbPbEntry.m_lRefID].PublicNumbers.Remove(-1);
                        }

                        ms_cLog.TraceInfo("UpdatePBXPhonebook", "Phonebook entry updated -> " + pbPbEntry.m_strName + " -> R " + pbPbEntry.m_lRefID.ToString() + " / E " + pbPbEntry.m_EntityID.m_iEntityID.ToString() + " / S " + pbPbEntry.m_EntityID.m_iSiteID.ToString());
                    }
                }
            }

            ////////////////////////
            // INTERNAL NUMBERS //
            /////////////////////
            foreach (PhonebookInternalNumberData pbIntNum in m_CDSConnection.m_PbInternalNumberData)
            {
                // Check for not excluded entries
                if (m_ExcludedEntries.Contains(pbIntNum.m_lRefID) == false)
                {
                    // Update entry by Ref Id
                    remRefId = m_PBXPhonebook.FindPBXPhonebookEntryByNumRefId(pbIntNum.m_lRefID, PBXPhonebook.NumberType.Internal);
                    // The number was looked for by its own ref id among internal numbers; -1 means
                    // it is not stored yet, and the owner lookup below decides whether it is
                    // added.
                    if (remRefId > -1)
                    {
                        if (pbIntNum.m_bHide == true)
                        {
                            m_PBXPhonebook.Entries[remRefId].InternalNumbers.Remove(pbIntNum.m_lRefID);
                            ms_cLog.TraceInfo("UpdatePBXPhonebook", "Internal Number removed (now hidden) -> " + pbIntNum.m_strNumber + " -> R " + pbIntNum.m_lRefID.ToString() + " / E " + pbIntNum.m_EntityID.m_iEntityID.ToString() + " / S " + pbIntNum.m_EntityID.m_iSiteID.ToString());
                        }
                        else
                        {
                            // Overwritten in place under the same owner; the entity id in the
                            // delta is not used to move it to another entry.
                            m_PBXPhonebook.Entries[remRefId].InternalNumbers[pbIntNum.m_lRefID] = pbIntNum.m_strNumber;
                            ms_cLog.TraceInfo("UpdatePBXPhonebook", "Internal Number updated -> " + pbIntNum.m_strNumber + " -> R " + pbIntNum.m_lRefID.ToString() + " / E " + pbIntNum.m_EntityID.m_iEntityID.ToString() + " / S " + pbIntNum.m_EntityID.m_iSiteID.ToString());
                        }
                    }
                    // Add new entry
                    else
                    {
                        // New number: owner found the same way as in BuildPBXPhonebook.
                        remRefId = m_PBXPhonebook.GetRefIdByEntityIdAndSiteId(pbIntNum.m_EntityID.m_iEntityID, pbIntNum.m_EntityID.m_iSiteID, GetConvertedEntityType(pbIntNum.m_EntityID.m_eQualifiedEntityType));
                        if (remRefId > -1)
                        {
                            if (pbIntNum.m_bHide == false)
                            {
                                m_PBXPhonebook.Entries[remRefId].InternalNumbers.Add(pbIntNum.m_lRefID, pbIntNum.m_strNumber);
                                ms_cLog.TraceInfo("UpdatePBXPhonebook", "Internal Number added -> " + pbIntNum.m_strNumber + " -> R " + pbIntNum.m_lRefID.ToString() + " / E " + pbIntNum.m_EntityID.m_iEntityID.ToString() + " / S " + pbIntNum.m_EntityID.m_iSiteID.ToString());
                            }
                            else
                            {
                                ms_cLog.TraceInfo("UpdatePBXPhonebook", "Internal Number hidden (not added) -> " + pbIntNum.m_strNumber + " -> R " + pbIntNum.m_lRefID.ToString() + " / E " + pbIntNum.m_EntityID.m_iEntityID.ToString() + " / S " + pbIntNum.m_EntityID.m_iSiteID.ToString());
                            }
                        }
                        else
                        {
                            // From now on this ref id's deltas are skipped at the exclusion check
                            // above.
                            m_ExcludedEntries.Add(pbIntNum.m_lRefID);
                            ms_cLog.TraceVerbose("UpdatePBXPhonebook", "Internal Number skipped -> " + pbIntNum.m_strNumber + " -> R " + pbIntNum.m_lRefID.ToString() + " / E " + pbIntNum.m_EntityID.m_iEntityID.ToString() + " / S " + pbIntNum.m_EntityID.m_iSiteID.ToString());
                        }
                    }
                }
            }

            ///////////////////////
            // PUBLIC NUMBERS //
            ///////////////////
            foreach (PhonebookPublicNumberData pbPubNum in m_CDSConnection.m_PbPublicNumberData)
            {
                // Check for not excluded entries
                if (m_ExcludedEntries.Contains(pbPubNum.m_lRefID) == false)
                {
                    // Update entry by Ref Id
                    remRefId = m_PBXPhonebook.FindPBXPhonebookEntryByNumRefId(pbPubNum.m_lRefID, PBXPhonebook.NumberType.Public);
                    // Same update-or-add flow as internal numbers, looking only in PublicNumbers.
                    if (remRefId > -1)
                    {
                        if (pbPubNum.m_bHide == true)
                        {
                            m_PBXPhonebook.Entries[remRefId].PublicNumbers.Remove(pbPubNum.m_lRefID);
                            ms_cLog.TraceInfo("UpdatePBXPhonebook", "Public Number removed (now hidden) -> " + pbPubNum.m_strNumber + " -> R " + pbPubNum.m_lRefID.ToString() + " / E " + pbPubNum.m_EntityID.m_iEntityID.ToString() + " / S " + pbPubNum.m_EntityID.m_iSiteID.ToString());
                        }
                        else
                        {
                            m_PBXPhonebook.Entries[remRefId].PublicNumbers[pbPubNum.m_lRefID] = pbPubNum.m_strNumber;
                            ms_cLog.TraceInfo("UpdatePBXPhonebook", "Public Number updated -> " + pbPubNum.m_strNumber + " -> R " + pbPubNum.m_lRefID.ToString() + " / E " + pbPubNum.m_EntityID.m_iEntityID.ToString() + " / S " + pbPubNum.m_EntityID.m_iSiteID.ToString());
                        }
                    }
                    // Add new entry
                    else
                    {
                        remRefId = m_PBXPhonebook.GetRefIdByEntityIdAndSiteId(pbPubNum.m_EntityID.m_iEntityID, pbPubNum.m_EntityID.m_iSiteID, GetConvertedEntityType(pbPubNum.m_EntityID.m_eQualifiedEntityType));
                        if (remRefId > -1)
                        {
                            if (pbPubNum.m_bHide == false)
                            {
                                m_PBXPhonebook.Entries[remRefId].PublicNumbers.Add(pbPubNum.m_lRefID, pbPubNum.m_strNumber);
                                ms_cLog.TraceInfo("UpdatePBXPhonebook", "Public Number added -> " + pbPubNum.m_strNumber + " -> R " + pbPubNum.m_lRefID.ToString() + " / E " + pbPubNum.m_EntityID.m_iEntityID.ToString() + " / S " + pbPubNum.m_EntityID.m_iSiteID.ToString());
                            }
                            else
                            {
                                ms_cLog.TraceInfo("UpdatePBXPhonebook", "Public Number hidden (not added) -> " + pbPubNum.m_strNumber + " -> R " + pbPubNum.m_lRefID.ToString() + " / E " + pbPubNum.m_EntityID.m_iEntityID.ToString() + " / S " + pbPubNum.m_EntityID.m_iSiteID.ToString());
                            }
                        }
                        else
                        {
                            // Recorded like orphan internal numbers.
                            m_ExcludedEntries.Add(pbPubNum.m_lRefID);
                            ms_cLog.TraceVerbose("UpdatePBXPhonebook", "Public Number skipped -> " + pbPubNum.m_strNumber + " -> R " + pbPubNum.m_lRefID.ToString() + " / E " + pbPubNum.m_EntityID.m_iEntityID.ToString() + " / S " + pbPubNum.m_EntityID.m_iSiteID.ToString());
                        }
                    }
                }
            }

            ////////////////////////
            // EXTERNAL NUMBERS //
            /////////////////////
            foreach (PhonebookExternalNumberData pbExNum in m_CDSConnection.m_PbExternalNumberData)
            {
                // Check for not excluded entries
                if (m_ExcludedEntries.Contains(pbExNum.m_lRefID) == false)
                {
                    // Update entry by Ref Id
                    // Handle Internal Numbers
                    remRefId = m_PBXPhonebook.FindPBXPhonebookEntryByNumRefId(pbExNum.m_lRefID, PBXPhonebook.NumberType.Internal);
                    // Existing external numbers are looked for among internal numbers first, then
                    // public ones; a number stays in the map it was first filed in, even if edited
                    // text would now classify it the other way.
                    if (remRefId > -1)
                    {
                        if (pbExNum.m_bHide == true)
                        {
                            m_PBXPhonebook.Entries[remRefId].InternalNumbers.Remove(pbExNum.m_lRefID);
                            ms_cLog.TraceInfo("UpdatePBXPhonebook", "External Internal Number removed (now hidden) -> " + pbExNum.m_strNumber + " -> R " + pbExNum.m_lRefID.ToString() + " / E " + pbExNum.m_EntityID.m_iEntityID.ToString() + " / S " + pbExNum.m_EntityID.m_iSiteID.ToString());
                        }
                        else
                        {
                            m_PBXPhonebook.Entries[remRefId].InternalNumbers[pbExNum.m_lRefID] = pbExNum.m_strNumber;
                            ms_cLog.TraceInfo("UpdatePBXPhonebook", "External Internal Number updated -> " + pbExNum.m_strNumber + " -> R " + pbExNum.m_lRefID.ToString() + " / E " + pbExNum.m_EntityID.m_iEntityID.ToString() + " / S " + pbExNum.m_EntityID.m_iSiteID.ToString());
                        }
                    }
                    // Handle Public Numbers
                    if (remRefId == -1)
                    {
                        // Runs only when no internal match was found, since a match leaves
                        // remRefId at the owner's key.
                        remRefId = m_PBXPhonebook.FindPBXPhonebookEntryByNumRefId(pbExNum.m_lRefID, PBXPhonebook.NumberType.Public);
                        if (remRefId > -1)
                        {
                            if (pbExNum.m_bHide == true)
                            {
                                m_PBXPhonebook.Entries[remRefId].PublicNumbers.Remove(pbExNum.m_lRefID);
                                ms_cLog.TraceInfo("UpdatePBXPhonebook", "External Public removed (now hidden) -> " + pbExNum.m_strNumber + " -> R " + pbExNum.m_lRefID.ToString() + " / E " + pbExNum.m_EntityID.m_iEntityID.ToString() + " / S " + pbExNum.m_EntityID.m_iSiteID.ToString());
                            }
                            else
                            {
                                m_PBXPhonebook.Entries[remRefId].PublicNumbers[pbExNum.m_lRefID] = pbExNum.m_strNumber;
                                ms_cLog.TraceInfo("UpdatePBXPhonebook", "External Public Number updated -> " + pbExNum.m_strNumber + " -> R " + pbExNum.m_lRefID.ToString() + " / E " + pbExNum.m_EntityID.m_iEntityID.ToString() + " / S " + pbExNum.m_EntityID.m_iSiteID.ToString());
                            }
                        }
                    }
                    // Add new entry
                    if (remRefId == -1)
                    {
                        // Reached only when neither map holds this ref id, so it is a new number.
                        remRefId = m_PBXPhonebook.GetRefIdByEntityIdAndSiteId(pbExNum.m_EntityID.m_iEntityID, pbExNum.m_EntityID.m_iSiteID, GetConvertedEntityType(pbExNum.m_EntityID.m_eQualifiedEntityType));
                        if (remRefId > -1)
                        {
                            if (pbExNum.m_bHide == false)
                            {
                                // Same classification as in BuildPBXPhonebook: "+" prefix or "@"
                                // means public.
                                if (pbExNum.m_strNumber.StartsWith("+") || pbExNum.m_strNumber.Contains("@"))
                                {
                                    m_PBXPhonebook.Entries[remRefId].PublicNumbers.Add(pbExNum.m_lRefID, pbExNum.m_strNumber);
                                    ms_cLog.TraceVerbose("UpdatePBXPhonebook", "External Public Number added -> " + pbExNum.m_strNumber + " (Ref Id " + pbExNum.m_lRefID.ToString() + " / Entity ID " + pbExNum.m_EntityID.m_iEntityID.ToString() + " / Site " + pbExNum.m_EntityID.m_iSiteID.ToString() + ")");
                                }
                                else
                                {
                                    m_PBXPhonebook.Entries[remRefId].InternalNumbers.Add(pbExNum.m_lRefID, pbExNum.m_strNumber);
                                    ms_cLog.TraceVerbose("UpdatePBXPhonebook", "External Internal Number added -> " + pbExNum.m_strNumber + " (Ref Id " + pbExNum.m_lRefID.ToString() + " / Entity ID " + pbExNum.m_EntityID.m_iEntityID.ToString() + " / Site " + pbExNum.m_EntityID.m_iSiteID.ToString() + ")");
                                }
                            }
                            else
                            {
                                ms_cLog.TraceVerbose("UpdatePBXPhonebook", "External Number hidden -> " + pbExNum.m_strNumber + " (Ref Id " + pbExNum.m_lRefID.ToString() + " / Entity ID " + pbExNum.m_EntityID.m_iEntityID.ToString() + " / Site " + pbExNum.m_EntityID.m_iSiteID.ToString() + ")");
                            }
                        }
                        else
                        {
                            // Recorded like other orphan numbers.
                            m_ExcludedEntries.Add(pbExNum.m_lRefID);
                            ms_cLog.TraceVerbose("UpdatePBXPhonebook", "External Number skipped -> " + pbExNum.m_strNumber + " (Ref Id " + pbExNum.m_lRefID.ToString() + " / Entity ID " + pbExNum.m_EntityID.m_iEntityID.ToString() + " / Site " + pbExNum.m_EntityID.m_iSiteID.ToString() + ")");
                        }
                    }
                }
            }

            /////////////
            // STATES //
            ////////////
            foreach (PhonebookStatusEntry pbStatus in m_CDSConnection.m_PbStatusEntry)
            {
                // Looked up as type User, like in BuildPBXPhonebook; runs after the entity loops
                // so users added in this delta can receive their state.
                remRefId = m_PBXPhonebook.GetRefIdByEntityIdAndSiteId(pbStatus.m_EntityID.m_iEntityID, pbStatus.m_EntityID.m_iSiteID, PBXPhonebook.EntityType.User);
                if (remRefId > -1)
                {
                    m_PBXPhonebook.Entries[remRefId].StateId = ResolveState(pbStatus.m_eStatus);
                    ms_cLog.TraceInfo("UpdatePBXPhonebook", "State updated -> " + m_PBXPhonebook.Entries[remRefId].Name + " -> State " + m_PBXPhonebook.Entries[remRefId].StateId.ToString() + " -> E " + m_PBXPhonebook.Entries[remRefId].Id.ToString() + " / S " + m_PBXPhonebook.Entries[remRefId].SiteId.ToString());
                }
                else
                {
                    // Warning rather than verbose here, unlike the build, since a state for an
                    // unknown entity during updates is traced at a higher level.
                    ms_cLog.TraceWarning("UpdatePBXPhonebook", "State could not be assigned -> E " + pbStatus.m_EntityID.m_iEntityID.ToString() + " / S " + pbStatus.m_EntityID.m_iSiteID.ToString());
                }
            }

            /////////////
            // END //
            ////////////
            if (newEntrie == true)
            {
                // Only additions trigger a sort; removals and in-place edits leave the order as it
                // was.
                m_PBXPhonebook.Entries.Sort();
            }
            m_PBXPhonebook.ServerProcessRef = m_CDSConnection.m_PbServerProcessRef;
            // The timestamp advances only at the very end. If any loop throws, the old timestamp
            // stays and the next request asks from the same point, while changes already applied
            // remain in the book.
            m_PBXPhonebook.ServerTimeStamp = m_CDSConnection.m_PbServerTimeStamp;
            ms_cLog.TraceInfo("UpdatePBXPhonebook", "Process completed successfully!");
            return true;
        }
        catch (Exception ex)
        {
            // Returning false makes LoadPBXPhonebook skip the state and checksum rebuild for this
            // cycle.
            ms_cLog.TraceException(ex, true);   
        }

        return false;
    }

    // -- ResolveState -> 0 == In call / 1 == Available / 2 == Offline / 3 == DND
    public Int32 ResolveState(PhonebookPhonebookStatus state)
    {
        // Each of the six known statuses maps to its own underlying integer value, the same as a
        // plain cast; any other value gives -1.
        switch(state)
        {
            case(PhonebookPhonebookStatus.eClosed):
                return (Int32)PhonebookPhonebookStatus.eClosed;

            case(PhonebookPhonebookStatus.eInCall):
                return (Int32)PhonebookPhonebookStatus.eInCall;

            case(PhonebookPhonebookStatus.eOpen):
                return (Int32)PhonebookPhonebookStatus.eOpen;
                
            case(PhonebookPhonebookStatus.eDoNotDisturb):
                return (Int32)PhonebookPhonebookStatus.eDoNotDisturb;

            case(PhonebookPhonebookStatus.eIsOutOfOffice):
                return (Int32)PhonebookPhonebookStatus.eIsOutOfOffice;

            case (PhonebookPhonebookStatus.eLeftOpen):
                return (Int32)PhonebookPhonebookStatus.eLeftOpen;

            default:
                return -1;
        }
    }

    // --GetEntiryTypeId->
    // Global Phonebook Entry	= 0
    // User	                    = 1
    // Group	                = 2
    // Personal Phonebook Entry	= 3
    // Site	                    = 4
    public Int32 GetEntityTypeId(QualifiedEntityType type)
    {
        // Goes through GetConvertedEntityType, so an unknown qualified type yields the integer of
        // GlobalPhonebookEntry.
        return (Int32)GetConvertedEntityType(type);
    }

    public PBXPhonebook.EntityType GetConvertedEntityType(QualifiedEntityType type)
    {
        // Unknown values fall back to GlobalPhonebookEntry, exactly like eGlobalPhoneBookEntry, so
        // number lookups for such entities pass that type.
        switch (type)
        {
            case (QualifiedEntityType.eGlobalPhoneBookEntry):
                return PBXPhonebook.EntityType.GlobalPhonebookEntry;

            case (QualifiedEntityType.eUser):
                return PBXPhonebook.EntityType.User;

            case (QualifiedEntityType.eGroup):
                return PBXPhonebook.EntityType.Group;

            case (QualifiedEntityType.ePersonalPhoneBookEntry):
                return PBXPhonebook.EntityType.PersonalPhonebookEntry;

            case (QualifiedEntityType.eSite):
                return PBXPhonebook.EntityType.Site;

            default:
                return PBXPhonebook.EntityType.GlobalPhonebookEntry;
        }
    }

    public String GetEntityTypeName(int id)
    {
        // Turns an entity type integer back into text for trace messages; ids outside the five
        // known types give "Unknown Entry".
        switch (id)
        {
            case (int)PBXPhonebook.EntityType.GlobalPhonebookEntry:
                return "Global Phonebook Entry";

            case (int)PBXPhonebook.EntityType.User:
                return "User";

            case (int)PBXPhonebook.EntityType.Group:
                return "Group";

            case (int)PBXPhonebook.EntityType.PersonalPhonebookEntry:
                return "Personal Phonebook Entry";

            case (int)PBXPhonebook.EntityType.Site:
                return "Site";

            default:
                return "Unknown Entry";
        }
    }
    
    // -- GetPictureIdByUsername -->
    // This method converts the username to a picture name and returns its index in the user picture list
    // Returns -1 if no picture was found
    public Int32 GetPictureIdByUsername(String username)
    {
        // A null name throws here. ToLower uses the current culture, so upper-case umlauts turn
        // into the lower-case ones replaced below.
        username = username.ToLower().Trim();

        // Removes the listed punctuation and symbol characters, where "" inside the verbatim
        // string is one quote; letters, digits, hyphens, underscores and parentheses stay.
        username = Regex.Replace(username, @"[\\/:*?""<>|!§$%={}@´`+'#.,;\[\]]", string.Empty);

        // Example: "Team Süd" becomes "team süd", then "team sued" here, and "team-sued" after the
        // space step below.
        username = username.Replace("ä", "ae");
        username = username.Replace("ö", "oe");
        username = username.Replace("ü", "ue");
        username = username.Replace("ß", "ss");

        // Spaces and underscores become hyphens, then hyphen runs are shortened; "a _ b" turns
        // into "a-_-b", then "a---b", then "a-b".
        username = username.Replace("   ", "-");
        username = username.Replace("  ", "-");
        username = username.Replace(" ", "-");

        username = username.Replace("___", "-");
        username = username.Replace("__", "-");
        username = username.Replace("_", "-");

        username = username.Replace("----", "-");
        username = username.Replace("---", "-");
        username = username.Replace("--", "-");

        // Collect and update picture id
        for (int i = 0; i < DataCollector.ms_lUserPictures.Count; i++)
        {
            // Exact, case-sensitive match; the first matching index is returned, so the id is a
            // position in DataCollector.ms_lUserPictures and only fits while that list keeps its
            // order.
            if (DataCollector.ms_lUserPictures[i] == username)
            {
                return i;
            }
        }

        return -1;
    }

    // -- isExclusion --
    // excludes numbers in the name
    // name# excludes all entires that contains name and only if exists
    // name excludes all entries with the exact same name
    private bool isExclusion(String name)
    {
        // Global switch
        if (m_GeneralData.UseExclusions == false)
        {
            // With exclusions switched off every name passes, so no entity is recorded as
            // excluded.
            return false;
        }

        foreach (Settings.ExclusionsRow r in m_ExclusionsData)
        {
            // A rule ending in "#" has every "#" removed and the rest matched as a case-sensitive
            // substring: "Test#" excludes "Test Room" and "MyTest". Other rules need an exact,
            // case-sensitive match, so "Test" excludes only "Test".
            if (r.Value.EndsWith("#"))
            {
                if (name.Contains(r.Value.Replace("#", "")))
                {
                    return true;
                }
            }
            else if (name == r.Value.ToString())
            {
                return true;
            }
        }

        // No rule matched, so the entry is kept.
        return false;
    }
}
