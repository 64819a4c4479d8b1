// Stand-in for the Swyx PBX server behind SWConfigDataClientLib: the PBX is an XML data file
// (see pbx.xml), read again whenever it changes on disk; LibManagers of the same file share it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Xml.Linq;
using SWConfigDataClientLib.WSUserPhoneBook;

namespace SWConfigDataClientLib
{
    internal class Pbx
    {
        private static Dictionary<string, Pbx> ms_Pbxs = new Dictionary<string, Pbx>();

        private string m_Path;
        private string m_Text;
        private Dictionary<string, KeyValuePair<string, long>> m_Stamps = new Dictionary<string, KeyValuePair<string, long>>();
        private Dictionary<long, long> m_Deleted = new Dictionary<long, long>();

        public XElement Data;
        public long Version;
        public long ProcessRef;

        /// <summary>
        /// The PBX of the data file at address (relative to the application's base directory);
        /// a missing file is a server that can't be reached.
        /// </summary>
        public static Pbx Open(string address)
        {
            string path = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, address ?? ""));
            if (!File.Exists(path))
            {
                throw new SocketException((int)SocketError.ConnectionRefused);
            }
            lock (ms_Pbxs)
            {
                Pbx pbx;
                if (!ms_Pbxs.TryGetValue(path, out pbx))
                {
                    pbx = new Pbx();
                    pbx.m_Path = path;
                    pbx.ProcessRef = System.Diagnostics.Process.GetCurrentProcess().Id;
                    ms_Pbxs.Add(path, pbx);
                }
                return pbx;
            }
        }

        /// <summary>
        /// Reads the file again when it changed: new or changed phonebook elements get the next
        /// version as their timestamp, and the ref ids of those gone are reported deleted.
        /// </summary>
        private void Refresh()
        {
            string text = File.ReadAllText(m_Path);
            if (text == m_Text)
            {
                return;
            }
            Data = XElement.Parse(text);
            m_Text = text;
            Version++;

            Dictionary<string, KeyValuePair<string, long>> stamps = new Dictionary<string, KeyValuePair<string, long>>();
            foreach (KeyValuePair<string, Tuple<string, TPBXPhonebookDataEntryBase>> element in Elements())
            {
                KeyValuePair<string, long> old;
                long stamp = (m_Stamps.TryGetValue(element.Key, out old) && old.Key == element.Value.Item1) ? old.Value : Version;
                stamps[element.Key] = new KeyValuePair<string, long>(element.Value.Item1, stamp);
            }
            foreach (string key in m_Stamps.Keys.Where(k => !stamps.ContainsKey(k) && !k.StartsWith("state:")))
            {
                m_Deleted[long.Parse(key.Substring(key.IndexOf(':') + 1))] = Version;
            }
            m_Stamps = stamps;
        }

        private static EntityID Entity(XElement e, int site, QualilifiedEntityType type)
        {
            EntityID entity = new EntityID();
            entity.m_iEntityID = (int)e.Attribute("id");
            entity.m_iSiteID = site;
            entity.m_eQualifiedEntityType = type;
            return entity;
        }

        private static T Element<T>(T element, EntityID entity, XElement e) where T : TPBXPhonebookDataEntryBase
        {
            element.m_EntityID = entity;
            element.m_lRefID = (long?)e.Attribute("ref") ?? 0;
            if (element is TPBXPhonebookNumberData)
            {
                (element as TPBXPhonebookNumberData).m_strNumber = (string)e.Attribute("number");
                (element as TPBXPhonebookNumberData).m_bHide = Bool(e, "hide");
            }
            return element;
        }

        /// <summary>
        /// The phonebook elements of the data, keyed, each with its signature.
        /// </summary>
        private IEnumerable<KeyValuePair<string, Tuple<string, TPBXPhonebookDataEntryBase>>> Elements()
        {
            int site = (int?)Data.Attribute("site") ?? 1;
            List<KeyValuePair<XElement, TPBXPhonebookDataEntryBase>> elements = new List<KeyValuePair<XElement, TPBXPhonebookDataEntryBase>>();
            foreach (XElement owner in Data.Elements())
            {
                if (owner.Name == "entry")
                {
                    TPBXEditablePhonebookEntryData entry = Element(new TPBXEditablePhonebookEntryData(), Entity(owner, site, QualilifiedEntityType.eGlobalPhoneBookEntry), owner);
                    entry.m_strName = (string)owner.Attribute("name");
                    entry.m_strDialNumber = (string)owner.Attribute("number");
                    entry.m_bHide = Bool(owner, "hide");
                    elements.Add(new KeyValuePair<XElement, TPBXPhonebookDataEntryBase>(owner, entry));
                    continue;
                }
                EntityID entity = Entity(owner, site, owner.Name == "user" ? QualilifiedEntityType.eUser : QualilifiedEntityType.eGroup);
                if (owner.Name == "user")
                {
                    TPBXPhonebookUserData user = Element(new TPBXPhonebookUserData(), entity, owner);
                    user.m_strName = (string)owner.Attribute("name");
                    user.m_strEmail = (string)owner.Attribute("email") ?? "";
                    elements.Add(new KeyValuePair<XElement, TPBXPhonebookDataEntryBase>(owner, user));
                    if (owner.Attribute("state") != null)
                    {
                        TPBXPhonebookStatusEntry2 state = Element(new TPBXPhonebookStatusEntry2(), entity, owner);
                        state.m_eStatus = (PhonebookStatus)Enum.Parse(typeof(PhonebookStatus), (string)owner.Attribute("state"));
                        elements.Add(new KeyValuePair<XElement, TPBXPhonebookDataEntryBase>(owner, state));
                    }
                }
                else
                {
                    TPBXPhonebookGroupData group = Element(new TPBXPhonebookGroupData(), entity, owner);
                    group.m_strName = (string)owner.Attribute("name");
                    elements.Add(new KeyValuePair<XElement, TPBXPhonebookDataEntryBase>(owner, group));
                }
                foreach (XElement number in owner.Elements())
                {
                    TPBXPhonebookDataEntryBase data = null;
                    if (number.Name == "internal")
                    {
                        data = Element(new TPBXPhonebookInternalNumberData(), entity, number);
                    }
                    else if (number.Name == "public")
                    {
                        data = Element(new TPBXPhonebookPublicNumberData(), entity, number);
                    }
                    else if (number.Name == "external")
                    {
                        data = Element(new TPBXPhonebookExternalNumberData(), entity, number);
                    }
                    if (data != null)
                    {
                        elements.Add(new KeyValuePair<XElement, TPBXPhonebookDataEntryBase>(number, data));
                    }
                }
            }
            foreach (KeyValuePair<XElement, TPBXPhonebookDataEntryBase> element in elements)
            {
                TPBXPhonebookStatusEntry2 state = element.Value as TPBXPhonebookStatusEntry2;
                string key = state != null ? "state:" + state.m_EntityID.m_iEntityID : "ref:" + element.Value.m_lRefID;
                string signature = state != null ? state.m_eStatus.ToString() : element.Key.Name + string.Join(" ", element.Key.Attributes());
                yield return new KeyValuePair<string, Tuple<string, TPBXPhonebookDataEntryBase>>(key, Tuple.Create(signature, element.Value));
            }
        }

        /// <summary>
        /// All phonebook elements, each with the timestamp of its last change.
        /// </summary>
        public List<TPBXPhonebookDataEntryBase> PhonebookElements()
        {
            Refresh();
            List<TPBXPhonebookDataEntryBase> elements = new List<TPBXPhonebookDataEntryBase>();
            foreach (KeyValuePair<string, Tuple<string, TPBXPhonebookDataEntryBase>> element in Elements())
            {
                element.Value.Item2.m_lTimeStamp = m_Stamps[element.Key].Value;
                elements.Add(element.Value.Item2);
            }
            return elements;
        }

        public long[] DeletedSince(long timestamp)
        {
            return m_Deleted.Where(d => d.Value > timestamp).Select(d => d.Key).ToArray();
        }

        /// <summary>
        /// The id of the user whose login name and password match, else 0.
        /// </summary>
        public int Authenticate(string login, string password)
        {
            lock (this)
            {
                Refresh();
                XElement user = Data.Elements("user").FirstOrDefault(u => (string)u.Attribute("login") == login && (string)u.Attribute("password") == password);
                return user == null ? 0 : (int)user.Attribute("id");
            }
        }

        public XElement User(int userId)
        {
            Refresh();
            XElement user = Data.Elements("user").FirstOrDefault(u => (int)u.Attribute("id") == userId);
            if (user == null)
            {
                throw new ArgumentException("Unknown user " + userId);
            }
            return user;
        }

        public static bool Bool(XElement e, string name)
        {
            return (bool?)e.Attribute(name) ?? false;
        }

        public static DateTime Utc(XElement e)
        {
            return DateTime.Parse((string)e.Attribute("utc"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
        }

        public static DateTime Local(XElement e)
        {
            return DateTime.Parse((string)e.Attribute("local"), CultureInfo.InvariantCulture);
        }
    }
}
