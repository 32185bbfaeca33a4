using System;
using System.IO;
using BRIVERIAGamingCenterXMLHelper;
using BriveriaWin32API;
using Xunit;

// The rules of the helper library that the service and the installer rest on.
public class HelperTests
{
    [Fact]
    public void Configuration_MatchesOnlyAFileOfThisModelForThisCpu()
    {
        Assert.True(new BRIVERIATurboGearConfiguration(Machine.ShippedData, true).CPUModelIsMatch());
        string folder = Path.Combine(Path.GetTempPath(), "TurboGearTest");
        Directory.CreateDirectory(folder);
        string file = Path.Combine(folder, "ROGTurboGear_G15DR.xml");
        File.Delete(file);
        Assert.False(new BRIVERIATurboGearConfiguration(folder, true).CPUModelIsMatch());
        File.WriteAllText(file, File.ReadAllText(Path.Combine(Machine.ShippedData, "ROGTurboGear_G15DR.xml")).Replace("i7-10870H", "i5-10300H"));
        Assert.False(new BRIVERIATurboGearConfiguration(folder, true).CPUModelIsMatch());
    }

    [Fact]
    public void SelectedOverClockMode_SwitchesTheOffsets()
    {
        BRIVERIATurboGearConfiguration configuration = new BRIVERIATurboGearConfiguration(Machine.ShippedData, true);
        Assert.Equal(1, configuration.OverClockType);
        configuration.SelectedOverClockMode(1);
        Assert.Equal("25/50", configuration.GPUProcessorClockOffset + "/" + configuration.GPUMemoryClockOffset);
        configuration.SelectedOverClockMode(3);
        Assert.Equal("100/200", configuration.GPUProcessorClockOffset + "/" + configuration.GPUMemoryClockOffset);
    }

    [Fact]
    public void Logger_WritesOnlyAfterInitAndForEnabledLevels()
    {
        string folder = Path.Combine(Path.GetTempPath(), "LoggerTest");
        if (Directory.Exists(folder))
            Directory.Delete(folder, true);
        Logger.close();
        Logger.enable(-1);
        Logger.log_info("before init", "Test", "Method");
        Logger.disable(-1);
        Logger.init("test", folder);
        Logger.log_info("not enabled", "Test", "Method");
        Logger.enable(1);
        Logger.log_info("info enabled", "Test", "Method");
        Logger.log_trace("trace not enabled", "Test", "Method");
        Logger.enable(-1);
        Logger.log_trace("trace enabled", "Test", "Method");
        Logger.disable(-1);
        Logger.close();
        string text = File.ReadAllText(Path.Combine(folder, "test.log"));
        Assert.DoesNotContain("before init", text);
        Assert.DoesNotContain("not enabled", text);
        Assert.Contains("Test.Method : info enabled", text);
        Assert.Contains("Test.Method : trace enabled", text);
    }

    delegate int GetLastErrorStatusFunction(IntPtr instance);

    [Fact]
    public void GetFunctionAddress_IsNullForAMissingExport()
    {
        IntPtr module = Kernel32.LoadLibrary(Path.Combine(Machine.Bin, "x64", "WeldaTixLibrary.dll"));
        try
        {
            Assert.NotEqual(IntPtr.Zero, module);
            Assert.NotNull(Kernel32.GetFunctionAddress(module, "GetLastErrorStatus", typeof(GetLastErrorStatusFunction)));
            Assert.Null(Kernel32.GetFunctionAddress(module, "NoSuchExport", typeof(GetLastErrorStatusFunction)));
        }
        finally
        {
            Kernel32.FreeLibrary(module);
        }
    }
}
