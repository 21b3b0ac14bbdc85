/*
 * Prompts for a Tvheadend server URL, optional administrator credentials and two yes/no choices,
 * then reads the Tvheadend channel list over its HTTP API. If channel import is chosen, it clears
 * the first HDHomeRun tuner's scanned lineup and the main WMC lineup and rebuilds them with one
 * channel per Tvheadend channel. If profile creation is chosen, it deletes every Tvheadend profile
 * whose name starts with "wmc-pass:" and creates one per channel. In every run it writes an
 * HDHRProxyIPTV mapping list that gives each channel a synthetic frequency and a stream URL naming
 * that channel's profile. Channels are sorted by number once, and that order drives channel
 * creation, profile creation and the INI sections alike.
 */
using Microsoft.MediaCenter.Guide;
using Microsoft.MediaCenter.Store;
using Spectre.Console;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

internal class Program
{
    private static async Task Main(string[] args)
    {
        // Create a prompt to collect the required details from the user.
        var path = await new TextPrompt<string>("Enter the URL of the Tvheadend server, port included (IMPORTANT: anonymous access MUST be enabled to allow HDHRProxyIPTV to access the TV streams):")
            .Validate(uri => Uri.TryCreate(uri, UriKind.Absolute, out var value) && value.IsWellFormedOriginalString())
            .ShowAsync(AnsiConsole.Console, CancellationToken.None);
        var server = new Uri(path, UriKind.Absolute);

        var username = await new TextPrompt<string>("Enter the name of a Tvheadend administrator account (note: can be left empty if anonymous administrator access is allowed):")
            .AllowEmpty()
            .ShowAsync(AnsiConsole.Console, CancellationToken.None);
        var password = await new TextPrompt<string>("Enter the password of a Tvheadend administrator account (note: can be left empty if anonymous administrator access is allowed):")
            .AllowEmpty()
            .ShowAsync(AnsiConsole.Console, CancellationToken.None);

        var createChannels = await new ConfirmationPrompt("Do you want to import the Tvheadend channels into the WMC database? (IMPORTANT: this removes all the existing WMC channels):")
            .ShowAsync(AnsiConsole.Console, CancellationToken.None);
        var createProfiles = await new ConfirmationPrompt("Do you want to create the Tvheadend stream profiles (note: the existing profiles created by this tool are automatically removed):")
            .ShowAsync(AnsiConsole.Console, CancellationToken.None);

        // Set the security credentials using the specified username and password.
        using var handler = new HttpClientHandler();
        // Credentials are attached only when both fields are non-empty; if either is left blank,
        // every request is sent without credentials.
        if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
        {
            handler.Credentials = new NetworkCredential(username, password);
        }

        // Create an HTTP client using the username and password.
        using var client = new HttpClient(handler)
        {
            BaseAddress = server
        };

        // Retrieve all the channels and remove the existing stream profiles created by this tool.
        var channels = await GetChannelsAsync(client);
        // This check runs before the WMC store is opened, so an empty Tvheadend lineup aborts the
        // run before any WMC channel is removed.
        if (channels.Count == 0)
        {
            throw new InvalidOperationException("No channel can be found in the Tvheadend lineup. Make sure channels were correctly added in Tvheadend.");
        }

        if (createProfiles)
        {
            // Stale profiles are deleted before the loop recreates one per channel, so each
            // "wmc-pass:<number>" name starts out absent.
            await RemoveProfilesAsync(client);
        }

        // Compute the object store password from the client identifier using the same algorithm as WMC.
        using var algorithm = SHA256.Create();
        // The hashed input is the client id encoded as UTF-16 (Encoding.Unicode), and the user
        // name is the fixed string shown.
        using var store = ObjectStore.Open("Anonymous!User", Convert.ToBase64String(algorithm.ComputeHash(Encoding.Unicode.GetBytes(ObjectStore.GetClientId(true)))));

        // These collections all read from the one store; the using declarations dispose them in
        // reverse order, before the store itself.
        using var mergedChannels = new MergedChannels(store);
        using var mergedLineups = new MergedLineups(store);
        using var services = new Services(store);
        using var lineups = new Lineups(store);
        using var devices = new Devices(store);

        // Get the HDHomeRun tuners available in the database.
        var tuners = (from device in devices
                      where device.Name.IndexOf("HDHomeRun", StringComparison.OrdinalIgnoreCase) != -1
                      where device.Name.IndexOf("Deleted", StringComparison.OrdinalIgnoreCase) == -1
                      where device.IsDvbTuningInfoSupported
                      select device).ToList();
        // A device counts only if its name contains "HDHomeRun", does not contain "Deleted" (both
        // case-insensitive), and it supports DVB tuning info, because each new channel gets a
        // DvbTuningInfo for every such tuner.
        if (tuners.Count == 0)
        {
            throw new InvalidOperationException("No HDHomeRun tuner can be found. Make sure at least one tuner is created using the setup utility.");
        }

        // Get the main lineup, which is used to display the merged channels in the common WMC UI.
        var mergedLineup = mergedLineups.WithUId("!MCLineup!MainLineup") ??
            throw new InvalidOperationException("The main MCE lineup cannot be resolved. Make sure TV was correctly set up in WMC.");

        // Get the first tuner's scanned lineup: the new channels are added to this lineup.
        var lineup = tuners[0].ScannedLineup ??
            throw new InvalidOperationException("The scanned lineup associated with the virtual tuner cannot be resolved.");

        // Disable periodic scanning and remove the existing channels.
        if (createChannels)
        {
            foreach (var tuner in tuners)
            {
                // Each tuner's scan configuration is changed and then persisted with Update before
                // any channel is removed.
                tuner.ScanDeviceConfig.ParasiticScanOptions = InbandLoaderOptions.None;
                tuner.ScanDeviceConfig.PeriodicScanOptions = InbandLoaderOptions.None;
                tuner.ScanDeviceConfig.Update();
            }

            // Only the first tuner's scanned lineup is emptied; new channels are later added to
            // this same lineup.
            foreach (var channel in lineup.GetChannels())
            {
                lineup.RemoveChannel(channel);
            }

            // A merged channel is kept only when its primary channel lies outside the scanned
            // lineup and at least one secondary channel lies inside it. A primary in the scanned
            // lineup is removed, and so is a merged channel unrelated to that lineup. Lineup names
            // compare case-insensitively, and a null primary or lineup counts as outside.
            foreach (MergedChannel channel in mergedLineup.GetChannels())
            {
                if (!string.Equals(channel.PrimaryChannel?.Lineup?.Name, lineup.Name, StringComparison.OrdinalIgnoreCase))
                {
                    if (channel.SecondaryChannels.Any(channel => string.Equals(channel.Lineup?.Name, lineup.Name, StringComparison.OrdinalIgnoreCase)))
                    {
                        continue;
                    }
                }

                mergedLineup.RemoveChannel(channel);
            }
        }

        // NUM_CHANNELS must equal the number of [CHn] sections written below, which is one per
        // Tvheadend channel.
        var builder = new StringBuilder();
        builder.AppendLine("[MAPPING_LIST]");
        builder.AppendLine($"NUM_CHANNELS={channels.Count}");
        builder.AppendLine();

        for (var index = 0; index < channels.Count; index++)
        {
            var channel = channels[index];
            // For example, channel 5 gives 100005; this value goes into the tuning info and, with
            // "000" appended, into LowFreq and HighFreq as 100005000.
            var frequency = 100000 + channel.Number;

            if (createChannels)
            {
                // A service is reused only when both its CallSign and Name match the channel name
                // case-insensitively, so channels that share a name also share one service.
                var service = services.FirstOrDefault(service => string.Equals(service.CallSign, channel.Name, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(service.Name, channel.Name, StringComparison.OrdinalIgnoreCase));
                if (service is null)
                {
                    service = new Service
                    {
                        CallSign = channel.Name,
                        Name = channel.Name
                    };
                    services.Add(service);
                }

                var newChannel = new Channel
                {
                    ChannelType = ChannelType.Television,
                    Number = channel.Number,
                    Service = service
                };
                lineup.AddChannel(newChannel);

                // The same tuning values go to every qualifying tuner; the channel number is
                // passed in two positions alongside the synthetic frequency.
                foreach (var tuner in tuners)
                {
                    newChannel.TuningInfos.Add(new DvbTuningInfo(tuner,
                        1,
                        1,
                        channel.Number,
                        1,
                        frequency,
                        channel.Number));
                }
                // The channel is persisted only after all its tuning infos have been attached.
                newChannel.Update();

                // Each new channel also gets its own merged channel in the main lineup, and that
                // merged channel is saved right away.
                new MergedChannel(mergedLineup, newChannel, null, null).Update();
            }

            if (createProfiles)
            {
                // The profile name built here is the one the stream URL below requests, so both
                // must use the same channel number.
                await CreateProfileAsync(client, channel.Number);
            }

            // Sections are numbered by 1-based position in the sorted list, not by channel number:
            // channels 3 and 10 become CH1 and CH2.
            builder.AppendLine($"[CH{index + 1}]");
            builder.AppendLine($"Channel={channel.Number}");
            builder.AppendLine($"LowFreq={frequency}000");
            builder.AppendLine($"HighFreq={frequency}000");
            builder.AppendLine("Protocol=HTTP");
            builder.AppendLine($"URLGet={GetStreamAddress(server, channel.Number)}");
            builder.AppendLine("InternalPIDFiltering=N");
            builder.AppendLine("ExternalPIDFiltering=N");
            builder.AppendLine("Signal_Strength=95");
            builder.AppendLine("Signal_Quality=90");
            builder.AppendLine("Symbol_Quality=100");
            builder.AppendLine("Network_Rate=20000000");
            builder.AppendLine();
        }

        if (createChannels)
        {
            // Merging and saving the main lineup happen once, after every channel has been added.
            mergedLineup.FullMerge(merge: true);
            mergedLineup.Update();
        }

        // The relative path resolves against the current working directory and replaces any
        // existing file; this runs even when both options were declined.
        File.WriteAllText("./HDHRProxyIPTV_MappingList.ini", builder.ToString());
        Console.WriteLine("Done.");

        // Asks the grid for up to 99999 entries in a single request and throws on a non-success
        // status. Each entry must carry "number" and "name", or GetProperty throws. OrderBy is
        // stable, so channels with the same number keep their server order.
        static async Task<List<(int Number, string Name)>> GetChannelsAsync(HttpClient client)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, "api/channel/grid?start=0&limit=99999");
            using var response = await client.SendAsync(request);
            response.EnsureSuccessStatusCode();

            var document = await response.Content.ReadFromJsonAsync<JsonElement>();
            var channels = new List<(int Number, string Name)>();
            foreach (var entry in document.GetProperty("entries").EnumerateArray())
            {
                channels.Add((entry.GetProperty("number").GetInt32(), entry.GetProperty("name").GetString()));
            }

            return channels.OrderBy(channel => channel.Number).ToList();
        }

