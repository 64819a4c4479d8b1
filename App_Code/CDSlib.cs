/*
 * Wraps one configured PBX login as a connection to the configuration data service, then reads and
 * writes user data through it: credential checks, number mappings, forwardings, presence,
 * phonebooks, caller and redial lists. The constructor copies the login from the shared settings
 * and prepares a LibManager, and Connect must succeed next, because every data method first checks
 * the local connected flag. Connect fetches a phone client facade and, for a phonebook thread,
 * also a phonebook enumerator that LoadPBXPhonebook relies on. A shared error-free flag limits
 * event log writes to the first failure after a success.
 */
using System;
using System.Diagnostics;
using SWConfigDataClientLib.Proxies;
using SWConfigDataClientLib.WSUserPhoneBook;
using SWConfigDataClientLib.Proxies.PhoneClient;
using SWConfigDataClientLib.Proxies.UserPhoneBook;
using SWConfigDataClientLib.Proxies.ComplexDataTypes;
using SWConfigDataClientLib.Data;
using SWConfigDataSharedLib.Tracing;
using SWConfigDataSharedLib.Exceptions;
using SWConfigDataSharedLib.Config;


public class CDSlib
{
  /// <summary>
  /// Picks which fixed event log text WriteEventLogMessage writes; only Message carries
  /// caller-supplied text.
  /// </summary>
  public enum CDSErrorTypes
  {
    SocketException,
    STimeoutException,
    SSecurityAccessException,
    Exception,
    Message
  }

  private SWConfigDataClientLib.LibManager m_LibManager = null;
  private SWConfigDataClientLib.Proxies.PhoneClient.PhoneClientFacade m_PhoneClientFacade = null;
  /// <summary>
  /// Set in Connect only when the instance was built for the phonebook thread, or lazily by
  /// GetPersonalPhonebook; LoadPBXPhonebook uses it without a null check.
  /// </summary>
  private SWConfigDataClientLib.Proxies.UserPhoneBook.UserPhoneBookEnum m_UserPhonebookEnum = null;

  /// <summary>
  /// Local flag only: set by Connect and cleared by Disconnect or a failed Connect. No server round
  /// trip backs it, so a dropped link is only noticed when a call throws.
  /// </summary>
  private bool m_Connected = false;
  private bool m_isPBXPhonebookThread = false;
  /// <summary>
  /// True until a failure is reported. WriteEventLogMessage writes only while it is true and then
  /// clears it, and successful calls set it again. For example, three failing calls in a row give
  /// one event log entry, and a success followed by another failure gives a second one.
  /// </summary>
  private bool m_isErrorFree = true;
  private int m_ServerId = 0;

  private UserData m_LoginUserData = null;
  /// <summary>
  /// Row from the shared settings, indexed by the server id passed to the constructor; its
  /// ServerAddress is used in nearly every trace and event log text.
  /// </summary>
  private Settings.LoginsRow m_LoginData = null;

  //Informations about the update after successful "LoadPBXPhonebook()"
  public long[] m_PbDeletedEntries = null;
  /// <summary>
  /// Server timestamp returned by the last load, for callers to keep and pass as the timestamp of
  /// the next LoadPBXPhonebook.
  /// </summary>
  public long m_PbServerTimeStamp = 0;
  public long m_PbServerProcessRef = 0;
  public TPBXPhonebookExternalNumberData[] m_PbExternalNumberData = null;
  public TPBXEditablePhonebookEntryData[] m_PbEditablePhonebookEntryData = null;         
  public TPBXPhonebookInternalNumberData[] m_PbInternalNumberData = null;
  public TPBXPhonebookPublicNumberData[] m_PbPublicNumberData = null;
  public TPBXPhonebookUserData[] m_PbUserData = null;
  public TPBXPhonebookGroupData[] m_PbGroupData = null;
  public TPBXPhonebookSiteData[] m_PbSiteData = null;
  public TPBXPhonebookStatusEntry2[] m_PbStatusEntry = null;
  public TPBXPhonebookRichStatusEntry[] m_PbRichStatusEntry = null;


  /// <summary>
  /// One trace source shared by all instances, controlled by the "CDSlib" trace switch.
  /// </summary>
  private static STraceInfo ms_cLog = new STraceInfo(
         new TraceSwitch("CDSlib", "CDSlib", "2"),
         typeof(CDSlib));

