// Stand-in for the Swyx client library SWConfigDataClientLib and the PBX behind it: only the types
// and members that the DataCollector calls. The PBX is the XML data file that LibManager.WSBaseUrl
// names (see Pbx.cs); its licence server always refuses (CheckFeatureList).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using SWConfigDataClientLib.Data;
using SWConfigDataClientLib.Proxies.ComplexDataTypes;
using SWConfigDataClientLib.Proxies.PhoneClient;
using SWConfigDataClientLib.Proxies.UserPhoneBook;
using SWConfigDataClientLib.WSUserPhoneBook;
using SWConfigDataSharedLib.Exceptions;

namespace SWConfigDataClientLib
{
    public class SProxyObject
    {
        public enum AuthenticationMode
        {
            RuleBasedAuthentication
        }

        public enum BaseProtocol
        {
            IPv4
        }
    }

    /// <summary>
    /// Connection to the PBX whose data file WSBaseUrl names, as the user Username ("ippbx:" + login).
    /// </summary>
    public class LibManager
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public string WSBaseUrl { get; set; }
        public SProxyObject.AuthenticationMode AuthenticationMode { get; set; }
        public SProxyObject.BaseProtocol BaseProtocol { get; set; }

        private Pbx Open(out int userId)
        {
            Pbx pbx = Pbx.Open(WSBaseUrl);
            string login = Username.StartsWith("ippbx:") ? Username.Substring(6) : Username;
            userId = pbx.Authenticate(login, Password);
            if (userId < 1)
            {
                throw new SSecurityAccessException("Authentication failed for '" + login + "'");
            }
            return pbx;
        }

        public PhoneClientFacade GetPhoneClientFacade()
        {
            int userId;
            Pbx pbx = Open(out userId);
            return new PhoneClientFacade(pbx, userId);
        }

        public UserPhoneBookEnum GetUserPhoneBookEnum()
        {
            int userId;
            return new UserPhoneBookEnum(Open(out userId));
        }

        public void FreeForReuse()
        {
        }
    }

    /// <summary>
    /// A list that hands out a sortable copy of itself.
    /// </summary>
    public class ProxyCollection<TEntry, TSortable> : List<TEntry> where TSortable : List<TEntry>, new()
    {
        public TSortable CreateSortableFilterCollection()
        {
            TSortable sortable = new TSortable();
            sortable.AddRange(this);
            return sortable;
        }
    }
}

namespace SWConfigDataClientLib.Proxies
{
    // The DataCollector imports this namespace and uses none of it.
    internal static class Namespace
    {
    }
}

namespace SWConfigDataClientLib.Data
{
    public class OrderByList
    {
    }
}

namespace SWConfigDataClientLib.WSPhoneClientFacade
{
    public enum BuildInRoles
    {
        Sph4wwAdmin
    }
}

namespace SWConfigDataClientLib.Proxies.ComplexDataTypes
{
    public class SDateTime
    {
        public SDateTime()
        { }

        public SDateTime(DateTime dateTime)
        {
            DateTime = dateTime;
        }

        public DateTime DateTime { get; set; }
    }

    public class Feature
    {
        public Feature(string name)
        {
        }

        public bool Licensed { get; set; }
        public bool Enabled { get; set; }
    }

    public class FeatureListBase : Dictionary<string, Feature>
    {
        public const string SClFeatureSwyxMobile = "SwyxMobile";
    }

    public class FeatureList : FeatureListBase
    {
    }
}

namespace SWConfigDataClientLib.Proxies.PhoneClient
{
    public enum SPCState
    {
        Called,
        NewDirectCall,
        Left,
        NotTaken,
        Viewed,
        Taken,
        Redirected,
        TakenOnAnotherDevice
    }

    public enum SPCBState
    {
        CallbackNone,
        CallbackNoRingIn,
        CallbackNoAnswerNoRing,
        CallbackNoAnswerRingCallback
    }

