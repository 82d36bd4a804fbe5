/*
 * Starts the service executable under mono-service once for the test class, with its configuration
 * rewritten to the fixture's own settings and its card files placed in a fresh temporary folder
 * that an environment variable points it to. The fixture then polls the HTTP endpoint until it
 * answers, and on disposal it kills the process and puts the shipped configuration back.
 * ServiceTests checks the JSON answer, the CORS header and each failure message. InstallerTests
 * runs installutil to install and then uninstall the service.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

/// <summary>
/// WS_WorkerDriver.exe started under mono-service as the README starts it, with a card of the test's own on the reader stand-in
/// and a key and allowed origins of the test's own in its settings
/// </summary>
public class RunningService : IDisposable
{
    /// <summary>
    /// Goes four levels up from the test output folder to the service's build output, which
    /// InstallerTests also uses as its working folder.
    /// </summary>
    public static readonly string ExeFolder = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
        "..", "..", "..", "..", "002_WSWorkerDriver", "bin", "Debug", "net48"));
    /// <summary>
    /// The GUID gives each fixture its own card folder, so separate runs never read each other's
    /// files.
    /// </summary>
    public readonly string CardFolder = Path.Combine(Path.GetTempPath(), "card-" + Guid.NewGuid().ToString("N"));
    public readonly string[] Fields = { "张三", "男", "汉", "19900101", "110101199001011234", "北京市东城区东长安街1号", "北京市公安局东城分局", "20200101", "20400101" };
    /// <summary>
    /// Random bytes, so a matching image in the answer can only have come from this photo file.
    /// </summary>
    public readonly byte[] Photo = Guid.NewGuid().ToByteArray();
    public readonly Dictionary<string, string> Settings = new Dictionary<string, string>
    {
        ["PassWordSecret"] = Guid.NewGuid().ToString("N"), ["DesKey"] = Guid.NewGuid().ToString("N").Substring(0, 8),
        ["AllowedOrigins"] = "http://office.example,http://counter.example"
    };
    readonly string lockFile = Path.Combine(ExeFolder, "service.lock");
    readonly string configFile = Path.Combine(ExeFolder, "WS_WorkerDriver.exe.config");
    readonly string shippedConfig;

    public RunningService()
    {
        PutCard();
        // The original text is kept so Dispose can write it back unchanged.
        shippedConfig = File.ReadAllText(configFile);
        XDocument config = XDocument.Parse(shippedConfig);
        foreach (XElement setting in config.Root.Element("appSettings").Elements("add"))
        {
            setting.SetAttributeValue("value", Settings[(string)setting.Attribute("key")]);
        }
        config.Save(configFile);
        var start = new ProcessStartInfo("mono-service", "-l:service.lock -d:. WS_WorkerDriver.exe") { WorkingDirectory = ExeFolder, UseShellExecute = false };
        start.EnvironmentVariables["SDTAPI_CARD_DIR"] = CardFolder;
        start.EnvironmentVariables["LD_PRELOAD"] = Path.Combine(ExeFolder, "libkernel32.so");
        start.EnvironmentVariables["MONO_IOMAP"] = "all";
        // This waits only for the mono-service launcher, which exits once the daemon has started,
        // so readiness is checked separately below.
        Process.Start(start).WaitForExit();
        // Up to 60 tries, 500 ms apart, for about 30 seconds. Any answer, even a key rejection for
        // "none", means the service is listening, while a WebException means it is not yet.
        for (int i = 0; i < 60; i++)
        {
            try { Get("none"); return; }
            catch (WebException) { Thread.Sleep(500); }
        }
    }

    public void PutCard()
    {
        Directory.CreateDirectory(CardFolder);
        File.WriteAllLines(Path.Combine(CardFolder, "card.txt"), Fields);
        File.WriteAllBytes(Path.Combine(CardFolder, "photo.bmp"), Photo);
    }

    /// <summary>
    /// The day's key as a client computes it from the service's settings
    /// </summary>
    public string TodaysKey()
    {
        // Computes the secret plus today's local date as yyyyMMdd, encrypts it with DES in the
        // provider's default mode and padding, Base64-encodes it, then turns every '+' into 'A'.
        byte[] iv = { 0x12, 0x34, 0x56, 0x78, 0x90, 0xAB, 0xCD, 0xEF };
        byte[] day = Encoding.UTF8.GetBytes(Settings["PassWordSecret"] + DateTime.Now.ToString("yyyyMMdd"));
        using (var des = new DESCryptoServiceProvider())
        using (ICryptoTransform encryptor = des.CreateEncryptor(Encoding.UTF8.GetBytes(Settings["DesKey"]), iv))
        {
            return Convert.ToBase64String(encryptor.TransformFinalBlock(day, 0, day.Length)).Replace("+", "A");
        }
    }

    /// <summary>
    /// A caller may pass its own client to set an Origin header and read the response headers
    /// afterwards; escaping keeps Base64 '/' and '=' intact in the query.
    /// </summary>
    public string Get(string passWord, WebClient client = null)
    {
        client = client ?? new WebClient();
        client.Encoding = Encoding.UTF8;
        return client.DownloadString("http://localhost:8731/ReadCard?passWord=" + Uri.EscapeDataString(passWord));
    }

    public void Dispose()
    {
        // mono-service writes the daemon's PID to the lock file; the loop then waits up to 30
        // seconds for the file to disappear, which shows the service has stopped.
        Process.Start("kill", File.ReadAllText(lockFile).Trim()).WaitForExit();
        for (int i = 0; i < 60 && File.Exists(lockFile); i++)
        {
            Thread.Sleep(500);
        }
        // Cleanup runs before the assert, so the config is restored even when the stop fails.
        Directory.Delete(CardFolder, true);
        File.WriteAllText(configFile, shippedConfig);
        Assert.False(File.Exists(lockFile), "the service did not stop");
    }
}

/// <summary>
/// xUnit shares one RunningService, and so one service process, among all tests of this class.
/// </summary>
public class ServiceTests : IClassFixture<RunningService>
{
    readonly RunningService service;

    public ServiceTests(RunningService service)
    {
        this.service = service;
    }

    [Fact]
    public void ReadCard_AnswersTheCardOnTheReader()
    {
        var client = new WebClient();
        client.Headers["Origin"] = "http://counter.example";

        var otherSite = new WebClient();
        otherSite.Headers["Origin"] = "http://other.example";

        // Both calls carry a valid key and differ only in Origin; only the listed origin should
        // get the header echoed back.
        JObject card = JObject.Parse(service.Get(service.TodaysKey(), client));
        service.Get(service.TodaysKey(), otherSite);

        Assert.Equal("http://counter.example", client.ResponseHeaders["Access-Control-Allow-Origin"]);
        Assert.Null(otherSite.ResponseHeaders["Access-Control-Allow-Origin"]);
        Assert.True((bool)card["success"]);
        // The order matches the line order PutCard writes to card.txt.
        string[] names = { "Name", "Gender", "Folk", "BirthDay", "Code", "Address", "Agency", "ExpireStart", "ExpireEnd" };
        for (int i = 0; i < names.Length; i++)
        {
            Assert.Equal(service.Fields[i], (string)card[names[i]]);
        }
        Assert.Equal(Convert.ToBase64String(service.Photo), (string)card["image"]);
    }

    [Fact]
    public void ReadCard_AnswersEachFailureWithItsMessage()
    {
        try
        {
            // Whole raw strings are compared, spacing included. Each step removes more: a wrong
            // key, then the card file alone, then the whole folder, each giving its own message.
            Assert.Equal("{\"success\":false, \"result\":\"密钥校验不通过！wrong\"}", service.Get("wrong"));

            File.Delete(Path.Combine(service.CardFolder, "card.txt"));
            Assert.Equal("{\"success\":false, \"result\":\"身份证认证失败，请重新放入身份证！\"}", service.Get(service.TodaysKey()));

            Directory.Delete(service.CardFolder, true);
            Assert.Equal("{\"success\":false, \"result\":\"阅读设备未连接,请插入设备并安装设备驱动！\"}", service.Get(service.TodaysKey()));
        }
        finally
        {
            // Restores the card in any case, so the other test on the shared fixture still finds
            // it, whatever order the tests run in.
            service.PutCard();
        }
    }
}

public class InstallerTests
{
    /// <summary>
    /// Runs installutil under mono from the service folder, fails the test on a nonzero exit code,
    /// and returns stdout so the installer's event names can be checked.
    /// </summary>
    static string InstallUtil(string args)
    {
        var run = new ProcessStartInfo("mono", "/usr/lib/mono/4.5/installutil.exe " + args)
        {
            WorkingDirectory = RunningService.ExeFolder, UseShellExecute = false, RedirectStandardOutput = true
        };
        using (Process process = Process.Start(run))
        {
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
            return output;
        }
    }

    [Fact]
    public void InstallUtil_InstallsAndUninstallsTheService()
    {
        // Uninstalling in the same test leaves no service registered on the machine afterwards.
        Assert.Contains("OnAfterInstall", InstallUtil("WS_WorkerDriver.exe"));
        Assert.Contains("OnAfterUninstall", InstallUtil("/u WS_WorkerDriver.exe"));
    }
}
