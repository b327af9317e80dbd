/*
 * Checks the file-based data-protection key store kept under DataProtection in the data folder.
 * Keys are written encrypted and read back after a restart in the same folder. Files that fail to
 * decrypt are deleted when the store is read, and bad friendly names are refused.
 */
using System.Xml;
using System.Xml.Linq;

namespace Server.Tests;

public class DataProtectionTests
{
    private static string[] KeyFiles(string dataDir) => Directory.GetFiles(Path.Combine(dataDir, "DataProtection"), "key-*.xml");

    [Fact]
    public async Task KeyIsStoredEncryptedAndReadBackAfterRestart()
    {
        var dataDir = TestServer.NewDataDir();
        // A first start with no key makes one, and the server is stopped straight away.
        await using (TestServer.StartIn(dataDir)) { }
        var key = Assert.Single(KeyFiles(dataDir));
        // The file does not parse as XML because it is stored encrypted.
        Assert.Throws<XmlException>(() => XDocument.Parse(File.ReadAllText(key)));

        // The second start reads the same key back and makes no new one.
        await using (var server = TestServer.StartIn(dataDir))
        {
            var repository = server.Resolve<FileXmlRepository>();
            Assert.Equal(Path.GetFileNameWithoutExtension(key), "key-" + Assert.Single(repository.GetAllElements()).Attribute("id")!.Value);
        }
        Assert.Equal([key], KeyFiles(dataDir));
        Directory.Delete(dataDir, true);
    }

    [Fact]
    public async Task FileThatDoesNotDecryptIsDeleted()
    {
        await using var server = TestServer.Start();
        var broken = Path.Combine(server.DataDir, "DataProtection", "broken.xml");
        File.WriteAllText(broken, "<not-encrypted/>");
        // Reading returns only the real key and deletes the file that fails to decrypt.
        Assert.Single(server.Resolve<FileXmlRepository>().GetAllElements());
        Assert.False(File.Exists(broken));
    }

    [Theory]
    [InlineData("")]
    [InlineData("../escape")]
    public async Task InvalidFriendlyNameIsRefused(string friendlyName)
    {
        await using var server = TestServer.Start();
        var repository = server.Resolve<FileXmlRepository>();
        // An empty name, or one that contains a path, is refused, and no file is added.
        Assert.Throws<InvalidOperationException>(() => repository.StoreElement(new XElement("key"), friendlyName));
        Assert.Single(KeyFiles(server.DataDir));
    }
}