  /// <summary>
  /// Only stores settings and builds the LibManager; no network call is made here, so reaching the
  /// server is first tested in Connect. If the username, password or server address is empty, the
  /// LibManager and login user data stay null and a later Connect fails inside its general catch.
  /// </summary>
  public CDSlib(int serverId, Boolean isPBXPhonebookThread)
	{
    try
    {
      m_ServerId = serverId;
      // Indexing the shared Logins table by serverId throws if the id is out of range; the general
      // catch below then logs it.
      m_LoginData = DataCollector.ms_Config.Settings.Logins[serverId];

      if (!String.IsNullOrEmpty(m_LoginData.Username) && !String.IsNullOrEmpty(m_LoginData.Password) && !String.IsNullOrEmpty(m_LoginData.ServerAddress))
      {
        ms_cLog.TraceInfo("ctor", "Init CDS connection (" + m_LoginData.Username + "/" + m_LoginData.ServerAddress + "/" + isPBXPhonebookThread.ToString() + ")");
        m_LibManager = new SWConfigDataClientLib.LibManager();
        m_isPBXPhonebookThread = isPBXPhonebookThread;
        
        // Local copy of the login, completed with user id and admin role by Connect.
        m_LoginUserData = new UserData();
        m_LoginUserData.Username = m_LoginData.Username;
        m_LoginUserData.Password = m_LoginData.Password;
        m_LoginUserData.ServerAddress = m_LoginData.ServerAddress;

        // The service login name is the configured username with an "ippbx:" prefix, while
        // m_LoginUserData keeps the username without it.
        m_LibManager.Username = "ippbx:"+m_LoginData.Username;
        m_LibManager.Password = m_LoginData.Password;
        m_LibManager.WSBaseUrl = m_LoginData.ServerAddress;
        m_LibManager.AuthenticationMode = SWConfigDataClientLib.SProxyObject.AuthenticationMode.RuleBasedAuthentication;
        m_LibManager.BaseProtocol = SWConfigDataClientLib.SProxyObject.BaseProtocol.IPv4;

        m_Connected = false;
        m_isErrorFree = true;

        ms_cLog.TraceInfo("ctor", "Init complete for '" + m_LoginData.Name + "'");
      }
    }
    catch (System.Net.Sockets.SocketException ex)
    {
      ms_cLog.TraceException(ex, false);
      ms_cLog.TraceError("ctor", "IpPbx Server '" + m_LoginData.ServerAddress +"' is not reachable! Connection not possible!");
      this.WriteEventLogMessage(CDSlib.CDSErrorTypes.SocketException, EventLogEntryType.Error, "");
    }
    catch (Exception ex)
    {
      ms_cLog.TraceException(ex, true);
      ms_cLog.TraceError("ctor", "Init failed for '" + m_LoginData.Name +"'");
      this.WriteEventLogMessage(CDSlib.CDSErrorTypes.Exception, EventLogEntryType.Error, "");
    }    
	}

  ~CDSlib()
  {
  }

  /// <summary>
  /// Returns true at once when already connected. Otherwise it reads the current user id and admin
  /// role through a new facade and throws SSecurityException unless the account has the Sph4wwAdmin
  /// role. Any exception is traced, reported through WriteEventLogMessage under its matching error
  /// type, and leads to false with the connected flag cleared.
  /// </summary>
  public bool Connect()
  {
    if (m_Connected)
    {
      return true;
    }

    try
    {
      m_PhoneClientFacade = m_LibManager.GetPhoneClientFacade();
      m_LoginUserData.UserId = m_PhoneClientFacade.GetCurrentUserID();
      m_LoginUserData.IsAdmin = 
        m_PhoneClientFacade.HasRole(SWConfigDataClientLib.WSPhoneClientFacade.BuildInRoles.Sph4wwAdmin);

      if (!m_LoginUserData.IsAdmin)
      {
        if (m_isPBXPhonebookThread)
        {
          throw new SSecurityException("The CDS Connection for " + m_LoginData.Name + " requires administrative rights!");
        }
        else
        {
          throw new SSecurityException("The CDS Connection for " + m_LoginData.Name + " (PBXPhonebookWorker) requires administrative rights!");
        }
      }

      m_LoginUserData.IsAuthenticated = true;
      // The phonebook worker releases the facade once the admin check is done and keeps a
      // phonebook enumerator for LoadPBXPhonebook instead.
      if (m_isPBXPhonebookThread)
      {
        ms_cLog.TraceInfo("Connect", "PhonebookWorker CDS Connection (" + m_LoginData.ServerAddress + ")");

        m_PhoneClientFacade.FreeForReuse();
        m_UserPhonebookEnum = m_LibManager.GetUserPhoneBookEnum();
      }
      ms_cLog.TraceInfo("Connect", "CDS Connection successfully establised (" + m_LoginData.ServerAddress +")");
      m_Connected = true;
      m_isErrorFree = true;

      return true;
    }
    catch (System.Net.Sockets.SocketException ex)
    {
      ms_cLog.TraceException(ex, true);
      this.WriteEventLogMessage(CDSlib.CDSErrorTypes.SocketException, EventLogEntryType.Error, "");
    }
    catch (STimeoutException ex)
    {
      ms_cLog.TraceException(ex, true);
      this.WriteEventLogMessage(CDSlib.CDSErrorTypes.STimeoutException, EventLogEntryType.Error, "");
    }
    catch (SSecurityAccessException ex)
    {
      ms_cLog.TraceException(ex, true);
      this.WriteEventLogMessage(CDSlib.CDSErrorTypes.SSecurityAccessException, EventLogEntryType.Error, "");
    }
    catch (Exception ex)
    {
      ms_cLog.TraceException(ex, true);
      this.WriteEventLogMessage(CDSlib.CDSErrorTypes.Exception, EventLogEntryType.Error, "");
    }

    m_Connected = false;
    ms_cLog.TraceError("Connect", "CDS Connection failed for server '" + m_LoginData.ServerAddress + "'");
    
    return false;
  }