    /// <summary>
    /// A user's settings; the Is...Null members are true where the data file leaves a value out.
    /// </summary>
    public class PhoneClientViewEntry
    {
        public bool IpPbxLoginAllowed;
        public bool bLocked;
        public string EMailAddress;
        public string AreaCode;
        public string CountryCode;
        public string PublicAccessPrefixes;
        public string InternationalCallPrefix;
        public string LongDistCallPrefix;
        public bool IsbFwdOnBusyNull;
        public int bFwdOnBusy;
        public bool IsFwdOnBusyNumberNull;
        public string FwdOnBusyNumber;
        public bool IsbFwdOnNoAnswerNull;
        public int bFwdOnNoAnswer;
        public bool IsFwdOnNoAnswerNumberNull;
        public string FwdOnNoAnswerNumber;
        public int FwdOnNoAnswerTimeout;
        public bool IsbDefaultFwdNull;
        public int bDefaultFwd;
        public bool IsDefaultFwdNumberNull;
        public string DefaultFwdNumber;
    }

    /// <summary>
    /// The fields of a user to change: only those that are set.
    /// </summary>
    public class UserEntry
    {
        internal Dictionary<string, string> m_Values = new Dictionary<string, string>();

        public string FwdOnBusyNumber
        {
            set { m_Values["busyNumber"] = value; }
        }

        public int bFwdOnBusy
        {
            set { m_Values["busyOn"] = value.ToString(); }
        }

        public string FwdOnNoAnswerNumber
        {
            set { m_Values["noReplyNumber"] = value; }
        }

        public int FwdOnNoAnswerTimeout
        {
            set { m_Values["noReplyTimeout"] = value.ToString(); }
        }

        public int bFwdOnNoAnswer
        {
            set { m_Values["noReplyOn"] = value.ToString(); }
        }

        public string DefaultFwdNumber
        {
            set { m_Values["unconditionalNumber"] = value; }
        }

        public int bDefaultFwd
        {
            set { m_Values["unconditionalOn"] = value.ToString(); }
        }
    }

    public class UserNumberMappingViewEntry
    {
        public string InternalNumber;
        public string PublicNumber;
        public bool GroupNumber;
        public string Name;
    }

    public class UserNumberMappingViewEntrySortableCollection : List<UserNumberMappingViewEntry>
    {
    }

    public class UserPhoneCallListEntry
    {
        public SDateTime DateTimeUTC;
        public SDateTime DateTimeLocal;
        public string CallingName;
        public string CallingNumber;
        public SPCState State;
        public SPCBState CallbackState;
        public bool Viewed;
    }

    public class UserPhoneCallListEntrySortableCollection : List<UserPhoneCallListEntry>
    {
    }

    public class RedialItemEntry
    {
        public int Id;
        public SDateTime DateTimeUTC;
        public SDateTime DateTimeLocal;
        public string Name;
        public string Number;
    }

    public class RedialItemEntrySortableCollection : List<RedialItemEntry>
    {
    }

    /// <summary>
    /// The phone client's view of the PBX, signed in as one user.
    /// </summary>
    public class PhoneClientFacade
    {
        private Pbx m_Pbx;
        private int m_UserId;

        internal PhoneClientFacade(Pbx pbx, int userId)
        {
            m_Pbx = pbx;
            m_UserId = userId;
        }

        public int GetCurrentUserID()
        {
            return m_UserId;
        }

        public bool HasRole(SWConfigDataClientLib.WSPhoneClientFacade.BuildInRoles role)
        {
            lock (m_Pbx)
            {
                return Pbx.Bool(m_Pbx.User(m_UserId), "admin");
            }
        }

        public void FreeForReuse()
        {
        }

        /// <summary>
        /// The user's id where login name and password match, else 0.
        /// </summary>
        public int CheckIpPbxUserAuthentication(string username, string password, string nonce)
        {
            return m_Pbx.Authenticate(username, password);
        }

