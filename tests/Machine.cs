using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using Xunit;

// The stand-in machine that `make test` sets up (stubs/machine.sh): its registry, data folder, GPU and `sc` command.
static class Machine
{
    public static readonly string Bin = Path.GetDirectoryName(typeof(Machine).Assembly.Location);
    public static readonly string ShippedData = Path.Combine(Bin, "..", "src", "BRIVERIAGamingCenterInstaller", "Data");
    public static readonly string DataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BRIVERIA", "DorroRo", "Data");
    static readonly string State = Environment.GetEnvironmentVariable("WINSTUB_DIR") ?? "/var/lib/winstub";

    // The offsets last applied to the GPU stand-in, "processor/memory", or "none"
    public static string Offsets()
    {
        string file = Path.Combine(State, "gpu");
        if (!File.Exists(file))
            return "none";
        var values = File.ReadAllLines(file).ToDictionary(l => l.Split('=')[0], l => l.Split('=')[1]);
        return values["ProcessorClockOffset"] + "/" + values["MemoryClockOffset"];
    }

    // Where each test starts: on AC power, no offsets applied, the configuration in the data folder or not
    public static void Reset(bool configurationShipped)
    {
        ShipConfiguration(configurationShipped);
        Sc("ac");
        File.Delete(Path.Combine(State, "gpu"));
    }

    public static void WaitForOffsets(string expected)
    {
        for (int i = 0; i < 50 && Offsets() != expected; i++)
            Thread.Sleep(200);
        Assert.Equal(expected, Offsets());
    }

    // The service runs while mono-service's lock file names a live process
    public static bool Running(string name)
    {
        string lockFile = Path.Combine(State, name + ".lock");
        return File.Exists(lockFile) && Directory.Exists("/proc/" + File.ReadAllText(lockFile).Trim());
    }

    public static string ServiceRecord(string name)
    {
        string file = Path.Combine(State, "services", name);
        return File.Exists(file) ? File.ReadAllText(file) : null;
    }

    // Runs the stand-in's sc command as a user does, e.g. Sc("control", pid, "177")
    public static void Sc(params string[] args)
    {
        using (Process sc = Process.Start(new ProcessStartInfo(Path.Combine(Bin, "sc"), string.Join(" ", args)) { UseShellExecute = false }))
        {
            sc.WaitForExit();
            Assert.Equal(0, sc.ExitCode);
        }
    }

    // Sets (or, with null, deletes) a value under HKLM and returns the value it held
    public static object SetValue(string subKey, string name, object value)
    {
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(subKey))
        {
            object old = key.GetValue(name);
            if (value == null)
                key.DeleteValue(name, false);
            else
                key.SetValue(name, value);
            return old;
        }
    }

    public static void ShipConfiguration(bool present)
    {
        Directory.CreateDirectory(DataFolder);
        foreach (string file in Directory.GetFiles(DataFolder))
            File.Delete(file);
        if (present)
            foreach (string file in Directory.GetFiles(ShippedData))
                File.Copy(file, Path.Combine(DataFolder, Path.GetFileName(file)));
    }
}
