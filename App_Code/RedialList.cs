/*
 * Defines the serializable shape of a redial list. A RedialList carries an integer Timestamp and a
 * Data collection of RedialListEntry items, and each entry holds an Id, a Date string, a Name and
 * a Num. The RedialList constructor starts Timestamp at 0 with an empty collection.
 */
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Runtime.Serialization;

[DataContract]
public class RedialList
{
    private int m_Timestamp;

    private RedialListCollection m_RedialList = null;

    /// <summary>
    /// A data contract serializer creates instances without running this constructor, so after
    /// reading a payload that omits Data, the Data property is null.
    /// </summary>
    public RedialList()
    {
        m_Timestamp = 0;
        m_RedialList = new RedialListCollection();
    }

    ~RedialList()
    {
        m_RedialList = null;
    }

    [DataMember]
    public int Timestamp
    {
        get { return m_Timestamp; }
        set { m_Timestamp = value; }
    }

    [DataMember]
    public RedialListCollection Data
    {
        get { return m_RedialList; }
        set { m_RedialList = value; }
    }

}

[CollectionDataContract]
public class RedialListCollection : List<RedialListEntry>
{
    public RedialListCollection()
    {
    }
}


[DataContract]
public class RedialListEntry
{
    private int m_Id;
    private string m_DateTimeUTC;
    private string m_Name;
    private string m_Number;


    public RedialListEntry()
    {
    }

    [DataMember]
    public int Id
    {
        get { return m_Id; }
        set { m_Id = value; }
    }

    /// <summary>
    /// The date is kept as a plain string, and nothing here parses it or checks its format.
    /// </summary>
    [DataMember]
    public string Date
    {
        get { return m_DateTimeUTC; }
        set { m_DateTimeUTC = value; }
    }

    [DataMember]
    public string Name
    {
        get { return m_Name; }
        set { m_Name = value; }
    }

    [DataMember]
    public string Num
    {
        get { return m_Number; }
        set { m_Number = value; }
    }
}
