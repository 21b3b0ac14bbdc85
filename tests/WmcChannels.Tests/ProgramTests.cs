/*
 * Runs the WmcChannels program end to end against the in-memory Tvheadend replacement and a copied
 * mcstore.json, feeding its prompts through Spectre's TestConsole. Each test starts a server on a
 * free loopback port, queues one answer per prompt in order, calls the program's non-public static
 * Main by reflection and then checks the mapping list file, the reopened store and the server's
 * profiles. The constructor gives each test its own temporary working folder and store copy.
 * Dispose stops the server, so every test must call StartServer.
 */
using Microsoft.MediaCenter.Guide;
using Microsoft.MediaCenter.Store;
using Spectre.Console;
using Spectre.Console.Testing;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Xunit;

// The console and the working folder belong to the whole process, so these tests stand in one class and don't run in parallel.
public class ProgramTests : IDisposable
{
    /// <summary>
    /// Holds the queued answers that the program reads and records everything it prints, which the
    /// malformed URL test searches.
    /// </summary>
    private readonly TestConsole console = new TestConsole();
    private TvheadendServer server;
    private string address;

    public ProgramTests()
    {
        var folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(folder);
        // mcstore.json must be deployed next to the test assembly; the program and OpenStore find
        // the copy through the current directory.
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mcstore.json"), Path.Combine(folder, "mcstore.json"));
        Environment.CurrentDirectory = folder;
        // Routes the program's prompts and output to the test console instead of the real one.
        AnsiConsole.Console = console;
    }

    public void Dispose()
    {
        server.Dispose();
    }

    [Fact]
    public async Task BothAnsweredYesImportsTheChannelsAndRecreatesTheProfiles()
    {
        StartServer(null, "2=France 2", "1=TF1");
        // A leftover wmc-pass profile, which the yes run removes, leaving one new profile per
        // channel next to "pass".
        server.Profiles["old"] = "wmc-pass:9";

        await RunAsync(address, "", "", "y", "y");

        var mapping = File.ReadAllText("HDHRProxyIPTV_MappingList.ini");
        Assert.Contains("NUM_CHANNELS=2", mapping);
        // The server lists channel 2 first, yet it maps to CH2, so entries follow the channel
        // number. Channels 1 and 2 expect 100001000 and 100002000, 1000 apart per number.
        Assert.Contains(Lines("[CH1]", "Channel=1", "LowFreq=100001000", "HighFreq=100001000", "Protocol=HTTP", $"URLGet={address}stream/channelnumber/1?profile=wmc-pass:1"), mapping);
        Assert.Contains(Lines("[CH2]", "Channel=2", "LowFreq=100002000"), mapping);

        using var store = OpenStore();
        var tuners = store.Devices.Take(2).ToList();
        var lineup = tuners[0].ScannedLineup;
        Assert.Equal(new[] { "1 TF1", "2 France 2" }, lineup.Channels.Select(channel => $"{channel.Number} {channel.Service.Name}"));
        // Every channel needs one tuning info for each of the two tuners, in device order.
        Assert.All(lineup.Channels, channel => Assert.Equal(tuners, channel.TuningInfos.Select(info => info.Device)));
        // None is zero, so the OR of both options is None only if neither is set to Scan.
        Assert.All(tuners, tuner => Assert.Equal(InbandLoaderOptions.None, tuner.ScanDeviceConfig.PeriodicScanOptions | tuner.ScanDeviceConfig.ParasiticScanOptions));
        Assert.Equal(lineup.Channels, store.MergedLineups[0].Channels.Select(channel => channel.PrimaryChannel));
        Assert.Equal(new[] { "pass", "wmc-pass:1", "wmc-pass:2" }, server.Profiles.Values.OrderBy(name => name));
    }

