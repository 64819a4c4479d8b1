/*
 * Defines a serializable list of servers. IpPbxServer is a collection of IpPbxServerEntry items,
 * and each entry holds Name, Address and MemNumber strings that its constructor sets.
 */
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Runtime.Serialization;

[CollectionDataContract]
public class IpPbxServer : List<IpPbxServerEntry>
{
    public IpPbxServer()
    {
    }
}

[DataContract]
public class IpPbxServerEntry
{
    private string m_Name;
    private string m_ServerAddress;
    private string m_MemNumber;

    /// <summary>
    /// This is the only constructor. A data contract serializer reads entries without calling it,
    /// so the lack of a parameterless constructor does not block deserialization.
    /// </summary>
    public IpPbxServerEntry(string name, string serverAddress, string memNumber)
    {
        m_Name = name;
        m_ServerAddress = serverAddress;
        m_MemNumber = memNumber;
    }

    [DataMember]
    public string Name
    {
        get { return m_Name; }
        set { m_Name = value; }
    }

    [DataMember]
    public string Address
    {
        get { return m_ServerAddress; }
        set { m_ServerAddress = value; }
    }

    [DataMember]
    public string MemNumber
    {
        get { return m_MemNumber; }
        set { m_MemNumber = value; }
    }
}
