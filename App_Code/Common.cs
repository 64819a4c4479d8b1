using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Net;
using SWConfigDataSharedLib.Tracing;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using SWConfigDataSharedLib;

/// <summary>
/// Module (Methoden), die in mind. 2 Projekten des Webserver Setups benoetigt werden und daher zentral bereitgestellt werden.
/// </summary>
static public class Common
{

    /// <summary>
    ///  Loggen aller Informationen
    /// </summary>
    static STraceInfo ms_cLog = new STraceInfo(new TraceSwitch("Common", "Common Methods", "2"), typeof(Common));

    /// <summary>
    /// Systemkey für Verschlüsselung
    /// </summary>
    static string ms_Sys = "<SYSTEM_KEY_PLACEHOLDER>";
    

    /// <summary>
    /// Löst einen Hostnamen in eine IP-Adresse auf
    /// </summary>
    /// <param name="hostName">Zu aufzulösener Hostname</param>
    /// <returns>IP-Adresse</returns>
    static public IPAddress ResolveDNSName(String hostName)
    {
        // Null or empty names return null without a lookup.
        if (hostName == null || hostName == "")
        {
            return null;
        }

        try
        {
            // Takes the first address in resolver order, which may be IPv4 or IPv6. An empty
            // result throws inside the try and also returns null.
            System.Net.IPAddress ipAddr = System.Net.Dns.GetHostAddresses(hostName)[0];
            return ipAddr;
        }
        catch (Exception ex)
        {
            ms_cLog.TraceException(ex, true);
            ms_cLog.TraceError("ResolveDNSName", "Name resolution for host '" + hostName + "' failed!");
        }
        return null;
    }

    /// <summary>
    /// Prüft ob ein string eine Zahl ist.
    /// </summary>
    /// <param name="stringValue">Der zu prüfende string.</param>
    /// <returns>Bool</returns>
    static public Boolean IsNumeric(String stringValue)
    {
        double Result;

        // NumberStyles.Integer allows surrounding white space and a leading sign, but no decimal
        // point or group separator. " -42 " is numeric; "1.5" and "1,000" are not. Parsing into
        // double also accepts digit strings too long for any integer type.
        return !String.IsNullOrEmpty(stringValue) && double.TryParse(stringValue, System.Globalization.NumberStyles.Integer, CultureInfo.CurrentCulture, out Result);
    }


    /// <summary>
    /// Prüft ob ein string eine Zahl mit dazugehörigem Zahlenstil ist.
    /// </summary>
    /// <param name="stringValue">Der zu prüfende string.</param>
    /// <param name="numberStyle">Der zu prüfende Zahlenstil</param>
    /// <returns>Bool</returns>
    static public Boolean IsNumeric(String stringValue, System.Globalization.NumberStyles numberStyle)
    {
        double Result;

        return !String.IsNullOrEmpty(stringValue) && double.TryParse(stringValue, numberStyle, CultureInfo.CurrentCulture, out Result);
    }


    /// <summary>
    /// Prüft ob ein String eine Zahl oder SIP Uri enthält.
    /// </summary>
    /// <param name="stringValue">Der zu prüfende string.</param>
    /// <returns>Bool</returns>
    static public Boolean IsNumberOrSipUri(String stringValue)
    {
        if (!String.IsNullOrEmpty(stringValue))
        {
            // Any string containing "@" counts as a SIP URI; nothing else about its form is
            // checked.
            if (IsNumeric(stringValue) || stringValue.Contains("@"))
            {
                return true;
            }
        }

        return false;
    }


    /// <summary>
    /// Liefert, ob das OS 64bit ist oder nicht
    /// </summary>
    /// <returns>Bool</returns>
    static public Boolean Is64BitOS()
    {

        // IntPtr.Size is the pointer size of the running process, so this is true only for a
        // 64-bit process.
        if (IntPtr.Size == 8)
        {
            return true;
        }

        return false;

    }


    /// <summary>
    /// Liefert eine Collection die alle Zahlen im Format xxx[.xx]x enthält
    /// </summary>
    /// <param name="stringValue">Zu durchsuchender String</param>
    /// <returns>MatchCollection</returns>
    static public MatchCollection GetNumbersFromString(String stringValue)
    {
        // Matches "12", "12.", "12.5" and ".5". In "v1.25 and .5" the matches are "1.25" and ".5".
        // A null input throws.
        String szPattern = @"(\d+\.?\d*|\.\d+)";
        MatchCollection mCollection = Regex.Matches(stringValue, szPattern);

        return mCollection;
    }


