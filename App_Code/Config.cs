/*
 * Holds the application's configuration: a Settings object loaded from an XML file, a snapshot of
 * machine details, and an IpPbxServer list built from the login rows. Read loads the file,
 * decrypts each login's Username and Password in place and rebuilds the server list in row order,
 * so a server's position matches its login row index. Write encrypts those two fields only for the
 * XML write and decrypts them again in a finally block once the write has been attempted.
 * GetPBXPhonebookServerId and GetTraceText read the same in-memory rows. Exceptions in Read, Write
 * and the id lookup are traced and turned into false or -1.
 */
using System;
using System.Diagnostics;
using System.Xml.Serialization;

using SWConfigDataSharedLib.Tracing;

/// <summary>
/// This class defines a configuration type.
/// </summary>
public class Config
{
    #region Private Fields Declaration
    /// <summary>
    /// The configuration tables (General, Logins, Filters, Exclusions) that Read fills from XML and
    /// Write saves; the Settings property exposes this same instance.
    /// </summary>
    private Settings m_Settings;
    private MachineInfo m_MachineInfo;
    /// <summary>
    /// Rebuilt by every Read, so the entry at index x belongs to Logins[x].
    /// </summary>
    private IpPbxServer m_ServerList;
    #endregion Private Fields Declaration


    #region Private Fields

    /// <summary>
    /// Kept apart from General[0].PicturePath; only the PicturePath property sets or reads it.
    /// </summary>
    private string m_PicturePath;

    #endregion Private Fields

    #region Constructors
    /// <summary>
    /// This constructor creates the configuration objects.
    /// </summary>
    public Config()
    {
        // All three objects are created here so Read, Write and GetTraceText can use them without
        // null checks; MachineInfo captures the machine details at this point.
        m_Settings = new Settings();
        m_MachineInfo = new MachineInfo();
        m_ServerList = new IpPbxServer();
    }
    /// <summary>
    /// This is the destructor of the configuration class.
    /// </summary>
    ~Config()
    {
        m_Settings = null;
        m_MachineInfo = null;
        m_ServerList = null;
    }
    #endregion Constructors

    #region Private Members
    /// <summary>
    /// One trace source shared by every Config instance; the switch named "Config" starts at the
    /// level given by the string "2" unless the application configuration sets it.
    /// </summary>
    private static STraceInfo ms_cLog = new STraceInfo(new TraceSwitch("Config", "Configuration", "2"), typeof(Config));
    #endregion Private Members

    #region Public Methods

    /// <summary>
    /// Read function for the whole configuration table
    /// </summary>
    /// <param name="xmlfile">The file name with path</param>
    /// <returns>Return true if no error occured during reading the configuration table</returns>
    public bool Read(string xmlfile)
    {
        try
        {

            // Cleared before the XML is read, so a failed read leaves an empty server list rather
            // than entries from an earlier file.
            m_ServerList.Clear();
            m_Settings.ReadXml(xmlfile);

            // Credentials are stored encrypted in the file; decrypting them in place means the
            // rows hold plaintext until Write runs.
            for (int x = 0; x < m_Settings.Logins.Rows.Count; x++)
            {
                m_Settings.Logins[x].Username = Common.DecryptString(m_Settings.Logins[x].Username);
                m_Settings.Logins[x].Password = Common.DecryptString(m_Settings.Logins[x].Password);

                // Added in row order, so index x in the server list matches login row x.
                m_ServerList.Add(new IpPbxServerEntry(
                    m_Settings.Logins[x].Name,
                    m_Settings.Logins[x].ServerAddress,
                    m_Settings.Logins[x].MemNumber));

            }

            return true;
        }
        catch (System.IO.FileNotFoundException ex1)
        { ms_cLog.TraceException(ex1, true); }
        catch (System.Data.ConstraintException ex2)
        { ms_cLog.TraceException(ex2, true); }
        catch (Exception ex)
        { ms_cLog.TraceException(ex, true); }
        // Any exception, including a missing file or a constraint violation in the data, is traced
        // and reported as false.
        return false;
    }

    /// <summary>
    /// Write function for the whole configuration table
    /// </summary>
    /// <param name="xmlfile">The file name with path</param>
    /// <returns>Return true if no error occured during writing the configuration table</returns>
    public bool Write(string xmlfile)
    {
        try
        {

            // Encryption happens in place because WriteXml saves the rows as they stand, so
            // passwords reach the file only in encrypted form.
            for (int x = 0; x < m_Settings.Logins.Rows.Count; x++)
            {
                m_Settings.Logins[x].Username = Common.EncryptString(m_Settings.Logins[x].Username);
                m_Settings.Logins[x].Password = Common.EncryptString(m_Settings.Logins[x].Password);
            }

            try
            {
                m_Settings.WriteXml(xmlfile);
            }
            finally
            {
                // The finally restores plaintext even when WriteXml throws, so a failed save does
                // not leave encrypted values in memory; the outer catch then returns false.
                for (int x = 0; x < m_Settings.Logins.Rows.Count; x++)
                {
                    m_Settings.Logins[x].Username = Common.DecryptString(m_Settings.Logins[x].Username);
                    m_Settings.Logins[x].Password = Common.DecryptString(m_Settings.Logins[x].Password);
                }
            }

            return true;
        }
        catch (Exception ex)
        { ms_cLog.TraceException(ex, true); }
        return false;
    }

