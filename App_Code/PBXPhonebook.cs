/*
 * Holds a PBX phonebook in memory as a dictionary of entries, with a checksum, a server timestamp,
 * a server process reference and a list of state ids, and exposes it for data-contract
 * serialization. Only Checksum, Data and States are serialized; Data flattens the dictionary into
 * a list and on deserialization rebuilds it keyed by list position, which OnDeserializing allows
 * by creating the dictionary first. The lookup methods scan the entries in order and return the
 * RefId of the first match, or -1. PBXPhonebookCollection is the dictionary type, with a Sort that
 * reorders entries by value.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text;

using SWConfigDataClientLib.Proxies.PhoneClient;

using SWConfigDataSharedLib;
using SWConfigDataClientLib.Proxies.UserPhoneBook;

[DataContract]
public class PBXPhonebook
{
    public enum EntityType
    {
        GlobalPhonebookEntry = 0,
        User = 1,
        Group = 2,
        PersonalPhonebookEntry = 3,
        Site = 4,
        Unknown = -1
    }

    #region Constructors
    /// <summary>
    /// This constructor creates the PBXPhonebook class.
    /// </summary>
    public PBXPhonebook()
    {
        m_Checksum = 0;
        m_ServerTimeStamp = 0;
        m_ServerProcessRef = 0;
        m_PbxPhonebook = new PBXPhonebookCollection<long, PBXPhonebookEntry>();
        m_PbxPhonebookStates = new List<int>();
    }
    ~PBXPhonebook()
    {
        m_PbxPhonebook = null;
        m_PbxPhonebookStates = null;
    }

    /// <summary>
    /// The serializer does not call the constructor: create the collection that Data fills.
    /// </summary>
    [OnDeserializing]
    private void OnDeserializing(StreamingContext context)
    {
        m_PbxPhonebook = new PBXPhonebookCollection<long, PBXPhonebookEntry>();
    }
    #endregion Constructors

    #region Private Member
    private long m_Checksum;
    private long m_ServerTimeStamp;
    private long m_ServerProcessRef;
    private PBXPhonebookCollection<long, PBXPhonebookEntry> m_PbxPhonebook;
    private List<int> m_PbxPhonebookStates;
    #endregion Private Member

    #region Public Methods
    /// <summary>
    /// Resets the counters to zero and empties both collections, keeping the same collection
    /// objects.
    /// </summary>
    public void Clear()
    {
        m_Checksum = 0;
        m_ServerProcessRef = 0;
        m_ServerTimeStamp = 0;
        m_PbxPhonebook.Clear();
        m_PbxPhonebookStates.Clear();
    }

    public string GetPBXPhonebookTraceText()
    {
        StringBuilder traceText = new StringBuilder();

        traceText.Append("\r\n----------------------------------------------\r\n");
        traceText.Append(" PBX Phonebook\r\n");
        traceText.Append("----------------------------------------------\r\n");
        traceText.Append("Username / Type / State ID / Site ID / Entity ID / Ref ID\r\n");

        foreach (PBXPhonebookEntry entry in m_PbxPhonebook.Values)
        {
            traceText.Append(entry.Name + " / " + GetEntityTypeName(entry.Type) + " / ");
            traceText.Append(entry.StateId.ToString() + " / " + entry.SiteId.ToString() + " / ");
            traceText.Append(entry.EntityID.ToString() + " / " + entry.RefId.ToString() + "\r\n");
        }

        traceText.Append("----------------------------------------------\r\n");

        return traceText.ToString();
    }

    /// <summary>
    /// Maps the int in an entry's Type to a short label; values outside EntityType, including -1,
    /// give "Unknown".
    /// </summary>
    public string GetEntityTypeName(int type)
    {
        switch (type)
        {
            case (int)EntityType.GlobalPhonebookEntry: return "GPBEntry";
            case (int)EntityType.User: return "User";
            case (int)EntityType.Group: return "Group";
            case (int)EntityType.PersonalPhonebookEntry: return "PPBEntry";
            case (int)EntityType.Site: return "Site";
            default: return "Unknown";
        }
    }

    /// <summary>
    /// Passing EntityType.Unknown matches any type, so only entity id and site id must agree; any
    /// other type must equal entry.Type. Returns the RefId of the first match in enumeration order,
    /// or -1.
    /// </summary>
    public long GetRefIdByEntityIdAndSiteId(int entityId, int siteId, PBXPhonebook.EntityType entityTypeId)
    {
        foreach (PBXPhonebookEntry entry in m_PbxPhonebook.Values)
        {
            if (entry.EntityID == entityId && entry.SiteId == siteId && entityTypeId == PBXPhonebook.EntityType.Unknown)
            { return entry.RefId; }
            else if (entry.EntityID == entityId && entry.SiteId == siteId && entry.Type == (int)entityTypeId)
            { return entry.RefId; }
        }
        return -1;
    }

    /// <summary>
    /// For each entry InternalNumbers is checked before PublicNumbers, so an id in both lists of
    /// one entry reports isInternalNumber true; with no match the outputs are -1 and false.
    /// </summary>
    public bool FindPBXPhonebookEntryByNumRefId(long numRefId, out long entryRefId, out bool isInternalNumber)
    {
        entryRefId = -1;
        isInternalNumber = false;
        foreach (PBXPhonebookEntry entry in m_PbxPhonebook.Values)
        {
            if (entry.InternalNumbers.ContainsKey(numRefId))
            {
                entryRefId = entry.RefId;
                isInternalNumber = true;
                return true;
            }
            else if (entry.PublicNumbers.ContainsKey(numRefId))
            {
                entryRefId = entry.RefId;
                isInternalNumber = false;
                return true;
            }
        }

        entryRefId = -1;
        return false;
    }

    public enum NumberType
    {
        All = 0,
        Internal = 1,
        Public = 2,
    }

    //Returns refID, not ResultID!!!
    public long FindPBXPhonebookEntryByNumRefId(long numRefId, PBXPhonebook.NumberType type)
    {
        // Internal checks only InternalNumbers, Public only PublicNumbers, and All checks both
        // with internal first within each entry; the first matching entry wins.
        foreach (PBXPhonebookEntry entry in m_PbxPhonebook.Values)
        {
            if (type == PBXPhonebook.NumberType.Internal || type == PBXPhonebook.NumberType.All)
            {
                if (entry.InternalNumbers.ContainsKey(numRefId))
                {
                    return entry.RefId;
                }
            }
            if (type == PBXPhonebook.NumberType.Public || type == PBXPhonebook.NumberType.All)
            {
                if (entry.PublicNumbers.ContainsKey(numRefId))
                {
                    return entry.RefId;
                }
            }
        }
        return -1;
    }

    #endregion Public Methods

    #region Public Properties

    [DataMember]
    public long Checksum
    {
        set { m_Checksum = value; }
        get { return m_Checksum; }
    }

    /// <summary>
    /// Not a data member, so it does not survive serialization; the same holds for ServerProcessRef
    /// and Entries.
    /// </summary>
    public long ServerTimeStamp
    {
        set { m_ServerTimeStamp = value; }
        get { return m_ServerTimeStamp; }
    }

    public long ServerProcessRef
    {
        set { m_ServerProcessRef = value; }
        get { return m_ServerProcessRef; }
    }

    public PBXPhonebookCollection<long, PBXPhonebookEntry> Entries
    {
        set { m_PbxPhonebook = value; }
        get { return m_PbxPhonebook; }
    }

    [DataMember]
    public List<PBXPhonebookEntry> Data
    {
        // The getter builds a new list each time, so changing it does not change the phonebook.
        // The setter clears the dictionary and keys entries by position, e.g. three entries get
        // keys 0, 1 and 2 whatever keys they had before.
        get { return new List<PBXPhonebookEntry>(m_PbxPhonebook.Values); }
        set
        {
            m_PbxPhonebook.Clear();
            for (int i = 0; i < value.Count; i++)
                m_PbxPhonebook.Add(i, value[i]);
        }
    }

    [DataMember]
    public List<int> States
    {
        set { m_PbxPhonebookStates = value; }
        get { return m_PbxPhonebookStates; }
    }

    #endregion Public Properties

}



/// <summary>
/// Defines the Collection class for the PBXPhonebook
/// This is a dictionary so every EntityID will be available only ones in the object
/// </summary>
[CollectionDataContract]
public class PBXPhonebookCollection<TKey, TValue> : Dictionary<TKey, TValue> where TValue : IComparable
{
    static Comparison<KeyValuePair<TKey, TValue>> ms_ValueComparison;

    /// <summary>
    /// Sorts the collection by its values.
    /// </summary>
    public void Sort()
    {
        // Copies the pairs, sorts them by TValue.CompareTo, then clears and re-adds them with
        // their keys in sorted order; List.Sort is not stable, so equal values may swap places.
        List<KeyValuePair<TKey, TValue>> list = new List<KeyValuePair<TKey, TValue>>(this);
        list.Sort(delegate(KeyValuePair<TKey, TValue> first, KeyValuePair<TKey, TValue> second)
    {
        return first.Value.CompareTo(second.Value);
    });

        this.Clear();

        foreach (KeyValuePair<TKey, TValue> kvp in list)
        {
            this.Add(kvp.Key, kvp.Value);
        }
    }
}
