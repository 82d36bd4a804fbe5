using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using WS_WorkerDriver;
using Xunit;

/// <summary>
/// WS_WorkerDriver.exe started under mono-service as the README starts it, with a card of the test's own on the reader stand-in
/// </summary>
public class RunningService : IDisposable
{
    public static readonly string ExeFolder = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
        "..", "..", "..", "..", "002_WSWorkerDriver", "bin", "Debug", "net48"));
    public readonly string CardFolder = Path.Combine(Path.GetTempPath(), "card-" + Guid.NewGuid().ToString("N"));
    public readonly string[] Fields = { "张三", "男", "汉", "19900101", "110101199001011234", "北京市东城区东长安街1号", "北京市公安局东城分局", "20200101", "20400101" };
    public readonly byte[] Photo = Guid.NewGuid().ToByteArray();
    readonly string lockFile = Path.Combine(ExeFolder, "service.lock");

    public RunningService()
    {
        PutCard();
        var start = new ProcessStartInfo("mono-service", "-l:service.lock -d:. WS_WorkerDriver.exe") { WorkingDirectory = ExeFolder, UseShellExecute = false };
        start.EnvironmentVariables["SDTAPI_CARD_DIR"] = CardFolder;
        start.EnvironmentVariables["LD_PRELOAD"] = Path.Combine(ExeFolder, "libkernel32.so");
        start.EnvironmentVariables["MONO_IOMAP"] = "all";
        Process.Start(start).WaitForExit();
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

    public static string TodaysKey()
    {
        return new Service_Driver().DesEncrypt("SHARED_SECRET_" + DateTime.Now.ToString("yyyyMMdd"));
    }

    public string Get(string passWord, WebClient client = null)
    {
        client = client ?? new WebClient();
        client.Encoding = Encoding.UTF8;
        return client.DownloadString("http://localhost:8731/ReadCard?passWord=" + Uri.EscapeDataString(passWord));
    }

    public void Dispose()
    {
        Process.Start("kill", File.ReadAllText(lockFile).Trim()).WaitForExit();
        for (int i = 0; i < 60 && File.Exists(lockFile); i++)
        {
            Thread.Sleep(500);
        }
        Directory.Delete(CardFolder, true);
        Assert.False(File.Exists(lockFile), "the service did not stop");
    }
}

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

        JObject card = JObject.Parse(service.Get(RunningService.TodaysKey(), client));

        Assert.Equal("http://counter.example", client.ResponseHeaders["Access-Control-Allow-Origin"]);
        Assert.True((bool)card["success"]);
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
            Assert.Equal("{\"success\":false, \"result\":\"密钥校验不通过！wrong\"}", service.Get("wrong"));

            File.Delete(Path.Combine(service.CardFolder, "card.txt"));
            Assert.Equal("{\"success\":false, \"result\":\"身份证认证失败，请重新放入身份证！\"}", service.Get(RunningService.TodaysKey()));

            Directory.Delete(service.CardFolder, true);
            Assert.Equal("{\"success\":false, \"result\":\"阅读设备未连接,请插入设备并安装设备驱动！\"}", service.Get(RunningService.TodaysKey()));
        }
        finally
        {
            service.PutCard();
        }
    }
}

public class InstallerTests
{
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
        Assert.Contains("OnAfterInstall", InstallUtil("WS_WorkerDriver.exe"));
        Assert.Contains("OnAfterUninstall", InstallUtil("/u WS_WorkerDriver.exe"));
    }
}