  /// <summary>
  /// Releases the facade, the phonebook enumerator and the LibManager in that order, skipping null
  /// ones. It returns false only when not connected; a failure while releasing is traced but still
  /// returns true, and in that case the connected flag stays set.
  /// </summary>
  public bool Disconnect()
  {
    if (!this.IsConnected("Disconnect"))
    {
      return false;
    }

    try
    {
      if (m_PhoneClientFacade != null)
      {
        m_PhoneClientFacade.FreeForReuse();
      }

      if (m_UserPhonebookEnum != null)
      {
        m_UserPhonebookEnum.FreeForReuse();
      }

      if (m_LibManager != null)
      {
        m_LibManager.FreeForReuse();
      }

      m_Connected = false;
      m_isErrorFree = true;

      ms_cLog.TraceInfo("DisconnectFromCDS", "Successfully disconnected from " + m_LoginData.ServerAddress);
    }
    catch (Exception ex)
    {
      ms_cLog.TraceException(ex, true);
      ms_cLog.TraceError("DisconnectFromCDS", "CDS Disconnect failed for server '" + m_LoginData.ServerAddress + "'");
    }
    return true;
  }

  public bool IsConnected()
  {
    if (m_Connected)
    {
      return true;
    }
    return false;
  }

  /// <summary>
  /// Same check as IsConnected(), but traces an error under the calling method's name when not
  /// connected, so each public method passes its own name.
  /// </summary>
  public bool IsConnected(string methodName)
  {
    if (m_Connected)
    {
      return true;
    }
    ms_cLog.TraceError(methodName, "No CDS connection to " + m_LoginData.ServerAddress + "! Connection lost?");    
    return false;
  }

