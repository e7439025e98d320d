namespace CoreControl.Tests;

public class BrandConfigTests
{
    private static string Local => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    [Fact]
    public void UnstampedBuildHasTheNeutralDefaultsAndDerivedHosts()
    {
        Assert.Equal("Core Control", BrandConfig.ProductName);
        Assert.Equal("CoreControl", BrandConfig.InstallDirName);
        Assert.Equal("CoreControlSvc", BrandConfig.ServicePipeName);
        Assert.Equal("http://localhost:3129", BrandConfig.ServerUrl);
        Assert.Equal("localhost", BrandConfig.FrpHost);
        Assert.Equal("probe.localhost", BrandConfig.ProbeHost);
        Assert.Equal("dl.dev.localhost", BrandConfig.DevDownloadHost);
        Assert.Equal("upload.dev.localhost", BrandConfig.DevUploadHost);
        Assert.Equal("CoreControlMesh", BrandConfig.MeshAdapterName);
        Assert.Equal("corecontrol-proxy", BrandConfig.ProxyAdapterName);
        Assert.False(BrandConfig.Headless);
        Assert.Equal("YOUR_FRP_TOKEN", FrpConfig.FrpToken);
    }

    [Fact]
    public void LocalDataDirMovesTheLegacyFolderUnlessTheNewOneExists()
    {
        var sub = "moved-" + Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(Path.Combine(Local, "Core Control", sub));
        File.WriteAllText(Path.Combine(Local, "Core Control", sub, "data.txt"), "old");

        var dir = BrandConfig.LocalDataDir(sub);
        Assert.Equal(Path.Combine(Local, "CoreControl", sub), dir);
        Assert.Equal("old", File.ReadAllText(Path.Combine(dir, "data.txt")));
        Assert.False(Directory.Exists(Path.Combine(Local, "Core Control", sub)));

        var kept = "kept-" + Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(Path.Combine(Local, "Core Control", kept));
        Directory.CreateDirectory(Path.Combine(Local, "CoreControl", kept));
        Assert.Equal(Path.Combine(Local, "CoreControl", kept), BrandConfig.LocalDataDir(kept));
        Assert.True(Directory.Exists(Path.Combine(Local, "Core Control", kept)));
    }

    [Fact]
    public void ResolveExePrefersCoreThenLegacyThenCorePath()
    {
        var dir = TestSetup.NewDir();
        var core = Path.Combine(dir, "core.exe");
        var legacy = Path.Combine(dir, "legacy.exe");
        Assert.Equal(core, BrandConfig.ResolveExe("core.exe", "legacy.exe", dir));
        File.WriteAllText(legacy, "");
        Assert.Equal(legacy, BrandConfig.ResolveExe("core.exe", "legacy.exe", dir));
        File.WriteAllText(core, "");
        Assert.Equal(core, BrandConfig.ResolveExe("core.exe", "legacy.exe", dir));
    }

    [Fact]
    public void SafeTempIsWritable()
    {
        File.WriteAllText(SafeTemp.Combine("probe.txt"), "ok");
        File.Delete(SafeTemp.Combine("probe.txt"));
    }
}
