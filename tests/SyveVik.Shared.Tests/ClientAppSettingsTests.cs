/*
 * Tests how ClientAppSettings maps a typed server address to an API URL and a relay URL, and how
 * Load chooses between the per-user file, the base directory's appsettings.json and LocalDefault.
 * xUnit builds a new instance for each test, so each test gets its own temporary root. That root's
 * "config" folder stands in for XDG_CONFIG_HOME and its "app" folder for the base directory.
 * Dispose restores the variable and deletes the root.
 */
using SyveVik.Shared;

namespace SyveVik.Shared.Tests;

public sealed class ClientAppSettingsTests : IDisposable
{
    private readonly string? _oldConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    private readonly string _root = Directory.CreateTempSubdirectory("syvevik-").FullName;
    private readonly string _baseDirectory;

    public ClientAppSettingsTests()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(_root, "config")).FullName);
        _baseDirectory = Directory.CreateDirectory(Path.Combine(_root, "app")).FullName;
        // Stops the test if UserSettingsPath does not follow XDG_CONFIG_HOME, so no test writes
        // into the real user configuration.
        Assert.StartsWith(_root, ClientAppSettings.UserSettingsPath);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _oldConfigHome);
        Directory.Delete(_root, true);
    }

    [Theory]
    [InlineData("supportbox", "http://supportbox:5088", "ws://supportbox:5088/relay")]
    [InlineData("127.0.0.1", "http://127.0.0.1:5088", "ws://127.0.0.1:5088/relay")]
    [InlineData("10.0.0.5:6000", "http://10.0.0.5:6000", "ws://10.0.0.5:6000/relay")]
    [InlineData("support.example.com", "https://support.example.com", "wss://support.example.com/relay")]
    [InlineData("http://support.example.com:8080", "https://support.example.com", "wss://support.example.com/relay")]
    [InlineData("[2001:db8::1]:8443", "https://[2001:db8::1]:8443", "wss://[2001:db8::1]:8443/relay")]
    [InlineData("[fd00::5]", "http://[fd00::5]:5088", "ws://[fd00::5]:5088/relay")]
    [InlineData("172.32.0.1", "https://172.32.0.1", "wss://172.32.0.1/relay")]
    public void FromServerAddress_PicksSchemeAndPortByHost(string address, string apiUrl, string relayUrl)
    {
        Assert.Equal(new ClientAppSettings(apiUrl, relayUrl), ClientAppSettings.FromServerAddress(address));
    }

    [Fact]
    public void FromServerAddress_EmptyGivesLocalDefaultAndInvalidThrows()
    {
        Assert.Equal(ClientAppSettings.LocalDefault, ClientAppSettings.FromServerAddress(" "));
        var error = Assert.Throws<InvalidOperationException>(() => ClientAppSettings.FromServerAddress("http://"));
        Assert.Equal("Server address is not valid.", error.Message);
    }

    [Fact]
    public void Load_ReturnsWhatWasSavedForCurrentUser()
    {
        var saved = ClientAppSettings.FromServerAddress("192.168.1.20:5088");
        saved.SaveForCurrentUser();

        Assert.Equal(saved, ClientAppSettings.Load(_baseDirectory));
    }

    [Theory]
    [InlineData("{ not json")]
    [InlineData("""{"apiUrl":"http://supportbox:5088"}""")]
    public void Load_SkipsUnusableUserFileForBaseDirectoryFile(string userFile)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ClientAppSettings.UserSettingsPath)!);
        File.WriteAllText(ClientAppSettings.UserSettingsPath, userFile);
        File.WriteAllText(Path.Combine(_baseDirectory, "appsettings.json"), """{"apiUrl":"https://a.example","relayUrl":"wss://a.example/relay"}""");

        Assert.Equal(new ClientAppSettings("https://a.example", "wss://a.example/relay"), ClientAppSettings.Load(_baseDirectory));
    }

    [Fact]
    public void Load_WithNoFileGivesLocalDefault()
    {
        Assert.Equal(ClientAppSettings.LocalDefault, ClientAppSettings.Load(_baseDirectory));
    }
}