  /// <summary>
  /// Authenticates a PBX user and builds a UserData from the user's configuration view, number
  /// mappings and mobility feature. It returns null when not connected, when authentication yields
  /// an id below 1, when the user is locked or PBX login is not allowed, or on any exception.
  /// </summary>
  public UserData CheckUserCredentials(string username, string password, string nonce)
  {
    ms_cLog.TraceInfo("CheckUserCredentials", username + " is logging on");

    if (!this.IsConnected("CheckUserCredentials"))
    {
      return null;
    }

    try
    {
        // The authentication call returns a user id; values below 1 are treated as a rejected
        // login.
        int userId = m_PhoneClientFacade.CheckIpPbxUserAuthentication(username, password, nonce);
        if (userId < 1)
        {
          ms_cLog.TraceWarning("CheckUserCredentials", "Login failed for '{0}'", username);
          return null;
        }

        PhoneClientViewEntry myPhoneClient = m_PhoneClientFacade.GetPhoneClientConfigurationView(userId);

        if (!myPhoneClient.IpPbxLoginAllowed || myPhoneClient.bLocked)
        {
          ms_cLog.TraceWarning("CheckUserCredentials", "User '{0}' ({1}) is locked or IpPbxLogin is not allowed", username, userId);
          myPhoneClient = null;
          return null;
        }

        // IsAdmin is forced to false here whatever roles the user has; only the service login in
        // Connect is checked for the admin role.
        UserData user = new UserData();
        user.UserId = userId;
        user.Username = username;
        user.Password = password;
        user.ServerAddress = m_LoginData.ServerAddress;
        user.IsAuthenticated = true;
        user.IsLocked = false;
        user.IsAdmin = false;
        user.MailAddress = myPhoneClient.EMailAddress;
        user.AreaCode = myPhoneClient.AreaCode;
        user.CountryCode = myPhoneClient.CountryCode;
        user.Plap = myPhoneClient.PublicAccessPrefixes;
        user.IntPrefix = myPhoneClient.InternationalCallPrefix;
        user.LongDistPrefix = myPhoneClient.LongDistCallPrefix;

        // Each mapping row carries one internal and one public number, so rows are merged by
        // internal number, kept apart for group and user numbers by the flag passed to
        // GetInternalNumberIndex. For example, user rows ("201", public A) and ("201", public B)
        // give one UserNumberEntry "201" with public numbers A and B.
        UserNumberMappingViewEntrySortableCollection numberMappings = m_PhoneClientFacade.GetUserAndGroupMappings(user.UserId).CreateSortableFilterCollection();
        if (numberMappings.Count > 0)
        {
          int iNumberIndex = -1;
          UserNumberEntry uNumberEntry = null;
          GroupNumberEntry gNumberEntry = null;
          foreach (UserNumberMappingViewEntry numberEntry in numberMappings)
          {
            if (numberEntry.GroupNumber)
            {
              iNumberIndex = user.GetInternalNumberIndex(numberEntry.InternalNumber, true);
              // -1 means no entry with this internal number exists yet in the group list, so a new
              // one is created; otherwise the public number is appended to the existing entry.
              if (iNumberIndex == -1)
              {
                gNumberEntry = new GroupNumberEntry();
                if (numberEntry.Name != null)
                {
                  gNumberEntry.Name = numberEntry.Name;
                }
                if (numberEntry.InternalNumber != null)
                {
                  gNumberEntry.InternalNumber = numberEntry.InternalNumber;
                }
                if (numberEntry.PublicNumber != null)
                {
                  gNumberEntry.PublicNumbers.Add(numberEntry.PublicNumber);
                }

                user.GroupNumbers.Add(gNumberEntry);
              }
              else
              {
                //number already exists in list -> add another public number to this entry
                if (numberEntry.PublicNumber != null)
                {
                  user.GroupNumbers[iNumberIndex].PublicNumbers.Add(numberEntry.PublicNumber);
                }
              }
            }
            else
            {
              iNumberIndex = user.GetInternalNumberIndex(numberEntry.InternalNumber, false);
              if (iNumberIndex == -1)
              {
                uNumberEntry = new UserNumberEntry();
                if (numberEntry.InternalNumber != null)
                {
                  uNumberEntry.InternalNumber = numberEntry.InternalNumber;
                }
                if (numberEntry.PublicNumber != null)
                {
                  uNumberEntry.PublicNumbers.Add(numberEntry.PublicNumber);
                }

                user.UserNumbers.Add(uNumberEntry);
              }
              else
              {
                //number already exists in list -> add another public number to this entry
                if (numberEntry.PublicNumber != null)
                {
                  user.UserNumbers[iNumberIndex].PublicNumbers.Add(numberEntry.PublicNumber);
                }
              }
            }
          }
          uNumberEntry = null;
          gNumberEntry = null;
        }

        // Asks for one feature only; CheckFeatureList fills in the Licensed and Enabled values of
        // the entries already in the list, which are read back below.
        FeatureList featureList = new FeatureList();
        Feature myFeature = new Feature(FeatureListBase.SClFeatureSwyxMobile);
        featureList.Add(FeatureListBase.SClFeatureSwyxMobile, myFeature);
        m_PhoneClientFacade.CheckFeatureList(user.UserId, featureList);

        // Mobility is true only when the feature is both licensed and enabled; an unlicensed
        // feature gives false even if enabled.
        if (featureList[FeatureListBase.SClFeatureSwyxMobile].Licensed)
        {
          user.IsMobilityUser = featureList[FeatureListBase.SClFeatureSwyxMobile].Enabled;
        }
        else
        {
          user.IsMobilityUser = false;
        }

        featureList = null;
        myFeature = null;
        myPhoneClient = null;
        
        m_isErrorFree = true;
        ms_cLog.TraceVerbose("CheckUserCredentials", user.getTraceText());
        return user;
  }
  catch (Exception ex)
  {
    ms_cLog.TraceException(ex, true);
    this.WriteEventLogMessage(CDSlib.CDSErrorTypes.Exception, EventLogEntryType.Warning, "");
  }
  return null;
 }

  /// <summary>
  /// Fetches the PBX phonebook into the public m_Pb fields through the out parameters. Here
  /// timestamp is passed on to the server together with allEntries, and the server's new timestamp
  /// and process reference come back in m_PbServerTimeStamp and m_PbServerProcessRef. It needs the
  /// phonebook enumerator set up by Connect for a phonebook-thread instance.
  /// </summary>
  public bool LoadPBXPhonebook(bool allEntries, long timestamp)
  {
    if (!this.IsConnected("LoadPBXPhonebook"))
    {
      return false;
    }

    try
    {
      m_UserPhonebookEnum.GetPBXPhonebookElements2(
          0,
          allEntries,
          true,
          true,
          timestamp,
          out m_PbDeletedEntries,
          out m_PbExternalNumberData,
          out m_PbEditablePhonebookEntryData,
          out m_PbInternalNumberData,
          out m_PbPublicNumberData,
          out m_PbUserData,
          out m_PbGroupData,
          out m_PbSiteData,
          out m_PbStatusEntry,
          out m_PbRichStatusEntry,
          out m_PbServerTimeStamp,
          out m_PbServerProcessRef);

        m_isErrorFree = true;
        return true;
    }
    catch (Exception ex)
    {
      ms_cLog.TraceException(ex, true);
      this.WriteEventLogMessage(CDSlib.CDSErrorTypes.Exception, EventLogEntryType.Warning, "");
    }
    return false;
  }

