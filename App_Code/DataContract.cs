/*
 * Defines the personal phonebook data contracts: PersonalPhonebookEntry carries an id, a hide
 * flag, a name and a number as serializable members, and PersonalPhonebook is a List of those
 * entries marked as a collection contract, so it serializes as a list of entries.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Web;

using SWConfigDataSharedLib.Globalization;
using SWConfigDataSharedLib.Tracing;


/// <summary>
/// Eintrag für persönliches Telefonbuch
/// </summary>
[DataContract]
public class PersonalPhonebookEntry
{
    /// <summary>
    /// With the parameterless constructor the entry starts with id 0 and not hidden, while name and
    /// number stay null until set.
    /// </summary>
    int m_Id = 0;
    bool m_Hide = false;
    String m_Name;
    String m_Number;

    public PersonalPhonebookEntry()
    { }

    /// <summary>
    /// Copies all four values directly without checks, so a null name or number is kept as null.
    /// </summary>
    public PersonalPhonebookEntry(int id, bool hide, String name, String number)
    {
        m_Id = id;
        m_Hide = hide;
        m_Name = name;
        m_Number = number;
    }

    /// <summary>
    /// ID
    /// </summary>
    [DataMember]
    public int Id
    {
        get
        {
            return m_Id;
        }
        set
        {
            m_Id = value;
        }
    }

    /// <summary>
    /// Verstecktschreiben
    /// </summary>
    [DataMember]
    public bool Hide
    {
        get
        {
            return m_Hide;
        }
        set
        {
            m_Hide = value;
        }
    }

    /// <summary>
    /// Name
    /// </summary>
    [DataMember]
    public string Name
    {
        get
        {
            return m_Name;
        }
        set
        {
            m_Name = value;
        }
    }

    /// <summary>
    /// Telefonnummer
    /// </summary>
    [DataMember]
    public String Num
    {
        get
        {
            return m_Number;
        }
        set
        {
            m_Number = value;
        }
    }

}

/// <summary>
/// Persönliches Telefonbuch
/// </summary>
[CollectionDataContract]
public class PersonalPhonebook : List<PersonalPhonebookEntry>
{
}
