/*
 * Holds one caller-list record as a WCF data contract: six [DataMember] properties, each a plain
 * get/set over a private field, so serializing an instance emits Date, Name, Num, Callback, State
 * and Viewed with no conversion or validation.
 */
using System;
using System.Runtime.Serialization;
using System.Web;

/// <summary>
/// Eintrag der Anruferliste
/// </summary>
[DataContract]
public class CallerListEntry
{
    /// <summary>
    /// The UTC timestamp is kept as a string, and nothing here parses or checks its format, so
    /// callers must supply the exact text they want serialized.
    /// </summary>
    String m_DateTimeUTC;
    String m_CallingName;
    String m_CallingNumber;
    /// <summary>
    /// The three Int16 states start at 0, so an entry whose states are never assigned serializes 0
    /// for Callback, State and Viewed.
    /// </summary>
    Int16 m_CallbackState = 0;
    Int16 m_State = 0;
    Int16 m_Viewed = 0;

    /// <summary>
    /// Lets callers build an empty entry and fill it through the setters; the three string fields
    /// stay null until they are assigned.
    /// </summary>
    public CallerListEntry()
    { }

    /// <summary>
    /// UTC-Zeitstempel
    /// </summary>
    [DataMember]
    public string Date
    {
        get
        {
            return m_DateTimeUTC;
        }
        set
        {
            m_DateTimeUTC = value;
        }
    }

    /// <summary>
    /// Name des Anrufers
    /// </summary>
    [DataMember]
    public string Name
    {
        get
        {
            return m_CallingName;
        }
        set
        {
            m_CallingName = value;
        }
    }

    /// <summary>
    /// Nummer des Anrufers
    /// </summary>
    [DataMember]
    public string Num
    {
        get
        {
            return m_CallingNumber;
        }
        set
        {
            m_CallingNumber = value;
        }
    }

    /// <summary>
    /// Callback Status
    /// </summary>
    [DataMember]
    public Int16 Callback
    {
        get
        {
            return m_CallbackState;
        }
        set
        {
            m_CallbackState = value;
        }
    }

    /// <summary>
    /// Aufzeichnungsstatus
    /// </summary>
    [DataMember]
    public Int16 State
    {
        get
        {
            return m_State;
        }
        set
        {
            m_State = value;
        }
    }

    /// <summary>
    /// Angesehen/Gelesen
    /// </summary>
    [DataMember]
    public Int16 Viewed
    {
        get
        {
            return m_Viewed;
        }
        set
        {
            m_Viewed = value;
        }
    }

}