  /// <summary>
  /// Drops the arrays of the last load, but keeps the server timestamp and process reference so the
  /// next load can still pass the last timestamp.
  /// </summary>
  public bool ClearPBXPhonebookCollections()
  {
    try
    {
      m_PbDeletedEntries = null;
      m_PbExternalNumberData = null;
      m_PbEditablePhonebookEntryData = null;
      m_PbInternalNumberData = null;
      m_PbPublicNumberData = null;
      m_PbUserData = null;
      m_PbGroupData = null;
      m_PbSiteData = null;
      m_PbStatusEntry = null;
      m_PbRichStatusEntry = null;

      m_isErrorFree = true;
      return true;
    }
    catch (Exception ex)
    {
      ms_cLog.TraceException(ex, true);
      this.WriteEventLogMessage(CDSlib.CDSErrorTypes.Exception, EventLogEntryType.Warning, "");
    }

    return false;
  }

  /// <summary>
  /// Builds three forwarding entries in a fixed order: busy, no reply (with the timeout from the
  /// configuration view) and unconditional. Returns null when not connected or on exception.
  /// </summary>
  public Forwardings GetForwardings(int userId)
  {
    if (!this.IsConnected("GetForwardings"))
    {
      return null;
    }

    try
    {
        Forwardings fwds = new Forwardings();
        PhoneClientViewEntry myPhoneClient = m_PhoneClientFacade.GetPhoneClientConfigurationView(userId);
        bool isEnabled = false;
        int destinationType = 0;
        string destinationNumber = "";
        
        // A forwarding counts as enabled only when its flag is present and non-zero.
        if (myPhoneClient.IsbFwdOnBusyNull || myPhoneClient.bFwdOnBusy == 0)
        {
          isEnabled = false;
        }
        else
        {
          isEnabled = true;
        }

        // A missing number or the literal "voicemail" maps to destination type 0 with an empty
        // number; any other number gives type 1 with that number. For example, FwdOnBusyNumber
        // "voicemail" gives (0, ""), while "0123" gives (1, "0123").
        if (myPhoneClient.IsFwdOnBusyNumberNull || myPhoneClient.FwdOnBusyNumber == "voicemail")
        {
          destinationType = 0;
          destinationNumber = "";
        }
        else
        {
          destinationType = 1;
          destinationNumber = myPhoneClient.FwdOnBusyNumber;
        }

        fwds.Add(new ForwardingEntry(ForwardingEntry.Type.Busy, destinationNumber, destinationType, isEnabled));

        if (myPhoneClient.IsbFwdOnNoAnswerNull || myPhoneClient.bFwdOnNoAnswer == 0)
        {
          isEnabled = false;
        }
        else
        {
          isEnabled = true;
        }

        if (myPhoneClient.IsFwdOnNoAnswerNumberNull || myPhoneClient.FwdOnNoAnswerNumber == "voicemail")
        {
          destinationType = 0;
          destinationNumber = "";
        }
        else
        {
          destinationType = 1;
          destinationNumber = myPhoneClient.FwdOnNoAnswerNumber;
        }

        fwds.Add(new ForwardingEntry(ForwardingEntry.Type.NoReply, destinationNumber, myPhoneClient.FwdOnNoAnswerTimeout, destinationType, isEnabled));

        if (myPhoneClient.IsbDefaultFwdNull || myPhoneClient.bDefaultFwd == 0)
        {
          isEnabled = false;
        }
        else
        {
          isEnabled = true;
        }

        if (myPhoneClient.IsDefaultFwdNumberNull || myPhoneClient.DefaultFwdNumber == "voicemail")
        {
          destinationType = 0;
          destinationNumber = "";
        }
        else
        {
          destinationType = 1;
          destinationNumber = myPhoneClient.DefaultFwdNumber;
        }

        fwds.Add(new ForwardingEntry(ForwardingEntry.Type.Unconditional, destinationNumber, destinationType, isEnabled));

        m_isErrorFree = true;
        return fwds;
    }
    catch (Exception ex)
    {
      ms_cLog.TraceException(ex, true);
      this.WriteEventLogMessage(CDSlib.CDSErrorTypes.Exception, EventLogEntryType.Warning, "");
    }
  return null;
 }