        public PhoneClientViewEntry GetPhoneClientConfigurationView(int userId)
        {
            lock (m_Pbx)
            {
                XElement u = m_Pbx.User(userId);
                PhoneClientViewEntry view = new PhoneClientViewEntry();
                view.IpPbxLoginAllowed = Pbx.Bool(u, "ipPbxLogin");
                view.bLocked = Pbx.Bool(u, "locked");
                view.EMailAddress = (string)u.Attribute("email");
                view.AreaCode = (string)u.Attribute("areaCode");
                view.CountryCode = (string)u.Attribute("countryCode");
                view.PublicAccessPrefixes = (string)u.Attribute("publicAccessPrefix");
                view.InternationalCallPrefix = (string)u.Attribute("internationalPrefix");
                view.LongDistCallPrefix = (string)u.Attribute("longDistancePrefix");
                view.IsbFwdOnBusyNull = u.Attribute("busyOn") == null;
                view.bFwdOnBusy = (int?)u.Attribute("busyOn") ?? 0;
                view.IsFwdOnBusyNumberNull = u.Attribute("busyNumber") == null;
                view.FwdOnBusyNumber = (string)u.Attribute("busyNumber");
                view.IsbFwdOnNoAnswerNull = u.Attribute("noReplyOn") == null;
                view.bFwdOnNoAnswer = (int?)u.Attribute("noReplyOn") ?? 0;
                view.IsFwdOnNoAnswerNumberNull = u.Attribute("noReplyNumber") == null;
                view.FwdOnNoAnswerNumber = (string)u.Attribute("noReplyNumber");
                view.FwdOnNoAnswerTimeout = (int?)u.Attribute("noReplyTimeout") ?? 0;
                view.IsbDefaultFwdNull = u.Attribute("unconditionalOn") == null;
                view.bDefaultFwd = (int?)u.Attribute("unconditionalOn") ?? 0;
                view.IsDefaultFwdNumberNull = u.Attribute("unconditionalNumber") == null;
                view.DefaultFwdNumber = (string)u.Attribute("unconditionalNumber");
                return view;
            }
        }

        /// <summary>
        /// Internal / public number pairs of the user and of the groups it is member of.
        /// </summary>
        public ProxyCollection<UserNumberMappingViewEntry, UserNumberMappingViewEntrySortableCollection> GetUserAndGroupMappings(int userId)
        {
            lock (m_Pbx)
            {
                ProxyCollection<UserNumberMappingViewEntry, UserNumberMappingViewEntrySortableCollection> mappings = new ProxyCollection<UserNumberMappingViewEntry, UserNumberMappingViewEntrySortableCollection>();
                List<XElement> owners = new List<XElement>();
                owners.Add(m_Pbx.User(userId));
                owners.AddRange(m_Pbx.Data.Elements("group").Where(g => g.Elements("member").Any(m => (int)m.Attribute("user") == userId)));
                foreach (XElement owner in owners)
                {
                    foreach (XElement intNum in owner.Elements("internal"))
                    {
                        string number = (string)intNum.Attribute("number");
                        List<string> publicNumbers = owner.Elements("public").Where(p => (string)p.Attribute("internal") == number).Select(p => (string)p.Attribute("number")).ToList();
                        if (publicNumbers.Count == 0)
                        {
                            publicNumbers.Add(null);
                        }
                        foreach (string publicNumber in publicNumbers)
                        {
                            UserNumberMappingViewEntry mapping = new UserNumberMappingViewEntry();
                            mapping.InternalNumber = number;
                            mapping.PublicNumber = publicNumber;
                            mapping.GroupNumber = owner.Name == "group";
                            mapping.Name = mapping.GroupNumber ? (string)owner.Attribute("name") : null;
                            mappings.Add(mapping);
                        }
                    }
                }
                return mappings;
            }
        }

        /// <summary>
        /// The PBX's licence server: it refuses every feature.
        /// </summary>
        public void CheckFeatureList(int userId, FeatureList featureList)
        {
            foreach (Feature feature in featureList.Values)
            {
                feature.Licensed = false;
            }
        }

        public ProxyCollection<UserPhoneCallListEntry, UserPhoneCallListEntrySortableCollection> GetUserPhoneCallList(int userId, bool unused)
        {
            lock (m_Pbx)
            {
                ProxyCollection<UserPhoneCallListEntry, UserPhoneCallListEntrySortableCollection> calls = new ProxyCollection<UserPhoneCallListEntry, UserPhoneCallListEntrySortableCollection>();
                foreach (XElement c in m_Pbx.User(userId).Elements("call").OrderByDescending(c => Pbx.Utc(c)))
                {
                    UserPhoneCallListEntry call = new UserPhoneCallListEntry();
                    call.DateTimeUTC = new SDateTime(Pbx.Utc(c));
                    call.DateTimeLocal = new SDateTime(Pbx.Local(c));
                    call.CallingName = (string)c.Attribute("name");
                    call.CallingNumber = (string)c.Attribute("number");
                    call.State = (SPCState)Enum.Parse(typeof(SPCState), (string)c.Attribute("state"));
                    call.CallbackState = (SPCBState)Enum.Parse(typeof(SPCBState), (string)c.Attribute("callback"));
                    call.Viewed = Pbx.Bool(c, "viewed");
                    calls.Add(call);
                }
                return calls;
            }
        }