        // Turns the profile list into (key, val) pairs, treated here as a UUID and a display name;
        // RemoveProfilesAsync matches on the name and deletes by the UUID.
        static async Task<List<(string UUId, string Name)>> GetProfilesAsync(HttpClient client)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, "api/profile/list");
            using var response = await client.SendAsync(request);
            response.EnsureSuccessStatusCode();

            var document = await response.Content.ReadFromJsonAsync<JsonElement>();
            var profiles = new List<(string UUId, string Name)>();
            foreach (var entry in document.GetProperty("entries").EnumerateArray())
            {
                profiles.Add((entry.GetProperty("key").GetString(), entry.GetProperty("val").GetString()));
            }

            return profiles;
        }

        // Sends one delete request per matching profile and stops with an exception at the first
        // failure, leaving any later profiles in place.
        static async Task RemoveProfilesAsync(HttpClient client)
        {
            foreach (var (uuid, name) in await GetProfilesAsync(client))
            {
                if (name.StartsWith("wmc-pass:"))
                {
                    using var request = new HttpRequestMessage(HttpMethod.Post, "api/idnode/delete")
                    {
                        Content = new FormUrlEncodedContent(new Dictionary<string, string>
                        {
                            ["uuid"] = uuid
                        })
                    };
                    using var response = await client.SendAsync(request);
                    response.EnsureSuccessStatusCode();
                }
            }
        }

        // Builds the profile configuration as JSON with "sid" set to the channel number, then
        // posts it as the form field "conf" together with the class "profile-mpegts".
        static async Task CreateProfileAsync(HttpClient client, int identifier)
        {
            var profile = new JsonObject
            {
                ["sid"] = identifier,
                ["rewrite_pmt"] = true,
                ["rewrite_pat"] = true,
                ["rewrite_sdt"] = true,
                ["rewrite_nit"] = true,
                ["rewrite_eit"] = true,
                ["name"] = "wmc-pass:" + identifier.ToString(CultureInfo.InvariantCulture),
                ["enabled"] = true,
                ["default"] = false,
                ["timeout"] = 0,
                ["priority"] = 3,
                ["fpriority"] = 0,
                ["restart"] = false,
                ["contaccess"] = true,
                ["catimeout"] = 2000,
                ["swservice"] = true,
                ["svfilter"] = 0
            };
            using var request = new HttpRequestMessage(HttpMethod.Post, "api/profile/create")
            {
                Content = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["class"] = "profile-mpegts",
                    ["conf"] = profile.ToJsonString()
                })
            };
            using var response = await client.SendAsync(request);
            response.EnsureSuccessStatusCode();
        }
    }

    internal static Uri GetStreamAddress(Uri server, int channel)
    {
        return CombineUri(server, new Uri("stream/channelnumber/" + channel.ToString(CultureInfo.InvariantCulture) + "?profile=wmc-pass:" +
            channel.ToString(CultureInfo.InvariantCulture), UriKind.Relative));
    }

    internal static Uri CombineUri(Uri left, Uri right)
    {
        // Ensure the server URI ends with a trailing slash so that the relative URI is appended to its path.
        var uri = left.AbsolutePath is null or { Length: 0 } ? new UriBuilder(left) { Path = "/" }.Uri :
            !left.AbsolutePath.EndsWith("/") ? new UriBuilder(left) { Path = left.AbsolutePath + '/' }.Uri : left;
        return new Uri(uri, right);
    }
}