  /// <summary>
  /// Loads all personal phonebook entries of the user, with an empty order list, into the shared
  /// enumerator and returns a sortable collection built from its primary collection. Because the
  /// enumerator is shared, this reload replaces its primary collection contents.
  /// </summary>
  public UserPhoneBookEntrySortableCollection GetPersonalPhonebook(int userId)
  {
    if (!this.IsConnected("GetPersonalPhonebook"))
    {
      return null;
    }

    try
    {
      if (m_UserPhonebookEnum == null)
      {
        m_UserPhonebookEnum = m_LibManager.GetUserPhoneBookEnum();
      }

      UserPhoneBookEnum userPhonebook = m_UserPhonebookEnum;
      SWConfigDataClientLib.Data.OrderByList orderList = new SWConfigDataClientLib.Data.OrderByList();
      userPhonebook.ExecuteFilterAll(userId, orderList);

      m_isErrorFree = true;
      return userPhonebook.PrimaryCollection.CreateSortableFilterCollection();
    }
    catch (Exception ex)
    {
      ms_cLog.TraceException(ex, true);
      this.WriteEventLogMessage(CDSlib.CDSErrorTypes.Exception, EventLogEntryType.Warning, "");
    }
    return null; 
  }

  /// <summary>
  /// Returns the user's phone call list as a sortable collection, fetching a facade first if none
  /// is held. The false argument is passed to GetUserPhoneCallList unchanged.
  /// </summary>
  public UserPhoneCallListEntrySortableCollection GetCallerList(int userId)
  {
    if (!this.IsConnected("GetCallerList"))
    {
      return null;
    }

    try
    {
      if (m_PhoneClientFacade == null)
      {
        m_PhoneClientFacade = m_LibManager.GetPhoneClientFacade();
      }

      return m_PhoneClientFacade.GetUserPhoneCallList(userId, false).CreateSortableFilterCollection();
    }
    catch (Exception ex)
    {
      ms_cLog.TraceException(ex, true);
      this.WriteEventLogMessage(CDSlib.CDSErrorTypes.Exception, EventLogEntryType.Warning, "");
    }
    return null; 
  }

  public RedialItemEntrySortableCollection GetRedialList(int userId)
  {
    if (!this.IsConnected("GetRedialList"))
    {
      return null;
    }

    try
    {
      if (m_PhoneClientFacade == null)
      {
        m_PhoneClientFacade = m_LibManager.GetPhoneClientFacade();
      }

      return m_PhoneClientFacade.GetRedialItems(userId).CreateSortableFilterCollection();
    }
    catch (Exception ex)
    {
      ms_cLog.TraceException(ex, true);
      this.WriteEventLogMessage(CDSlib.CDSErrorTypes.Exception, EventLogEntryType.Warning, "");
    }
    return null; 
  }

  /// <summary>
  /// Sends a UserEntry with only the busy forwarding number and flag set, the flag as 1 or 0 from
  /// isEnabled, through UpdateUser for the given user id.
  /// </summary>
  public bool SetBusyFwd(int userId, string destinationNumber, bool isEnabled)
  {
    if (!this.IsConnected("SetBusyFwd"))
    {
      return false;
    }

    try
    {
      if (m_PhoneClientFacade == null)
      {
        m_PhoneClientFacade = m_LibManager.GetPhoneClientFacade();
      }

      ms_cLog.TraceVerbose("SetBusyFwd", "UserId " + userId.ToString() + " / " + destinationNumber + " / " + isEnabled.ToString());

      UserEntry userEntry = new UserEntry();
      userEntry.FwdOnBusyNumber = destinationNumber;
      if (isEnabled)
      {
        userEntry.bFwdOnBusy = 1;
      }
      else
      {
        userEntry.bFwdOnBusy = 0;
      }
      m_PhoneClientFacade.UpdateUser(userId, userEntry);
      userEntry = null;

      m_isErrorFree = true;
      return true;
    }
    catch (Exception ex)
    {
      ms_cLog.TraceException(ex, true);
      this.WriteEventLogMessage(CDSlib.CDSErrorTypes.Exception, EventLogEntryType.Warning, "");
    }
    return false;
  }

  /// <summary>
  /// Like SetBusyFwd, but also sets the no-answer timeout from waitTime before UpdateUser.
  /// </summary>
  public bool SetNoReplyFwd(int userId, string destinationNumber, int waitTime, bool isEnabled)
  {
    if (!this.IsConnected("SetNoReplyFwd"))
    {
      return false;
    }

    try
    {
      if (m_PhoneClientFacade == null)
      {
        m_PhoneClientFacade = m_LibManager.GetPhoneClientFacade();
      }

      ms_cLog.TraceVerbose("SetNoReplyFwd", "UserId " + userId.ToString() + " / " + destinationNumber + " / " + waitTime.ToString() + " / " + isEnabled.ToString());

      UserEntry userEntry = new UserEntry();
      userEntry.FwdOnNoAnswerNumber = destinationNumber;
      userEntry.FwdOnNoAnswerTimeout = waitTime;
      if (isEnabled)
      {
        userEntry.bFwdOnNoAnswer = 1;
      }
      else
      {
        userEntry.bFwdOnNoAnswer = 0;
      }
      m_PhoneClientFacade.UpdateUser(userId, userEntry);
      userEntry = null;

      m_isErrorFree = true;
      return true;
    }
    catch (Exception ex)
    {
      ms_cLog.TraceException(ex, true);
      this.WriteEventLogMessage(CDSlib.CDSErrorTypes.Exception, EventLogEntryType.Warning, "");
    }
    return false;
  }