    /// <summary>
    /// helper function to get the PBX phonebook server id
    /// </summary>
    /// <returns>-1 in error case or the id of the server</returns>
    public int GetPBXPhonebookServerId()
    {
        try
        {
            // Returns the row index of the first login with LoadPBXPhonebook set, e.g. rows
            // [false, true, true] give 1; with no such row the result is -1.
            for (int x = 0; x < m_Settings.Logins.Rows.Count; x++)
            {
                if (m_Settings.Logins[x].LoadPBXPhonebook == true)
                {
                    return x;
                }
            }
        }
        catch (Exception ex)
        { ms_cLog.TraceException(ex, true); }
        return -1;
    }

    #endregion Public Methods

    #region GetTraceText


    /// <summary>
    /// This function builds the trace text that should be printed to the console
    /// </summary>
    /// <returns> returns the string containing all informations</returns>
    public string GetTraceText()
    {
        // Needs at least one General row and has no try block, so an empty General table throws to
        // the caller. Password is left out of the login section, and Filters and Exclusions get a
        // section only when they have rows.
        string traceInfo = "\r\n----------------------------------------------\r\n";
        traceInfo += "GENERAL\r\n";
        traceInfo += "----------------------------------------------\r\n";
        traceInfo += "PBXPhonebookReloadTime: " + m_Settings.General[0].PBXPhonebookReloadTime.ToString() + "\r\n";
        traceInfo += "PicturePath: " + m_Settings.General[0].PicturePath + "\r\n";
        traceInfo += "UseFiltersForPBXPhonebook: " + m_Settings.General[0].UseFiltersForPBXPhonebook.ToString() + "\r\n";
        traceInfo += "UseFiltersForCallerLists: " + m_Settings.General[0].UseFiltersForCallerLists.ToString() + "\r\n";
        traceInfo += "UseFiltersForRedialLists: " + m_Settings.General[0].UseFiltersForRedialLists.ToString() + "\r\n";
        traceInfo += "----------------------------------------------\r\n";
        traceInfo += "LOGINS \r\n";
        traceInfo += "----------------------------------------------\r\n";

        int iLogin;
        for (iLogin = 0; iLogin < m_Settings.Logins.Rows.Count; iLogin++)
        {
            traceInfo += "Name: " + m_Settings.Logins[iLogin].Name + "\r\n";
            traceInfo += "Username: " + m_Settings.Logins[iLogin].Username + "\r\n";
            traceInfo += "ServerAddress: " + m_Settings.Logins[iLogin].ServerAddress + "\r\n";
            traceInfo += "MemNumber: " + m_Settings.Logins[iLogin].MemNumber + "\r\n";
            traceInfo += "LoadPBXPhonebook: " + m_Settings.Logins[iLogin].LoadPBXPhonebook.ToString() + "\r\n";
        }
        int iFilter;
        if (m_Settings.Filters.Rows.Count > 0)
        {
            traceInfo += "----------------------------------------------\r\n";
            traceInfo += "FILTERS\r\n";
            traceInfo += "----------------------------------------------\r\n";

            for (iFilter = 0; iFilter < m_Settings.Filters.Rows.Count; iFilter++)
            {
                traceInfo += "'" + m_Settings.Filters[iFilter].Value + "'\r\n";
            }
        }

        int iExclusion;
        if (m_Settings.Exclusions.Rows.Count > 0)
        {
            traceInfo += "----------------------------------------------\r\n";
            traceInfo += "EXCLUSIONS\r\n";
            traceInfo += "----------------------------------------------\r\n";

            for (iExclusion = 0; iExclusion < m_Settings.Exclusions.Rows.Count; iExclusion++)
            {
                traceInfo += "'" + m_Settings.Exclusions[iExclusion].Value + "'\r\n";
            }
        }


        traceInfo += "----------------------------------------------\r\n";


        return traceInfo;
    }
    #endregion GetTraceText

    #region Public Properties
    public Settings Settings
    {
        get { return m_Settings; }
        set { m_Settings = value; }
    }

    public MachineInfo Machine
    {
        get { return m_MachineInfo; }
        set { m_MachineInfo = value; }
    }

    public string PicturePath
    {
        get { return m_PicturePath; }
        set { m_PicturePath = value; }
    }

    public IpPbxServer IpPbxServerList
    {
        get { return m_ServerList; }
        set { m_ServerList = value; }
    }
    #endregion Public Properties
}