    [Fact]
    public async Task BothAnsweredNoOnlyWritesTheMappingList()
    {
        StartServer(null, "1=TF1");
        server.Profiles["old"] = "wmc-pass:9";

        await RunAsync(address, "", "", "n", "n");

        Assert.Contains("NUM_CHANNELS=1", File.ReadAllText("HDHRProxyIPTV_MappingList.ini"));
        using var store = OpenStore();
        // 5 is the channel number already in the copied store, so a no answer leaves the lineup
        // and merged lineup untouched.
        Assert.Equal(5, store.Devices[0].ScannedLineup.Channels.Single().Number);
        Assert.Equal(5, store.MergedLineups[0].Channels.Single().PrimaryChannel.Number);
        Assert.Equal(InbandLoaderOptions.Scan, store.Devices[0].ScanDeviceConfig.PeriodicScanOptions);
        // Dictionary insertion order puts "pass" first; nothing was deleted or created.
        Assert.Equal(new[] { "pass", "wmc-pass:9" }, server.Profiles.Values);
    }

    [Theory]
    [InlineData("", null, "No channel can be found in the Tvheadend lineup.")]
    [InlineData("1=TF1", "HDHomeRun", "No HDHomeRun tuner can be found.")]
    [InlineData("1=TF1", "!MCLineup!MainLineup", "The main MCE lineup cannot be resolved.")]
    public async Task StopsWithItsOwnMessage(string channels, string removed, string message)
    {
        // Channels come as space-separated NUMBER=NAME pairs, and an empty string gives a server
        // with no channels.
        StartServer(null, channels.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
        if (removed is not null)
        {
            // Replacing the text in the JSON renames the device or lineup, so the program can't
            // find it.
            File.WriteAllText("mcstore.json", File.ReadAllText("mcstore.json").Replace(removed, "Other"));
        }

        var exception = await Assert.ThrowsAsync<InvalidOperationException>(() => RunAsync(address, "", "", "y", "y"));
        Assert.StartsWith(message, exception.Message);
    }

    [Fact]
    public async Task AServerThatWantsAnAdminAccountNeedsItsCredentials()
    {
        StartServer("admin:secret", "1=TF1");

        // The credentials match the server's "admin:secret" account, and the final yes alone
        // creates the profile.
        await RunAsync(address, "admin", "secret", "n", "y");
        Assert.Contains("wmc-pass:1", server.Profiles.Values);

        // Empty credentials make the server answer 401, which surfaces as an HttpRequestException.
        var exception = await Assert.ThrowsAsync<HttpRequestException>(() => RunAsync(address, "", "", "n", "y"));
        Assert.Contains("401", exception.Message);
    }

    [Fact]
    public async Task AMalformedUrlIsAskedForAgainAndAPathIsKept()
    {
        StartServer(null, "1=TF1");

        // Answers run: a rejected URL, a URL with a path, empty user, empty password, then two
        // noes.
        await RunAsync("not a url", address + "tvh", "", "", "n", "n");

        Assert.Contains("Invalid input", console.Output);
        Assert.Contains($"URLGet={address}tvh/stream/channelnumber/1?profile=wmc-pass:1", File.ReadAllText("HDHRProxyIPTV_MappingList.ini"));
    }

    private void StartServer(string account, params string[] channels)
    {
        // Port 0 lets the system pick a free port, which is read and released before HttpListener
        // binds it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // The trailing slash is required by HttpListener prefixes and lets tests append paths such
        // as "tvh".
        address = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";
        listener.Stop();
        server = new TvheadendServer(address, account, channels);
        server.Start();
    }

    private Task RunAsync(params string[] answers)
    {
        foreach (var answer in answers)
        {
            console.Input.PushTextWithEnter(answer);
        }

        var main = Type.GetType("Program, WmcChannels").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
        // The program gets no arguments, and its Task is handed back for the test to await.
        return (Task)main.Invoke(null, new object[] { new string[0] });
    }

    private static ObjectStore OpenStore()
    {
        using var algorithm = SHA256.Create();
        // Builds the password the same way Open checks it: Base64 of the SHA-256 of the client
        // id's UTF-16 bytes.
        return ObjectStore.Open("Anonymous!User", Convert.ToBase64String(algorithm.ComputeHash(Encoding.Unicode.GetBytes(ObjectStore.GetClientId(true)))));
    }

    private static string Lines(params string[] lines)
    {
        // Joins with Environment.NewLine so Contains matches consecutive lines of the mapping
        // file.
        return string.Join(Environment.NewLine, lines);
    }
}