  /// <summary>
  /// Like SetBusyFwd, but for the default (unconditional) forwarding number and flag.
  /// </summary>
  public bool SetUnconditionalFwd(int userId, string destinationNumber, bool isEnabled)
  {
    if (!this.IsConnected("SetUnconditionalFwd"))
    {
      return false;
    }

    try
    {
      if (m_PhoneClientFacade == null)
      {
        m_PhoneClientFacade = m_LibManager.GetPhoneClientFacade();
      }

      ms_cLog.TraceVerbose("SetUnconditionalFwd", "UserId " + userId.ToString() + " / " + destinationNumber + " / " + isEnabled.ToString());

      UserEntry userEntry = new UserEntry();
      userEntry.DefaultFwdNumber = destinationNumber;
      if (isEnabled)
      {
        userEntry.bDefaultFwd = 1;
      }
      else
      {
        userEntry.bDefaultFwd = 0;
      }
      m_PhoneClientFacade.UpdateUser(userId, userEntry);
      userEntry = null;

      m_isErrorFree = true;
      return true;
    }
    catch (Exception ex)
    {
      ms_cLog.TraceException(ex, true);
      this.WriteEventLogMessage(CDSlib.CDSErrorTypes.Exception, EventLogEntryType.Warning, "");
    }
    return false;
  }

  /// <summary>
  /// Deletes all stored phone calls of the user on the server; returns false when not connected or
  /// on exception.
  /// </summary>
  public bool ClearCallerList(int userId)
  {
    if (!this.IsConnected("ClearCallerList"))
    {
      return false;
    }

    try
    {
      if (m_PhoneClientFacade == null)
      {
        m_PhoneClientFacade = m_LibManager.GetPhoneClientFacade();
      }

      ms_cLog.TraceVerbose("ClearCallerList", "UserId " + userId.ToString());

      m_PhoneClientFacade.DeleteUserPhoneCalls(userId);

      m_isErrorFree = true;
      return true;
    }
    catch (Exception ex)
    {
      ms_cLog.TraceException(ex, true);
      this.WriteEventLogMessage(CDSlib.CDSErrorTypes.Exception, EventLogEntryType.Warning, "");
    }
    return false;
  }

  /// <summary>
  /// Deletes all redial items of the user on the server; returns false when not connected or on
  /// exception.
  /// </summary>
  public bool ClearRedialList(int userId)
  {
    if (!this.IsConnected("ClearRedialList"))
    {
      return false;
    }

    try
    {
      if (m_PhoneClientFacade == null)
      {
        m_PhoneClientFacade = m_LibManager.GetPhoneClientFacade();
      }

      ms_cLog.TraceVerbose("ClearRedialList", "UserId " + userId.ToString());

      m_PhoneClientFacade.DeleteRedialItems(userId);

      m_isErrorFree = true;
      return true;
    }
    catch (Exception ex)
    {
      ms_cLog.TraceException(ex, true);
      this.WriteEventLogMessage(CDSlib.CDSErrorTypes.Exception, EventLogEntryType.Warning, "");
    }
    return false;
  }

  /// <summary>
  /// Combines three facade calls, presence state with expiration, appointment text with expiration,
  /// and free text, into one UserPresenceDataEntry. The SDateTime out values are converted through
  /// their DateTime property.
  /// </summary>
  public UserPresenceDataEntry GetUserPresenceData(int userId)
  {
    if (!this.IsConnected("GetUserPresenceData"))
    {
      return null;
    }

    try
    {
      if (m_PhoneClientFacade == null)
      {
        m_PhoneClientFacade = m_LibManager.GetPhoneClientFacade();
      }

      ms_cLog.TraceVerbose("GetUserPresenceData", "UserId " + userId.ToString());

      bool isAway = false;
      bool isDND = false;
      string freeText = "";
      string appointText = "";
      string currText = "";
      SDateTime stateExpiration = new SDateTime();
      SDateTime appointExpiration = new SDateTime();

      currText = m_PhoneClientFacade.GetUserPresenceDataEx(userId, out isAway, out isDND, out stateExpiration);
      appointText = m_PhoneClientFacade.GetUserAppointmentText(userId, out appointExpiration);
      freeText = m_PhoneClientFacade.GetUserFreeText(userId);

      UserPresenceDataEntry presence = new UserPresenceDataEntry();
      presence.AppointmentText = appointText;
      presence.AppointmentTextExpiration = appointExpiration.DateTime;
      presence.CurrentText = currText;
      presence.FreeStatusText = freeText;
      presence.IsAway = isAway;
      presence.IsDND = isDND;
      presence.StateExpiration = stateExpiration.DateTime;
      presence.UserId = userId;

      m_isErrorFree = true;
      return presence;
    }
    catch (Exception ex)
    {
      ms_cLog.TraceException(ex, true);
      this.WriteEventLogMessage(CDSlib.CDSErrorTypes.Exception, EventLogEntryType.Warning, "");
    }
    return null; 
  }

