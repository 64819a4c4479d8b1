/*
 * Serializable caller list pairing an integer timestamp with a list of caller entries, exposed as
 * data contract members so both travel together; the collection subclass makes the entries
 * serialize as a plain list.
 */
using System.Collections.Generic;
using System.Web;
using System.Web.Security;
using System.Runtime.Serialization;

[DataContract]
public class CallerList
{
  private int m_Timestamp = 0;
  private CallerListCollection m_CallerList;

  public CallerList()
  {
    m_Timestamp = 0;
    m_CallerList = new CallerListCollection();
  }

  ~CallerList()
  {
    m_CallerList = null;
  }

  [DataMember]
  public int Timestamp
  {
    get { return m_Timestamp; }
    set { m_Timestamp = value; }
  }

  [DataMember]
  public CallerListCollection Data
  {
    get { return m_CallerList; }
    set { m_CallerList = value; }
  }
}

[CollectionDataContract()]
public class CallerListCollection : List<CallerListEntry>
{
  public CallerListCollection()
  {
  }
}