        public ProxyCollection<RedialItemEntry, RedialItemEntrySortableCollection> GetRedialItems(int userId)
        {
            lock (m_Pbx)
            {
                ProxyCollection<RedialItemEntry, RedialItemEntrySortableCollection> items = new ProxyCollection<RedialItemEntry, RedialItemEntrySortableCollection>();
                foreach (XElement r in m_Pbx.User(userId).Elements("redial").OrderByDescending(r => Pbx.Utc(r)))
                {
                    RedialItemEntry item = new RedialItemEntry();
                    item.Id = (int)r.Attribute("id");
                    item.DateTimeUTC = new SDateTime(Pbx.Utc(r));
                    item.DateTimeLocal = new SDateTime(Pbx.Local(r));
                    item.Name = (string)r.Attribute("name");
                    item.Number = (string)r.Attribute("number");
                    items.Add(item);
                }
                return items;
            }
        }

        /// <summary>
        /// Changes only the fields that the entry sets.
        /// </summary>
        public void UpdateUser(int userId, UserEntry userEntry)
        {
            lock (m_Pbx)
            {
                XElement u = m_Pbx.User(userId);
                foreach (KeyValuePair<string, string> value in userEntry.m_Values)
                {
                    u.SetAttributeValue(value.Key, value.Value);
                }
            }
        }

        public void DeleteUserPhoneCalls(int userId)
        {
            lock (m_Pbx)
            {
                m_Pbx.User(userId).Elements("call").Remove();
            }
        }

        public void DeleteRedialItems(int userId)
        {
            lock (m_Pbx)
            {
                m_Pbx.User(userId).Elements("redial").Remove();
            }
        }

        public string GetUserPresenceDataEx(int userId, out bool isAway, out bool isDND, out SDateTime stateExpiration)
        {
            lock (m_Pbx)
            {
                XElement u = m_Pbx.User(userId);
                isAway = Pbx.Bool(u, "away");
                isDND = Pbx.Bool(u, "dnd");
                stateExpiration = new SDateTime(DateTime.MaxValue);
                return (string)u.Attribute("presenceText") ?? "";
            }
        }

        public string GetUserAppointmentText(int userId, out SDateTime appointmentExpiration)
        {
            lock (m_Pbx)
            {
                appointmentExpiration = new SDateTime(DateTime.MaxValue);
                return (string)m_Pbx.User(userId).Attribute("appointmentText") ?? "";
            }
        }

        public string GetUserFreeText(int userId)
        {
            lock (m_Pbx)
            {
                return (string)m_Pbx.User(userId).Attribute("freeText") ?? "";
            }
        }
    }
}

namespace SWConfigDataClientLib.Proxies.UserPhoneBook
{
    public class UserPhoneBookEntry
    {
        public int EntryID;
        public bool Hide;
        public string Name;
        public string SearchNumber;
    }

    public class UserPhoneBookEntrySortableCollection : List<UserPhoneBookEntry>
    {
    }

    /// <summary>
    /// Personal phonebooks and the PBX (company) phonebook.
    /// </summary>
    public class UserPhoneBookEnum
    {
        private Pbx m_Pbx;

        internal UserPhoneBookEnum(Pbx pbx)
        {
            m_Pbx = pbx;
            PrimaryCollection = new ProxyCollection<UserPhoneBookEntry, UserPhoneBookEntrySortableCollection>();
        }

        public ProxyCollection<UserPhoneBookEntry, UserPhoneBookEntrySortableCollection> PrimaryCollection { get; private set; }

        public void ExecuteFilterAll(int userId, OrderByList orderByList)
        {
            lock (m_Pbx)
            {
                PrimaryCollection.Clear();
                foreach (XElement c in m_Pbx.User(userId).Elements("contact"))
                {
                    UserPhoneBookEntry entry = new UserPhoneBookEntry();
                    entry.EntryID = (int)c.Attribute("id");
                    entry.Hide = Pbx.Bool(c, "hide");
                    entry.Name = (string)c.Attribute("name");
                    entry.SearchNumber = (string)c.Attribute("number");
                    PrimaryCollection.Add(entry);
                }
            }
        }

