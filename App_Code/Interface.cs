using System;
using System.Collections.Generic;
using System.Web;
using System.ServiceModel;
using System.ServiceModel.Web;

/// <summary>
/// Interface of IPPBX DataCollector
/// </summary>
[ServiceContract(SessionMode = SessionMode.NotAllowed)]
public interface IDataCollector
{

    /// <summary>
    /// The contract forbids WCF sessions, so each call stands alone at the channel level. Any state
    /// linking Login to later calls is not carried by a WCF session. Every operation is a GET that
    /// returns JSON.
    /// </summary>
    [OperationContract]
    [WebInvoke(Method = "GET", ResponseFormat = WebMessageFormat.Json)]
    IpPbxServer GetServerList();

    /// <summary>
    /// Liefert den Nonce für den gesamten Login-Vorgang
    /// </summary>
    /// <returns>base64 Nonce</returns>
    [OperationContract]
    [WebInvoke(Method = "GET", ResponseFormat = WebMessageFormat.Json)]
    String GetNonce();

    /// <summary>
    /// Eigentlicher Anmeldevorgang mit Benutzername und Passwort. Gibt true zurück bei Erfolg und false, wenn etwas fehlgeschlagen ist.
    /// </summary>
    [OperationContract]
    [WebInvoke(Method = "GET", ResponseFormat = WebMessageFormat.Json,
    UriTemplate = "Login?u={username}&p={password}&s={serverId}")]
    Boolean Login(String username, String password, String serverId);

    /// <summary>
    /// Melde den Benutzer ab (Session beenden), sodass er andere Webseiten im Netzwerk aufrufen kann.
    /// </summary>
    [OperationContract]
    [WebInvoke(Method = "GET", ResponseFormat = WebMessageFormat.Json)]
    void Logout();

    /// <summary>
    /// Operations without a UriTemplate are reached by their method name and take no parameters.
    /// Only the templated ones bind query keys such as u, p, s, c, t, d and e, and clients depend
    /// on these exact keys.
    /// </summary>
    [OperationContract]
    [WebInvoke(Method = "GET", ResponseFormat = WebMessageFormat.Json)]
    UserData GetCurrentUserData();

    [OperationContract]
    [WebInvoke(Method = "GET", ResponseFormat = WebMessageFormat.Json)]
    List<String> GetPictureList();

    /// <summary>
    /// Liefert die Umleitungen und Anrufweiterschaltungseinstellungen des angemeldeten Benutzers.
    /// </summary>
    /// <returns>Umleitungen und Anrufweiterschaltungseinstellungen des angemeldeten Benutzers.</returns>
    [OperationContract]
    [WebInvoke(Method = "GET", ResponseFormat = WebMessageFormat.Json)]
    Forwardings GetForwardings();

    /// <summary>
    /// The checksum arrives as the query value c and is passed on as a string. If the key is
    /// absent, the parameter is null.
    /// </summary>
    [OperationContract]
    [WebInvoke(Method = "GET", ResponseFormat = WebMessageFormat.Json,
    UriTemplate = "GetPBXPhonebook?c={checksum}")]
    PBXPhonebook GetPBXPhonebook(String checksum);

    /// <summary>
    /// Liefert die Einträge des persönlichen Telefonbuchs des angemeldeten Benutzers.
    /// </summary>
    /// <returns>Verpacktes Telefonebuch</returns>
    [OperationContract]
    [WebInvoke(Method = "GET", ResponseFormat = WebMessageFormat.Json)]
    PersonalPhonebook GetPersonalPhonebook();

    /// <summary>
    /// Liefert die Einträge der Anruferliste abzüglich Einträge, die älter als der angegebene Zeitstempel sind. Datum ist UTC.
    /// </summary>
    /// <param name="timestamp">Minimaler Zeitstempel. Unix-Zeitstempel mit letzten 3 Ziffern abgeschnitten</param>
    /// <returns>CallerList</returns>
    [OperationContract]
    [WebInvoke(Method = "GET", ResponseFormat = WebMessageFormat.Json,
    UriTemplate = "GetCallerList?t={timestamp}")]
    CallerList GetCallerList(String timestamp);

    /// <summary>
    /// Liefert die Einträge der Wahlwiederholungsliste abzüglich Einträge, die älter als der angegebene Zeitstempel sind. Datum ist UTC.
    /// </summary>
    /// <param name="timestamp">Minimaler Zeitstempel</param>
    /// <returns>RedialList</returns>
    [OperationContract]
    [WebInvoke(Method = "GET", ResponseFormat = WebMessageFormat.Json,
    UriTemplate = "GetRedialList?t={timestamp}")]
    RedialList GetRedialList(String timestamp);

    /// <summary>
    /// Setzt die Anrufweiterschaltung bei besetzt.
    /// </summary>
    /// <param name="destinationNumber">Rufnummer an welche der Anruf weitergeschaltet werden soll.</param>
    /// <param name="isEnabled">Einstellung der Anrufweiterschaltung, aktiv oder inaktiv.</param>
    /// <returns>bool</returns>
    [OperationContract]
    [WebInvoke(Method = "GET", ResponseFormat = WebMessageFormat.Json,
    UriTemplate = "SetBusyFwd?d={destinationNumber}&e={isEnabled}")]
    Boolean SetBusyFwd(String destinationNumber, bool isEnabled);

    /// <summary>
    /// Setzt die Anrufweiterschaltung bei Nichtmelden.
    /// </summary>
    /// <param name="destinationNumber">Rufnummer an welche der Anruf weitergeschaltet werden soll.</param>
    /// <param name="waitTime">Zeit, wie lange nicht geantwortet wird, wird an die andere Nummer weitergeleitet</param>
    /// <param name="isEnabled">Einstellung der Anrufweiterschaltung, aktiv oder inaktiv.</param>
    /// <returns>bool</returns>
    [OperationContract]
    [WebInvoke(Method = "GET", ResponseFormat = WebMessageFormat.Json,
     UriTemplate = "SetNoReplyFwd?d={destinationNumber}&t={waitTime}&e={isEnabled}")]
    Boolean SetNoReplyFwd(String destinationNumber, String waitTime, bool isEnabled);

    /// <summary>
    /// Setzt die unbedingte Anrufweiterschaltung.
    /// </summary>
    /// <param name="destinationNumber">Rufnummer an welche der Anruf weitergeschaltet werden soll.</param>
    /// <param name="isEnabled">Einstellung der Anrufweiterschaltung, aktiv oder inaktiv.</param>
    /// <returns>bool</returns>
    [OperationContract]
    [WebInvoke(Method = "GET", ResponseFormat = WebMessageFormat.Json,
     UriTemplate = "SetUnconFwd?d={destinationNumber}&e={isEnabled}")]
    Boolean SetUnconditionalFwd(String destinationNumber, bool isEnabled);

    /// <summary>
    /// Clearing is exposed as a GET like every other operation. The Boolean result is the only
    /// signal of success.
    /// </summary>
    [OperationContract]
    [WebInvoke(Method = "GET", ResponseFormat = WebMessageFormat.Json)]
    Boolean ClearCallerList();

    /// <summary>
    /// Behaves like ClearCallerList, but for the redial list.
    /// </summary>
    [OperationContract]
    [WebInvoke(Method = "GET", ResponseFormat = WebMessageFormat.Json)]
    Boolean ClearRedialList();
}