    /// <summary>
    /// Berechnet den UNIX-Zeitstempel
    /// </summary>
    /// <param name="timestamp">Zeitstempel, für den der Unix-Zeitstempel berechnet werden soll</param>
    /// <returns>UNIX-Zeit</returns>
    static public int GetUnixTimestamp(DateTime timestamp)
    {
        // The epoch string reads as the same day in month-first and day-first cultures. The
        // timestamp's kind is not converted, so the result counts seconds in whatever time zone
        // the timestamp is in.
        TimeSpan ts = new TimeSpan(DateTime.Parse("1/1/1970").Ticks);
        DateTime diff = timestamp.Subtract(ts);
        // Ten seconds after the epoch gives 10. Earlier timestamps make Subtract throw. Results
        // beyond int.MaxValue seconds do not fit the int cast.
        int sec = (int)(diff.Ticks / TimeSpan.TicksPerSecond);

        return sec;
    }


    /// <summary>
    /// Liefert den derzeit zugewiesenen RAM inkl. Auslagerungsdatei.
    /// </summary>
    /// <returns>Speicherplatz</returns>
    static public String GetWorkingSet()
    {
        long kbytes;

        // Integer division truncates: 3,500,000 bytes give "3417KB / 3MB". WorkingSet is read
        // twice, so the two figures may come from different moments.
        kbytes = Environment.WorkingSet / 1024;
        return kbytes + "KB / " + Environment.WorkingSet / 1048576 + "MB";

    }


    /// <summary>
    /// Extensions verschlüsseln mit Systemkey.
    /// </summary>
    /// <param name="clearText">Zu verschlüsselnder Text.</param>
    /// <returns>verschlüsselter Textstring</returns>
    static public String EncryptString(String clearText)
    {
        // UTF-16 bytes; DecryptString decodes with the same encoding.
        byte[] bytes = Encoding.Unicode.GetBytes(clearText);
        // Key and IV come from one derivation: the first 32 bytes, then the next 16. Decryption
        // must request the same sizes in the same order, with the same password and salt. Because
        // the IV is derived rather than random, equal text and password always give equal output.
        System.Security.Cryptography.PasswordDeriveBytes pass = new System.Security.Cryptography.PasswordDeriveBytes(ms_Sys, new byte[] { 0x00, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x0A, 0x0B, 0x0C });
        byte[] encrypted = EncryptString(bytes, pass.GetBytes(32), pass.GetBytes(16));
        return Convert.ToBase64String(encrypted);
    }


    /// <summary>
    /// Extensions verschlüsseln.
    /// </summary>
    /// <param name="clearText">Zu verschlüsselnder Text.</param>
    /// <param name="password">Passwort für Verschlüsselungsvorgang.</param>
    /// <returns>verschlüsselter Textstring</returns>
    static public String EncryptString(String clearText, String password)
    {
        byte[] bytes = Encoding.Unicode.GetBytes(clearText);
        System.Security.Cryptography.PasswordDeriveBytes pass = new System.Security.Cryptography.PasswordDeriveBytes(password, new byte[] { 0x00, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x0A, 0x0B, 0x0C });
        byte[] encrypted = EncryptString(bytes, pass.GetBytes(32), pass.GetBytes(16));
        return Convert.ToBase64String(encrypted);
    }


