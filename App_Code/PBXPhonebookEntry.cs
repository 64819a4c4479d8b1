/*
 * Holds one phonebook entry for data-contract serialization: scalar fields plus two dictionaries
 * of phone numbers keyed by long. The INum and PNum lists are the only serialized form of those
 * dictionaries. Reading either list copies the values out. Writing one clears its dictionary and
 * re-keys the items 0, 1, 2… by their position in the list. Entries sort by Name.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

[DataContract]
public class PBXPhonebookEntry : IComparable
{
    private int m_Id;
    private int m_EntityID;
    private int m_EntityType;
    private int m_SiteId;
    private int m_StateId;
    private int m_PicId;
    private long m_RefId;
    private long m_Timestamp;
    private string m_QualifiedId;
    private string m_Name;
    private string m_MailAddress;
    private Dictionary<long, string> m_InternalNumbers;
    private Dictionary<long, string> m_PublicNumbers;

    /// <summary>
    /// Ids, reference id, type and timestamp start at -1. Name, QualifiedId and MailAddress start
    /// as empty strings, so CompareTo on a fresh entry does not hit a null Name.
    /// </summary>
    public PBXPhonebookEntry()
    {
        m_Id = -1;
        m_RefId = -1;
        m_EntityID = -1;
        m_EntityType = -1;
        m_Timestamp = -1;        
        m_SiteId = 0;
        m_StateId = 3;
        m_PicId = -1;
        m_QualifiedId = "";
        m_Name = "";
        m_MailAddress = "";
        m_InternalNumbers = new Dictionary<long, string>();
        m_PublicNumbers = new Dictionary<long, string>();
    }

    ~PBXPhonebookEntry()
    {
        m_InternalNumbers = null;
        m_PublicNumbers = null;
    }

    /// <summary>
    /// The serializer does not call the constructor: create the dictionaries that INum and PNum fill.
    /// </summary>
    [OnDeserializing]
    private void OnDeserializing(StreamingContext context)
    {
        m_InternalNumbers = new Dictionary<long, string>();
        m_PublicNumbers = new Dictionary<long, string>();
    }

    [DataMember]
    public int Id
    {
        get { return m_Id; }
        set { m_Id = value; }
    }

    [DataMember]
    public string QualifiedId
    {
        get { return m_QualifiedId; }
        set { m_QualifiedId = value; }
    }

    /// <summary>
    /// RefId has no DataMember, like EntityID, Timestamp and both dictionaries. Because the
    /// constructor is skipped during deserialization, it comes back as 0 rather than -1.
    /// </summary>
    public long RefId
    {
        get { return m_RefId; }
        set { m_RefId = value; }
    }

    public int EntityID
    {
        get { return m_EntityID; }
        set { m_EntityID = value; }
    }

    [DataMember]
    public int Type
    {
        get { return m_EntityType; }
        set { m_EntityType = value; }
    }

    public long Timestamp
    {
        get { return m_Timestamp; }
        set { m_Timestamp = value; }
    }

    [DataMember]
    public string Name
    {
        get { return m_Name; }
        set { m_Name = value; }
    }

    public Dictionary<long, string> InternalNumbers
    {
        get { return m_InternalNumbers; }
        set { m_InternalNumbers = value; }
    }


    public Dictionary<long, string> PublicNumbers
    {
        get { return m_PublicNumbers; }
        set { m_PublicNumbers = value; }
    }


    [DataMember]
    public List<string> INum
    {
        // Keys are dropped, so a round trip renumbers them. For example, {5:"a", 9:"b"} serializes
        // as ["a","b"] and deserializes as {0:"a", 1:"b"}.
        get { return new List<string>(m_InternalNumbers.Values); }
        set
        {
            // A null list throws at value.Count only after Clear has already emptied the
            // dictionary.
            m_InternalNumbers.Clear();
            for (int i = 0; i < value.Count; i++)
                m_InternalNumbers.Add(i, value[i]);
        }
    }

    [DataMember]
    public List<string> PNum
    {
        // Same copy-and-renumber behaviour as INum, applied to the public numbers.
        get { return new List<string>(m_PublicNumbers.Values); }
        set
        {
            m_PublicNumbers.Clear();
            for (int i = 0; i < value.Count; i++)
                m_PublicNumbers.Add(i, value[i]);
        }
    }


    /// <summary>
    /// Serialized under the short name "Mail", as SiteId, StateId and PictureId are under "Site",
    /// "State" and "Pic".
    /// </summary>
    [DataMember(Name = "Mail")]
    public string MailAddress
    {
        get { return m_MailAddress; }
        set { m_MailAddress = value; }
    }

    [DataMember(Name = "Site")]
    public int SiteId
    {
        get { return m_SiteId; }
        set { m_SiteId = value; }
    }

    [DataMember(Name = "State")]
    public int StateId
    {
        get {  return m_StateId; }
        set { m_StateId = value; }
    }

    [DataMember(Name="Pic")]
    public int PictureId
    {
        get { return m_PicId; }
        set { m_PicId = value; }
    }

    /// <summary>
    /// Uses culture-sensitive string comparison of Name. A null obj fails the type test and throws
    /// ArgumentException. A null Name on this entry throws NullReferenceException, while a null
    /// Name on the other entry sorts it first.
    /// </summary>
    public int CompareTo(object obj)
    {
        if (obj is PBXPhonebookEntry)
        {
            PBXPhonebookEntry other = (PBXPhonebookEntry)obj;
            return this.Name.CompareTo(other.Name);
        }
        else
        {
            throw new ArgumentException("Object is not a PBXPhonebookEntry");
        }
    }

}
