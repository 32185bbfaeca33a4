using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using DorroRo;
using Xunit;

// The tests of DorroRo.Service1, run in this process: controls reach the handler that it registers through `sc PID`.
public class ServiceTests
{
    static readonly string Pid = Process.GetCurrentProcess().Id.ToString();
    const string Settings = @"SOFTWARE\BRIVERIA\DorroRo";

    class TestService : Service1
    {
        public void Start() { OnStart(new string[0]); }
        public void End() { OnStop(); }
    }

    public ServiceTests()
    {
        Machine.Reset(true);
    }

    static void Run(Action job)
    {
        TestService service = new TestService();
        try
        {
            service.Start();
            job();
        }
        finally
        {
            service.End();
        }
    }

    [Fact]
    public void Start_AppliesMode3OnAC_Mode1OnBattery()
    {
        Run(() => Machine.WaitForOffsets("100/200"));
        Machine.Sc("battery");
        Run(() => Machine.WaitForOffsets("25/50"));
    }

    [Fact]
    public void CustomCodes_AreIgnoredUntil0xFFTurnsOCOn()
    {
        object old = Machine.SetValue(Settings, "EnableOC", 0);
        try
        {
            Run(() =>
            {
                Machine.Sc("control", Pid, "163");
                Thread.Sleep(1500);
                Assert.Equal("none", Machine.Offsets());
                Machine.Sc("control", Pid, "0xFF");
                Machine.WaitForOffsets("100/200");
                Machine.Sc("control", Pid, "161");
                Assert.Equal("25/50", Machine.Offsets());
                Machine.Sc("control", Pid, "177");
                Assert.Equal("0/0", Machine.Offsets());
                Machine.Sc("control", Pid, "163");
                Assert.Equal("100/200", Machine.Offsets());
            });
        }
        finally
        {
            Machine.SetValue(Settings, "EnableOC", old);
        }
    }

    [Fact]
    public void PowerSourceChange_ReappliesOffsets()
    {
        Run(() =>
        {
            Machine.WaitForOffsets("100/200");
            Machine.Sc("battery", Pid);
            Machine.WaitForOffsets("25/50");
            Machine.Sc("resume", Pid);
            Machine.Sc("ac", Pid);
            Machine.WaitForOffsets("100/200");
        });
    }

    [Fact]
    public void DeviceEvents_ReapplyOffsets()
    {
        Run(() =>
        {
            Machine.WaitForOffsets("100/200");
            Machine.Sc("control", Pid, "177");
            Machine.Sc("arrival", Pid, "{1CA05180-A699-450A-9A0C-DE4FBE3DDD89}", "PCI#VEN_10DE&DEV_2520#4&1");
            Machine.WaitForOffsets("100/200");
            Machine.Sc("control", Pid, "177");
            Machine.Sc("removal", Pid, "{5B45201D-F2F2-4F3B-85BB-30FF1F953599}", "DISPLAY#1");
            Machine.WaitForOffsets("100/200");
            Machine.Sc("control", Pid, "177");
            Machine.Sc("arrival", Pid, "{1CA05180-A699-450A-9A0C-DE4FBE3DDD89}", "PCI#VEN_8086&DEV_9BC4#3&1");
            Thread.Sleep(1500);
            Assert.Equal("0/0", Machine.Offsets());
        });
    }

    [Fact]
    public void ShutdownAndStop_ResetOffsets()
    {
        Run(() =>
        {
            Machine.WaitForOffsets("100/200");
            Machine.Sc("control", Pid, "5");
            Assert.Equal("0/0", Machine.Offsets());
            Machine.Sc("control", Pid, "163");
            Assert.Equal("100/200", Machine.Offsets());
        });
        Assert.Equal("0/0", Machine.Offsets());
    }

    [Fact]
    public void EnabledLog_GetsTheLinesOfEachMethod()
    {
        string folder = Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().Modules[0].FileName), "Log");
        string[] before = Directory.Exists(folder) ? Directory.GetFiles(folder) : new string[0];
        object old = Machine.SetValue(Settings, "IsEnableLog", 1);
        try
        {
            Run(() => Machine.WaitForOffsets("100/200"));
            string log = Directory.GetFiles(folder, "DorroRoLog_*.log").Except(before).Single();
            string text = File.ReadAllText(log);
            File.Delete(log);
            Assert.Contains("OnStart : Is Enable GPU OC - True", text);
            Assert.Contains("Is AC - Processor Offset :  100 Memory Offset : 200", text);
            Assert.Contains("OnStop : End", text);
        }
        finally
        {
            Machine.SetValue(Settings, "IsEnableLog", old);
        }
    }

    [Fact]
    public void NoConfigurationOrLibrary_AppliesNothingAndKeepsRunning()
    {
        Action nothingApplied = () =>
        {
            Thread.Sleep(1500);
            Machine.Sc("control", Pid, "163");
            Assert.Equal("none", Machine.Offsets());
        };
        Machine.ShipConfiguration(false);
        Run(nothingApplied);
        Machine.ShipConfiguration(true);
        object old = Machine.SetValue(@"SOFTWARE\BRIVERIA\BRIVERIA Gaming Control Service", "InstalledDir", "/nonexistent/");
        try
        {
            Run(nothingApplied);
        }
        finally
        {
            Machine.SetValue(@"SOFTWARE\BRIVERIA\BRIVERIA Gaming Control Service", "InstalledDir", old);
        }
    }
}
