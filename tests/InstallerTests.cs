using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using installer;
using Xunit;

// The tests of installer.InstallerClass, called as the installer host calls it.
public class InstallerTests
{
    const string Bios = @"HARDWARE\DESCRIPTION\System\BIOS";

    public InstallerTests()
    {
        Machine.Reset(false);
    }

    static InstallerClass Installer()
    {
        InstallerClass installer = new InstallerClass { Context = new InstallContext() };
        installer.Context.Parameters["SrcDir"] = Path.GetFullPath(Path.Combine(Machine.Bin, "..", "src", "BRIVERIAGamingCenterInstaller")) + "/";
        return installer;
    }

    [Fact]
    public void Install_OnAnotherMakersMachine_IsRefused()
    {
        object old = Machine.SetValue(Bios, "SystemManufacturer", "Other Computer Inc.");
        try
        {
            Exception refusal = Assert.Throws<Exception>(() => Installer().Install(new Hashtable()));
            Assert.Equal("Please, Not Briveria Machine", refusal.Message);
            Assert.Null(Machine.ServiceRecord("DorroRo"));
        }
        finally
        {
            Machine.SetValue(Bios, "SystemManufacturer", old);
        }
    }

    [Fact]
    public void Install_CopiesTheConfigurationAndStartsTheService()
    {
        try
        {
            Installer().Install(new Hashtable());
            Assert.True(File.Exists(Path.Combine(Machine.DataFolder, "ROGTurboGear_G15DR.xml")));
            Assert.Contains("DisplayName=BRIVERIA Gaming Control Service\nServiceType=16\nStartType=2\nBinaryPath=" + Machine.Bin + "\\DorroRo.exe", Machine.ServiceRecord("DorroRo"));
            Machine.WaitForOffsets("100/200");
        }
        finally
        {
            Installer().Uninstall(new Hashtable());
        }
    }

    [Fact]
    public void Install_ForAModelWithoutConfiguration_IsDemandStart()
    {
        object old = Machine.SetValue(Bios, "SystemProductName", "G14XX");
        try
        {
            Installer().Install(new Hashtable());
            Assert.Empty(Directory.GetFiles(Machine.DataFolder));
            Assert.Contains("StartType=3", Machine.ServiceRecord("DorroRo"));
            Assert.True(Machine.Running("DorroRo"));
        }
        finally
        {
            Installer().Uninstall(new Hashtable());
            Machine.SetValue(Bios, "SystemProductName", old);
        }
        Assert.False(Machine.Running("DorroRo"));
    }

    [Fact]
    public void Commit_CompletesWhereTheRegistryAclCannotBeSet()
    {
        Installer().Commit(new Hashtable());
    }

    [Fact]
    public void Uninstall_StopsAndDeletesTheServiceAndItsFolders()
    {
        Installer().Install(new Hashtable());
        Machine.WaitForOffsets("100/200");
        Directory.CreateDirectory(Path.Combine(Machine.Bin, "Log"));
        Installer().Uninstall(new Hashtable());
        Assert.Equal("0/0", Machine.Offsets());
        Assert.Null(Machine.ServiceRecord("DorroRo"));
        Assert.False(Directory.Exists(Path.GetDirectoryName(Machine.DataFolder)));
        Assert.False(Directory.Exists(Path.Combine(Machine.Bin, "Log")));
    }
}