        /// <summary>
        /// Every element when allEntries is set, else what changed after timestamp; arrays are never null.
        /// </summary>
        public void GetPBXPhonebookElements2(int siteId, bool allEntries, bool withNumbers, bool withStates, long timestamp,
            out long[] deletedEntries, out TPBXPhonebookExternalNumberData[] externalNumbers, out TPBXEditablePhonebookEntryData[] phonebookEntries,
            out TPBXPhonebookInternalNumberData[] internalNumbers, out TPBXPhonebookPublicNumberData[] publicNumbers, out TPBXPhonebookUserData[] users,
            out TPBXPhonebookGroupData[] groups, out TPBXPhonebookSiteData[] sites, out TPBXPhonebookStatusEntry2[] states,
            out TPBXPhonebookRichStatusEntry[] richStates, out long serverTimeStamp, out long serverProcessRef)
        {
            lock (m_Pbx)
            {
                long since = allEntries ? long.MinValue : timestamp;
                List<TPBXPhonebookDataEntryBase> elements = m_Pbx.PhonebookElements().Where(e => e.m_lTimeStamp > since).ToList();
                deletedEntries = allEntries ? new long[0] : m_Pbx.DeletedSince(timestamp);
                externalNumbers = elements.OfType<TPBXPhonebookExternalNumberData>().ToArray();
                phonebookEntries = elements.OfType<TPBXEditablePhonebookEntryData>().ToArray();
                internalNumbers = elements.OfType<TPBXPhonebookInternalNumberData>().ToArray();
                publicNumbers = elements.OfType<TPBXPhonebookPublicNumberData>().ToArray();
                users = elements.OfType<TPBXPhonebookUserData>().ToArray();
                groups = elements.OfType<TPBXPhonebookGroupData>().ToArray();
                states = elements.OfType<TPBXPhonebookStatusEntry2>().ToArray();
                sites = new TPBXPhonebookSiteData[0];
                richStates = new TPBXPhonebookRichStatusEntry[0];
                serverTimeStamp = m_Pbx.Version;
                serverProcessRef = m_Pbx.ProcessRef;
            }
        }

        public void FreeForReuse()
        {
        }
    }
}

namespace SWConfigDataClientLib.WSUserPhoneBook
{
    public enum QualilifiedEntityType
    {
        eGlobalPhoneBookEntry,
        eUser,
        eGroup,
        ePersonalPhoneBookEntry,
        eSite
    }

    // 0 == In call / 1 == Available / 2 == Offline / 3 == DND
    public enum PhonebookStatus
    {
        eInCall = 0,
        eOpen = 1,
        eClosed = 2,
        eDoNotDisturb = 3,
        eIsOutOfOffice = 4,
        eLeftOpen = 5
    }

    public class EntityID
    {
        public int m_iEntityID;
        public int m_iSiteID;
        public QualilifiedEntityType m_eQualifiedEntityType;
    }

    public class TPBXPhonebookDataEntryBase
    {
        public EntityID m_EntityID;
        public long m_lRefID;
        public long m_lTimeStamp;
    }

    public class TPBXPhonebookUserData : TPBXPhonebookDataEntryBase
    {
        public string m_strName;
        public string m_strEmail;
    }

    public class TPBXPhonebookGroupData : TPBXPhonebookDataEntryBase
    {
        public string m_strName;
    }

    public class TPBXEditablePhonebookEntryData : TPBXPhonebookDataEntryBase
    {
        public string m_strName;
        public string m_strDialNumber;
        public bool m_bHide;
    }

    public class TPBXPhonebookNumberData : TPBXPhonebookDataEntryBase
    {
        public string m_strNumber;
        public bool m_bHide;
    }

    public class TPBXPhonebookInternalNumberData : TPBXPhonebookNumberData
    {
    }

    public class TPBXPhonebookPublicNumberData : TPBXPhonebookNumberData
    {
    }

    public class TPBXPhonebookExternalNumberData : TPBXPhonebookNumberData
    {
    }

    public class TPBXPhonebookStatusEntry2 : TPBXPhonebookDataEntryBase
    {
        public PhonebookStatus m_eStatus;
    }

    public class TPBXPhonebookSiteData : TPBXPhonebookDataEntryBase
    {
    }

    public class TPBXPhonebookRichStatusEntry : TPBXPhonebookDataEntryBase
    {
    }
}
