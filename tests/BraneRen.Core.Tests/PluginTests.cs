using System.IO.Compression;
using System.Text;
using System.Text.Json;
using BraneRen.Core.Plugins;
using Xunit;

namespace BraneRen.Core.Tests;

public class PluginTests
{
    private static readonly byte[] Key = Encoding.UTF8.GetBytes("plugin-signing-key-0123");

    private static string PluginDir(string id = "acme.tools", string extra = "")
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(dir, "skills"));
        File.WriteAllText(Path.Combine(dir, "skills", "a.md"), "# skill");
        File.WriteAllText(Path.Combine(dir, PluginManifestReader.ManifestFileName), $$"""
            {"apiVersion":"braneren.io/plugin/v1","id":"{{id}}","version":"1.2.0","displayName":"Acme tools",
             "contributes":{"skills":["skills/a.md"],"mcpServers":[{"id":"srv","transport":"stdio","command":"node","scopes":["network"]}]}{{extra}}}
            """);
        return dir;
    }

    [Fact]
    public void Manifest_reader_accepts_a_valid_plugin_and_reports_every_fault()
    {
        var read = new PluginManifestReader().ReadDirectory(PluginDir());
        Assert.True(read.Success, string.Join("; ", read.Errors.Select(e => e.Code)));
        Assert.Equal(("acme.tools", "network"), (read.Manifest.Id, read.Manifest.Contributes.McpServers[0].Scopes[0]));

        var bad = new PluginManifestReader().ReadDirectory(PluginDir("Bad..Id", ",\"activation\":{\"events\":[\"\"]}"));
        Assert.Equal(["plugin.identifier", "plugin.required_text"], bad.Errors.Select(e => e.Code));
        var dir = PluginDir();
        File.WriteAllText(Path.Combine(dir, PluginManifestReader.ManifestFileName), File.ReadAllText(Path.Combine(dir, PluginManifestReader.ManifestFileName))
            .Replace("skills/a.md", "../a.md").Replace("\"network\"", "\"root\""));
        Assert.Equal(["plugin.path_traversal", "plugin.unsupported_value"], new PluginManifestReader().ReadDirectory(dir).Errors.Select(e => e.Code));
        Assert.Equal("plugin.invalid_json", new PluginManifestReader().ReadDirectory(PluginDir(extra: ",\"unknown\":1")).Errors[0].Code);
    }

    private static async Task<PluginPublicationResult> Publish(string output, string? id = null)
        => await new PluginMarketplacePublisher().PublishDirectoryAsync(PluginDir(id ?? "acme.tools"), output, Key, "env", "https://plugins.local/pkgs/");

    [Fact]
    public async Task Marketplace_publishes_signed_packages_into_a_signed_index()
    {
        var output = Directory.CreateTempSubdirectory().FullName;
        Assert.True((await Publish(output)).Published);
        var published = await Publish(output, "acme.more");
        Assert.Equal("acme.more-1.2.0.zip", Path.GetFileName(published.PackagePath));

        var index = JsonSerializer.Deserialize<PluginMarketplaceIndex>(File.ReadAllText(published.IndexPath), new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
        Assert.True(index.Verify(Key));
        Assert.False(index.Verify("another-signing-key"u8));
        var entry = index.Find("acme.tools")!;
        Assert.Equal(("https://plugins.local/pkgs/acme.tools-1.2.0.zip", "network"), (entry.PackageUrl, entry.Scopes[0]));
        Assert.Equal(2, index.Entries.Count);
        Assert.Equal("market.key_too_short", (await new PluginMarketplacePublisher().PublishDirectoryAsync(PluginDir(), output, new byte[4], "env")).Code);
    }

    [Fact]
    public async Task Package_manager_installs_verified_zips_and_refuses_tampered_or_unsafe_ones()
    {
        var output = Directory.CreateTempSubdirectory().FullName;
        var package = (await Publish(output)).PackagePath;
        var manager = new PluginPackageManager(Directory.CreateTempSubdirectory().FullName, signatureVerifier: new HmacPluginSignatureVerifier(Key), requireSignature: true);

        var installed = await manager.InstallAsync(package);
        Assert.True(installed.Success, installed.Message);
        Assert.True(File.Exists(Path.Combine(manager.InstallRoot, "acme.tools", "skills", "a.md")));

        using (var zip = ZipFile.Open(package, ZipArchiveMode.Update))
        {
            zip.GetEntry("skills/a.md")!.Delete();
            using var writer = new StreamWriter(zip.CreateEntry("skills/a.md").Open());
            writer.Write("# changed");
        }
        Assert.Equal("PACKAGE_INVALID", (await manager.InstallAsync(package)).Code);
        var unsigned = new PluginPackageManager(Directory.CreateTempSubdirectory().FullName, requireSignature: true);
        Assert.Equal("PACKAGE_INVALID", (await unsigned.InstallAsync((await Publish(output)).PackagePath)).Code);

        var evil = Path.Combine(output, "evil.zip");
        using (var zip = ZipFile.Open(evil, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(zip.CreateEntry("../escape.txt").Open())) writer.Write("x");
        Assert.Equal("PACKAGE_UNSAFE", (await manager.InstallAsync(evil)).Code);
    }
}
