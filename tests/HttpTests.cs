using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using Xunit;

/// <summary>
/// The service started with the start script on free 127.0.0.1 ports, for a web root of its own:
/// the web/ files, a test config and a copy of the sample PBX data; login 1 names a missing data file.
/// </summary>
public class ServiceFixture : IDisposable
{
    public string WebRoot;
    public string BaseUrl;
    private Process m_Start;

    private static int FreePort()
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public ServiceFixture()
    {
        WebRoot = TestSetup.NewDir();
        string web = Path.Combine(TestSetup.RepoRoot, "web");
        foreach (string file in new[] { "DataCollector.svc", "web.config", "PrecompiledApp.config" })
        {
            File.Copy(Path.Combine(web, file), Path.Combine(WebRoot, file));
        }
        Directory.CreateDirectory(Path.Combine(WebRoot, "bin"));
        foreach (string file in Directory.GetFiles(Path.Combine(web, "bin")))
        {
            File.Copy(file, Path.Combine(WebRoot, "bin", Path.GetFileName(file)));
        }
        TestSetup.WriteConfig(WebRoot, "pbx.xml", "missing.xml");

        int port = FreePort();
        BaseUrl = "http://127.0.0.1:" + port + "/DataCollector.svc/";
        ProcessStartInfo info = new ProcessStartInfo("bash", Path.Combine(TestSetup.RepoRoot, "start"));
        info.UseShellExecute = false;
        info.EnvironmentVariables["WEBROOT"] = WebRoot;
        info.EnvironmentVariables["PORT"] = port.ToString();
        info.EnvironmentVariables["FCGI_PORT"] = FreePort().ToString();
        m_Start = Process.Start(info);
        TestSetup.WaitFor(() => Get(new Client(), "GetServerList").Status == 200, 60);
        TestSetup.WaitFor(() => Log().Contains("DataWorker Init complete") && Log().Contains("DataWorker Init failed"));
    }

    public void Dispose()
    {
        Process.Start("kill", m_Start.Id.ToString()).WaitForExit();
        m_Start.WaitForExit(20000);
        Directory.Delete(WebRoot, true);
    }

    public class Client
    {
        public HttpClient Http = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() });
    }

    public class Answer
    {
        public int Status;
        public string Body;
    }

    public Answer Get(Client client, string path)
    {
        try
        {
            HttpResponseMessage response = client.Http.GetAsync(BaseUrl + path).Result;
            return new Answer { Status = (int)response.StatusCode, Body = response.Content.ReadAsStringAsync().Result };
        }
        catch (AggregateException)
        {
            return new Answer { Status = 0 };
        }
    }

    public string Log()
    {
        using (FileStream stream = new FileStream(Path.Combine(WebRoot, "datacollector.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
            return new StreamReader(stream).ReadToEnd();
        }
    }
}

public class HttpTests : IClassFixture<ServiceFixture>
{
    private ServiceFixture m_Service;

    public HttpTests(ServiceFixture service)
    {
        m_Service = service;
    }

    private int Login(string username, string password, string serverId)
    {
        ServiceFixture.Client client = new ServiceFixture.Client();
        Assert.Equal(200, m_Service.Get(client, "GetNonce").Status);
        return m_Service.Get(client, "Login?u=" + username + "&p=" + password + "&s=" + serverId).Status;
    }

    [Fact]
    public void GetServerList_AnswersTheConfiguredServers()
    {
        ServiceFixture.Answer answer = m_Service.Get(new ServiceFixture.Client(), "GetServerList");
        Assert.Equal(200, answer.Status);
        Assert.Contains("\"MemNumber\":\"200\",\"Name\":\"PBX 0\"", answer.Body);
        Assert.Contains("\"MemNumber\":\"201\",\"Name\":\"PBX 1\"", answer.Body);
    }

    [Fact]
    public void GetNonce_IsKeptByTheSessionForOneLoginAttempt()
    {
        ServiceFixture.Client client = new ServiceFixture.Client();
        Assert.Equal(400, m_Service.Get(client, "Login?u=anna.meier&p=wrong&s=0").Status);
        ServiceFixture.Answer nonce = m_Service.Get(client, "GetNonce");
        Assert.Matches("^\"[A-Za-z0-9+\\\\/=]{24,}\"$", nonce.Body);
        Assert.NotEqual(nonce.Body, m_Service.Get(new ServiceFixture.Client(), "GetNonce").Body);
        Assert.Equal(403, m_Service.Get(client, "Login?u=anna.meier&p=wrong&s=0").Status);
        Assert.Equal(400, m_Service.Get(client, "Login?u=anna.meier&p=wrong&s=0").Status);
    }

    [Theory]
    [InlineData("", "anna123", "0", 400)]
    [InlineData("anna.meier", "", "0", 400)]
    [InlineData("anna.meier", "anna123", "x", 400)]
    [InlineData("admin", "secret", "1", 500)]
    [InlineData("anna.meier", "wrong", "0", 403)]
    [InlineData("bernd", "bernd123", "0", 403)]
    [InlineData("chrisxyyyxtablet", "chris123", "0", 401)]
    [InlineData("anna.meier", "anna123", "0", 401)]
    public void Login_AnswersEachBranch(string username, string password, string serverId, int status)
    {
        Assert.Equal(status, Login(username, password, serverId));
    }

    [Fact]
    public void Logout_Answers200()
    {
        ServiceFixture.Client client = new ServiceFixture.Client();
        Assert.Equal(200, m_Service.Get(client, "Logout").Status);
        Assert.Equal(401, m_Service.Get(client, "GetForwardings").Status);
    }

    [Fact]
    public void OperationsAfterLogin_Answer401WithoutOne()
    {
        ServiceFixture.Client client = new ServiceFixture.Client();
        foreach (string path in new[] { "GetCurrentUserData", "GetPictureList", "GetForwardings", "GetPersonalPhonebook", "GetCallerList?t=0", "GetRedialList?t=0",
            "SetBusyFwd?d=201&e=true", "SetNoReplyFwd?d=201&t=20&e=true", "SetUnconFwd?d=voicemail&e=true", "ClearCallerList", "ClearRedialList" })
        {
            Assert.Equal(path + " 401", path + " " + m_Service.Get(client, path).Status);
        }
        TestSetup.WaitFor(() => m_Service.Get(client, "GetPBXPhonebook?c=0").Status != 503);
        Assert.Equal(401, m_Service.Get(client, "GetPBXPhonebook?c=0").Status);
    }

    [Fact]
    public void Start_TracesConfigMachineAndPhonebook()
    {
        TestSetup.WaitFor(() => m_Service.Log().Contains("Checksum generated"));
        string log = m_Service.Log();
        Assert.Contains("UseFiltersForCallerLists: True", log);
        Assert.Contains("Machine Name: ", log);
        Assert.Contains("Init completed", log);
    }
}
