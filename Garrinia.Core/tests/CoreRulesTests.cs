/*
 * Checks the core rules that need no second device: the device identity kept under a protector, a
 * node whose server start is cancelled, matching a sender certificate to its id, relative-path
 * checks, file-name sanitizing and numbering, and reloading settings and known devices. Each test
 * gets its own temporary data directory, which is deleted on Dispose, so state from one test never
 * reaches another. Nodes built here use a discovery factory that returns NoDiscovery, so nothing
 * is advertised.
 */
using System.Security.Cryptography.X509Certificates;
using Garrinia.Core.Identity;
using Garrinia.Core.Protocol;
using Garrinia.Core.Storage;

namespace Garrinia.Core.Tests;

/// <summary>The rules that hold without a peer: identity, certificates, paths, names, stored state.</summary>
public sealed class CoreRulesTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test starts with its own empty directory.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("garrinia-rules-").FullName;

    /// <summary>
    /// Deletes recursively, which removes every identity, settings and device file a test wrote.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>Stands in for the app's DPAPI protector: anything it stored is unreadable as it is.</summary>
    private sealed class XorProtector : ISecretProtector
    {
        /// <summary>
        /// XOR with one fixed byte changes every byte, so the stored data is not the plaintext;
        /// applying it a second time restores the input, which is why Unprotect only calls Protect.
        /// </summary>
        public byte[] Protect(byte[] plaintext) => plaintext.Select(b => (byte)(b ^ 0x5A)).ToArray();
        public byte[] Unprotect(byte[] protectedData) => Protect(protectedData);
    }

    /// <summary>
    /// All nodes built here share _dir, so nodes built one after another read the same identity and
    /// stores.
    /// </summary>
    private GarriniaNode NewNode(ISecretProtector protector) => new(new GarriniaNodeOptions
    {
        DataDirectory = _dir,
        Protector = protector,
        DiscoveryFactory = _ => new NoDiscovery(),
    });

    [Fact]
    public async Task IdentitySurvivesRestartAndNeedsItsProtector()
    {
        var xor = new XorProtector();
        string id;
        // The first node is disposed before the second opens the same directory. Equal ids show
        // that the second node read the stored identity back through the protector.
        await using (var first = NewNode(xor)) id = first.DeviceId;
        await using (var second = NewNode(xor)) Assert.Equal(id, second.DeviceId);

        // What is on disk is the PKCS#12 only after the protector has undone it.
        var stored = File.ReadAllBytes(Path.Combine(_dir, "identity.bin"));
        // The raw file does not load as PKCS#12 because the XOR changed it. After Unprotect it
        // loads, and the certificate gives back the same device id.
        Assert.ThrowsAny<Exception>(() => X509CertificateLoader.LoadPkcs12(stored, null));
        using (var cert = X509CertificateLoader.LoadPkcs12(xor.Unprotect(stored), null))
            Assert.Equal(id, DeviceIdentity.IdOf(cert));

        // Opened through the plain protector, the same file does not give back the stored
        // identity: LoadOrCreate still returns one, but its id differs.
        using var plain = new IdentityStore(_dir, PlainSecretProtector.Instance).LoadOrCreate();
        Assert.NotEqual(id, plain.DeviceId);
    }

    [Fact]
    public async Task FailedServerStartLeavesTheNodeNotServing()
    {
        await using var node = new GarriniaNode(new GarriniaNodeOptions
        {
            DataDirectory = _dir,
            Prompt = new ScriptedPrompt(),
            ServerOptions = new Server.GarriniaServerOptions { ListenAddress = System.Net.IPAddress.Loopback },
            DiscoveryFactory = _ => new NoDiscovery(),
        });
        // A token that is already cancelled makes StartAsync throw. The node must then report that
        // it is not serving and that its port is 0, leaving nothing half-started.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => node.StartAsync(ct: new CancellationToken(true)));
        Assert.False(node.IsServing);
        Assert.Equal(0, node.Port);
    }

    [Fact]
    public void SenderCertificateMustBelongToTheId()
    {
        using var mine = new IdentityStore(Path.Combine(_dir, "a"), PlainSecretProtector.Instance).LoadOrCreate();
        using var other = new IdentityStore(Path.Combine(_dir, "b"), PlainSecretProtector.Instance).LoadOrCreate();
        var der = Convert.ToBase64String(mine.Certificate.RawData);

        // Only the base64 DER of a certificate whose id matches the given id yields a certificate.
        // A different id, text that is not base64, and valid base64 that is not a certificate all
        // give null.
        using (var cert = PairingProof.SenderCertificate(der, mine.DeviceId))
            Assert.Equal(mine.Certificate.RawData, cert?.RawData);
        Assert.Null(PairingProof.SenderCertificate(der, other.DeviceId));
        Assert.Null(PairingProof.SenderCertificate("not base64!", mine.DeviceId));
        Assert.Null(PairingProof.SenderCertificate("AAAA", mine.DeviceId));
    }

    /// <summary>
    /// Rows are (path, isFile, valid). A file must sit under at least one folder, so "b.txt" is
    /// rejected and "a/b.txt" accepted. Rejected paths include "." or ".." segments, a leading
    /// slash or drive, backslashes, empty segments from doubled or trailing slashes, and the empty
    /// string.
    /// </summary>
    [Theory]
    [InlineData("a/b.txt", true, true)]
    [InlineData("a/b/c", false, true)]
    [InlineData("a", false, true)]
    [InlineData("b.txt", true, false)]
    [InlineData("..", false, false)]
    [InlineData("a/../b.txt", true, false)]
    [InlineData("./b.txt", true, false)]
    [InlineData("/a", false, false)]
    [InlineData("C:/a", false, false)]
    [InlineData("a\\b.txt", true, false)]
    [InlineData("a//b.txt", true, false)]
    [InlineData("a/", false, false)]
    [InlineData("", false, false)]
    public void RelativePathsStayInside(string path, bool isFile, bool valid)
        => Assert.Equal(valid, GarriniaProtocol.IsValidRelativePath(path, isFile));

    [Fact]
    public void FileNamesAreWindowsSafeAndNumbered()
    {
        // Each of < > : " / \ | ? * becomes an underscore. Device names such as CON or lpt1 get a
        // leading underscore, and trailing dots and spaces are trimmed. A name that ends up empty
        // becomes "file", or "Folder" for a folder. Sanitize drops a leading dot, but
        // SanitizeInFolder keeps it.
        Assert.Equal("a_b_c_d_e_f_g_h_i_j.txt", FileNames.Sanitize("a<b>c:d\"e/f\\g|h?i*j.txt"));
        Assert.Equal("_CON.txt", FileNames.Sanitize("CON.txt"));
        Assert.Equal("_lpt1", FileNames.SanitizeFolder("lpt1"));
        Assert.Equal("notes", FileNames.Sanitize("notes. . "));
        Assert.Equal("file", FileNames.Sanitize(""));
        Assert.Equal("file", FileNames.Sanitize("..."));
        Assert.Equal("Folder", FileNames.SanitizeFolder(".."));
        Assert.Equal("bashrc", FileNames.Sanitize(".bashrc"));
        Assert.Equal(".bashrc", FileNames.SanitizeInFolder(".bashrc"));

        // Counter 0 leaves the name as it is. Otherwise " (n)" goes before the extension, or at
        // the end when there is none, for example "a.txt" with 2 gives "a (2).txt".
        Assert.Equal("a.txt", FileNames.CandidateName("a.txt", 0));
        Assert.Equal("a (2).txt", FileNames.CandidateName("a.txt", 2));
        Assert.Equal("README (1)", FileNames.CandidateName("README", 1));
        Assert.Equal("Photos (1)", FileNames.CandidateFolderName("Photos", 1));
    }

    [Fact]
    public void SettingsAndKnownDevicesSurviveReloadWithTokensProtected()
    {
        // The values are written through one store and read by a new store built with a different
        // second argument; every stored value still comes back.
        new SettingsStore(_dir, "First").Update(s =>
        {
            s.Name = "Desk";
            s.Receiving = false;
            s.KnownPolicy = KnownPolicy.Ask;
            s.UnknownPolicy = UnknownPolicy.OnlyMine;
            s.SaveDirectory = "/tmp/in";
            s.Port = 4321;
        });
        var settings = new SettingsStore(_dir, "Other").Current;
        Assert.Equal(("Desk", false, KnownPolicy.Ask, UnknownPolicy.OnlyMine, "/tmp/in", 4321),
            (settings.Name, settings.Receiving, settings.KnownPolicy, settings.UnknownPolicy, settings.SaveDirectory, settings.Port));

        var id = new string('a', 64);
        // The store passes tokens through the protector when it writes, so neither token's text
        // appears in the JSON. A second store with an XorProtector reads them back as plaintext.
        new KnownDevicesStore(_dir, new XorProtector()).Upsert(new KnownDevice
        {
            Id = id, Name = "Phone", LocalName = "Mine", Platform = "android", Policy = KnownPolicy.Auto,
            IssuedToken = "issued-token-secret", PeerToken = "peer-token-secret",
        });
        var json = File.ReadAllText(Path.Combine(_dir, "known-devices.json"));
        Assert.DoesNotContain("issued-token-secret", json);
        Assert.DoesNotContain("peer-token-secret", json);

        var d = new KnownDevicesStore(_dir, new XorProtector()).Get(id)!;
        Assert.Equal(("Phone", "Mine", "android", (KnownPolicy?)KnownPolicy.Auto, "issued-token-secret", "peer-token-secret"),
            (d.Name, d.LocalName, d.Platform, d.Policy, d.IssuedToken, d.PeerToken));
    }
}
