/*
 * Captures details of the machine and the process account from System.Environment once, at
 * construction, and keeps them as settable strings plus a 64-bit flag. GetTraceText formats the
 * stored values, so it reports what was captured or later assigned through the properties, not a
 * fresh reading.
 */
using System;
using System.Data.SqlClient;

using SWConfigDataSharedLib;
using SWConfigDataSharedLib.Tracing;

/// <summary>
/// This class defines a machine info type that contains informations about the current machine.
/// </summary>
public class MachineInfo
{
    #region Constructors
    /// <summary>
    /// This constructor creates and reads the client machine informations.
    /// </summary>
	public MachineInfo()
	{
        m_MachineName = System.Environment.MachineName;
        // Processor count and runtime version are kept as text; Environment.Version is the version
        // of the common language runtime running the process.
        m_ProcessorCount = System.Environment.ProcessorCount.ToString();        
        m_OSVersion = System.Environment.OSVersion.ToString();
        m_UserDomainName = System.Environment.UserDomainName;
        m_UserName = System.Environment.UserName;
        m_NetVersion = System.Environment.Version.ToString();
        // Bitness comes from Common.Is64BitOS and is the only value not stored as a string.
        m_Is64Bit = Common.Is64BitOS();
	}		
	#endregion Constructors

    #region Public Methods
    /// <summary>
    /// This function builds the trace text that should be printed to the console
    /// </summary>
    /// <returns>Returns the string containing all informations</returns>
    public string GetTraceText()
    {
        // Each value gets its own labelled line between dashed separators; a null field shows as
        // an empty value, since concatenation treats null as empty.
        string traceInfo = "\r\n----------------------------------------------\r\n";
            
        traceInfo += "Machine Name: " + this.m_MachineName + "\r\n";
        traceInfo += "Processor Count: " + this.m_ProcessorCount + "\r\n";
        traceInfo += "64Bit: " + m_Is64Bit.ToString() + "\r\n";
        traceInfo += "OS Version: " + m_OSVersion + "\r\n";
        traceInfo += "NET Version: " + this.m_NetVersion + "\r\n";
        traceInfo += "User: " + this.m_UserName + "\r\n";
        traceInfo += "Domain: " + this.m_UserDomainName + "\r\n";
        traceInfo += "----------------------------------------------\r\n";

        return traceInfo;
    }
    #endregion Public Methods

    #region Public Properties
    public string MachineName
    {
        get { return this.m_MachineName; }
        set { this.m_MachineName = value; }
    }

    public string NETVersion
    {
        get { return this.m_NetVersion; }
        set { this.m_NetVersion = value; }
    }

    public string OSVersion
    {
        get { return this.m_OSVersion; }
        set { this.m_OSVersion = value; }
    }

    public string ProcessorCount
    {
        get { return this.m_ProcessorCount; }
        set { this.m_ProcessorCount = value; }
    }

    public string UserDomainName
    {
        get { return this.m_UserDomainName; }
        set { this.m_UserDomainName = value; }
    }

    public string UserName
    {
        get { return this.m_UserName; }
        set { this.m_UserName = value; }
    }

    public bool is64bit
    {
        get { return this.m_Is64Bit; }
        set { this.m_Is64Bit = value; }
    }
    #endregion Public Properties

    #region Private Fields Declaration
    /// <summary>
    /// Declared at the end of the class but assigned in the constructor before any property or
    /// GetTraceText can read them.
    /// </summary>
    private string m_MachineName;
    private string m_NetVersion;
    private string m_OSVersion;
    private string m_ProcessorCount;
    private string m_UserDomainName;
    private string m_UserName;
    private bool m_Is64Bit;
    #endregion Private Fields Declaration

}