  /// <summary>
  /// Sums the lengths of eight of the loaded arrays and reports a change when the total is above
  /// zero; site and rich status data are not counted. It reads Length directly, so it expects the
  /// arrays filled by a successful LoadPBXPhonebook and not cleared since.
  /// </summary>
  public bool HasPBXPhonebookChanged()
  {
    int modifications = 0;
    modifications += m_PbDeletedEntries.Length;
    modifications += m_PbUserData.Length;
    modifications += m_PbGroupData.Length;
    modifications += m_PbEditablePhonebookEntryData.Length;
    modifications += m_PbInternalNumberData.Length;
    modifications += m_PbPublicNumberData.Length;
    modifications += m_PbExternalNumberData.Length;
    modifications += m_PbStatusEntry.Length;

    if (modifications > 0)
    {
      return true;
    }

    return false;
  }

  /// <summary>
  /// Builds a multi-line summary of array counts plus process reference and server timestamp for
  /// tracing; like HasPBXPhonebookChanged it expects loaded, non-null arrays.
  /// </summary>
  public string GetPBXPhonebookTraceText()
  {
    string tt = "\r\n----------------------------------------------\r\n";
    tt += "DeletedEntries: " + m_PbDeletedEntries.Length.ToString() + "\r\n";
    tt += "UserData: " + m_PbUserData.Length.ToString() + "\r\n";
    tt += "GroupData: " + m_PbGroupData.Length.ToString() + "\r\n";
    tt += "EditablePhonebook: " + m_PbEditablePhonebookEntryData.Length.ToString() + "\r\n";
    tt += "InternalNumber: " + m_PbInternalNumberData.Length.ToString() + "\r\n";
    tt += "PublicNumber: " + m_PbPublicNumberData.Length.ToString() + "\r\n";
    tt += "ExternalNumber: " + m_PbExternalNumberData.Length.ToString() + "\r\n";
    tt += "Status: " + m_PbStatusEntry.Length.ToString() + "\r\n";
    tt += "RichStatus: " + m_PbRichStatusEntry.Length.ToString() + "\r\n";
    tt += "ServerProcessRef: " + m_PbServerProcessRef.ToString() + "\r\n";
    tt += "ServerTimeStamp: " + m_PbServerTimeStamp.ToString() + "\r\n";
    tt += "----------------------------------------------\r\n";

    return tt;
  }


  /// <summary>
  /// Writes at most one event log entry per run of failures, guarded by m_isErrorFree. The flag is
  /// cleared before the switch, so even a Message with empty text, which writes nothing, still
  /// suppresses later entries until a successful call sets the flag again.
  /// </summary>
  public void WriteEventLogMessage(CDSErrorTypes errorType, EventLogEntryType messageType, string messageText)
  {
    if (m_isErrorFree)
    {
      m_isErrorFree = false;

      switch (errorType)
      {
        case CDSErrorTypes.Exception:
          DCEventLog.Log("An exception occurred for server " + m_LoginData.ServerAddress + "! Please check the IpPbxDataCollector log files.", messageType);
          break;

        case CDSErrorTypes.SocketException:
          DCEventLog.Log("Server '" + m_LoginData.ServerAddress + "' is not reachable (SocketException)! Connection not possible! Maybe the server is not available at the moment!", messageType);
          break;

        case CDSErrorTypes.STimeoutException:
          DCEventLog.Log("Server '" + m_LoginData.ServerAddress + "' is not reachable (STimeoutException)! Connection not possible! Maybe the server is not available at the moment!", messageType);
          break;

        case CDSErrorTypes.SSecurityAccessException:
          DCEventLog.Log("Server connection failed for " + m_LoginData.ServerAddress + "! Authentication failed (invalid username and/or password)!", messageType);
          break;

        case CDSErrorTypes.Message:
          // messageText is used only for the Message type; the other types write fixed texts built
          // from the server address.
          if (!String.IsNullOrEmpty(messageText))
          {
            DCEventLog.Log(messageText, messageType);
          }
          break;
      }
    }
  }
}