    /// <summary>
    /// byte[]'s verschlüsseln.
    /// </summary>
    /// <param name="clearText">Zu verschlüsselnde Daten.</param>
    /// <param name="key">Schlüssel für Verschlüsselungsvorgang, muss die Größe von 256 bit haben (32x byte).</param>
    /// <param name="iv">Vektor für Verschlüsselungsvorgang, muss die Größe von 128 bit haben (16x byte)</param>
    /// <returns>verschlüsselte Daten</returns>
    static private byte[] EncryptString(byte[] clearText, byte[] key, byte[] iv)
    {
        MemoryStream ms = new MemoryStream();
        // Default Rijndael settings apply: 128-bit block, CBC and PKCS7 padding. Output is padded
        // to whole blocks. Five characters are 10 bytes, which encrypt to 16 bytes and then 24
        // Base64 characters.
        System.Security.Cryptography.Rijndael alg = System.Security.Cryptography.Rijndael.Create();
        alg.Key = key;
        alg.IV = iv;
        System.Security.Cryptography.CryptoStream cs = new System.Security.Cryptography.CryptoStream(ms, alg.CreateEncryptor(), System.Security.Cryptography.CryptoStreamMode.Write);
        cs.Write(clearText, 0, clearText.Length);
        // Closing flushes the final padded block, so ToArray must come after it; ToArray still
        // works on the closed MemoryStream.
        cs.Close();
        byte[] encryptedData = ms.ToArray();
        return encryptedData;
    }


    /// <summary>
    /// Extension entschlüsseln mit Systemkey.
    /// </summary>
    /// <param name="cipherText">Zu entschlüsselnde Extension.</param>
    /// <returns>entschlüsselter Extension-String</returns>
    static public String DecryptString(String cipherText)
    {
        // Malformed Base64 throws FormatException. A wrong password or altered data usually throws
        // CryptographicException when the padding is checked at Close.
        byte[] cipherMsg = Convert.FromBase64String(cipherText);
        PasswordDeriveBytes pass = new PasswordDeriveBytes(ms_Sys, new byte[] { 0x00, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x0A, 0x0B, 0x0C });
        byte[] decryptedMessage = DecryptString(cipherMsg, pass.GetBytes(32), pass.GetBytes(16));
        return Encoding.Unicode.GetString(decryptedMessage);
    }


    /// <summary>
    /// Extension entschlüsseln.
    /// </summary>
    /// <param name="cipherText">Zu entschlüsselnde Extension.</param>
    /// <param name="password">Passwort für Entschlüsselungsvorgang.</param>
    /// <returns>entschlüsselter Extension-String</returns>
    static public String DecryptString(String cipherText, String password)
    {
        byte[] cipherMsg = Convert.FromBase64String(cipherText);
        PasswordDeriveBytes pass = new PasswordDeriveBytes(password, new byte[] { 0x00, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x0A, 0x0B, 0x0C });
        byte[] decryptedMessage = DecryptString(cipherMsg, pass.GetBytes(32), pass.GetBytes(16));
        return Encoding.Unicode.GetString(decryptedMessage);
    }


    /// <summary>
    /// byte[]'s entschlüsseln.
    /// </summary>
    /// <param name="cipherData">Zu entschlüsselnde Daten.</param>
    /// <param name="key">Schlüssel für Entschlüsselungsvorgang, muss die Größe von 256 bit haben (32x byte).</param>
    /// <param name="iv">Vektor für Entschlüsselungsvorgang, muss die Größe von 128 bit haben (16x byte)</param>
    /// <returns>entschlüsselte Daten</returns>
    static private byte[] DecryptString(byte[] cipherData, byte[] key, byte[] iv)
    {
        MemoryStream ms = new MemoryStream();
        System.Security.Cryptography.Rijndael alg = System.Security.Cryptography.Rijndael.Create();
        alg.Key = key;
        alg.IV = iv;
        System.Security.Cryptography.CryptoStream cs = new System.Security.Cryptography.CryptoStream(ms, alg.CreateDecryptor(), System.Security.Cryptography.CryptoStreamMode.Write);
        cs.Write(cipherData, 0, cipherData.Length);
        cs.Close();
        byte[] decryptedData = ms.ToArray();
        return decryptedData;
    }


    /// <summary>
    /// Alle Filterstrings in der Datenbank im Namen finden und aus dem Namen löschen.
    /// </summary>
    /// <param name="s_Name">Name, der von Filterstrings bereinigt werden soll</param>
    /// <returns>Von Filterstrings bereinigten Namen</returns>
    static public String applyNameFilter(String s_Name)
    {

        // Every occurrence of each filter value is removed, in row order, so one removal can join
        // text into a match for a later filter. A null name throws.
        foreach (Settings.FiltersRow row in DataCollector.ms_Config.Settings.Filters.Rows)
        {
            if (s_Name.Contains(row.Value))
            {
                s_Name = s_Name.Replace(row.Value, "");
            }
        }

        return s_Name;
    }
}
