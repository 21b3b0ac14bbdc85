// A stand-in for the database of Windows Media Center (mcstore.dll and mcepg.dll), a host program that can't be had here.
// It keeps only what WmcChannels uses: the devices with their scan settings and scanned lineup, the services,
// the lineups with their channels and tuning infos, and the merged lineups with their merged channels.
// The store is loaded from mcstore.json in the working folder when it is opened and written back there when it is disposed.
using Microsoft.MediaCenter.Guide;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Microsoft.MediaCenter.Store
{
    public class ObjectStore : IDisposable
    {
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            ReferenceHandler = ReferenceHandler.Preserve,
            WriteIndented = true,
            Converters = { new JsonStringEnumConverter() }
        };

        public List<Device> Devices { get; set; } = new List<Device>();

        public List<Service> Services { get; set; } = new List<Service>();

        public List<MergedLineup> MergedLineups { get; set; } = new List<MergedLineup>();

        public static string GetClientId(bool create)
        {
            return Environment.MachineName;
        }

        public static ObjectStore Open(string providerName, string password)
        {
            // The password is the Base64 of the SHA-256 of the client identifier's UTF-16 bytes.
            using var algorithm = SHA256.Create();
            if (password != Convert.ToBase64String(algorithm.ComputeHash(Encoding.Unicode.GetBytes(GetClientId(true)))))
            {
                throw new UnauthorizedAccessException("The object store password is not valid.");
            }

            return File.Exists("mcstore.json") ? JsonSerializer.Deserialize<ObjectStore>(File.ReadAllText("mcstore.json"), Options) : new ObjectStore();
        }

        public void Dispose()
        {
            File.WriteAllText("mcstore.json", JsonSerializer.Serialize(this, Options));
        }
    }
}

namespace Microsoft.MediaCenter.Guide
{
    using Microsoft.MediaCenter.Store;

    public class StoredObjects<T> : IEnumerable<T>, IDisposable
    {
        protected readonly List<T> Items;

        protected StoredObjects(List<T> items)
        {
            Items = items;
        }

        public IEnumerator<T> GetEnumerator()
        {
            return Items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    public class Devices : StoredObjects<Device>
    {
        public Devices(ObjectStore store) : base(store.Devices)
        {
        }
    }

    public class Services : StoredObjects<Service>
    {
        public Services(ObjectStore store) : base(store.Services)
        {
        }

        public void Add(Service service)
        {
            Items.Add(service);
        }
    }

    public class MergedLineups : StoredObjects<MergedLineup>
    {
        public MergedLineups(ObjectStore store) : base(store.MergedLineups)
        {
        }

        public MergedLineup WithUId(string uid)
        {
            return Items.FirstOrDefault(lineup => lineup.UId == uid);
        }
    }

    // The lineups and merged channels are reached through the devices and the merged lineups.
    public class Lineups : StoredObjects<Lineup>
    {
        public Lineups(ObjectStore store) : base(store.Devices.Select(device => device.ScannedLineup).Distinct().ToList())
        {
        }
    }

    public class MergedChannels : StoredObjects<MergedChannel>
    {
        public MergedChannels(ObjectStore store) : base(store.MergedLineups.SelectMany(lineup => lineup.Channels).ToList())
        {
        }
    }

    public enum InbandLoaderOptions
    {
        None,
        Scan
    }

    public class ScanDeviceConfig
    {
        public InbandLoaderOptions ParasiticScanOptions { get; set; }

        public InbandLoaderOptions PeriodicScanOptions { get; set; }

        /// <summary>
        /// Empty in this stub, unlike Media Center, where Update saves the scan settings to the
        /// store; here they are saved only when the store is disposed.
        /// </summary>
        public void Update()
        {
        }
    }

    public class Device
    {
        public string Name { get; set; }

        public bool IsDvbTuningInfoSupported { get; set; }

        public Lineup ScannedLineup { get; set; }

        public ScanDeviceConfig ScanDeviceConfig { get; set; } = new ScanDeviceConfig();
    }

    public class Service
    {
        public string CallSign { get; set; }

        public string Name { get; set; }
    }

    public enum ChannelType
    {
        Television
    }

    public class Channel
    {
        public ChannelType ChannelType { get; set; }

        public int Number { get; set; }

        public Service Service { get; set; }

        public Lineup Lineup { get; set; }

        public List<DvbTuningInfo> TuningInfos { get; set; } = new List<DvbTuningInfo>();

        /// <summary>
        /// Does nothing in this stub, whereas Media Center's Update writes the object's changes to
        /// its store; here changes reach mcstore.json only when the ObjectStore is disposed.
        /// </summary>
        public void Update()
        {
        }
    }

    public class MergedChannel : Channel
    {
        public MergedChannel()
        {
        }

        // The merged channel takes the number and the service of its primary channel and stands in the merged lineup.
        public MergedChannel(MergedLineup mergedLineup, Channel primaryChannel, Service service, List<Channel> secondaryChannels)
        {
            ChannelType = primaryChannel.ChannelType;
            Number = primaryChannel.Number;
            Service = service ?? primaryChannel.Service;
            PrimaryChannel = primaryChannel;
            SecondaryChannels = secondaryChannels ?? new List<Channel>();
            mergedLineup.Channels.Add(this);
        }

        public Channel PrimaryChannel { get; set; }

        public List<Channel> SecondaryChannels { get; set; } = new List<Channel>();
    }

    public class DvbTuningInfo
    {
        public DvbTuningInfo()
        {
        }

        public DvbTuningInfo(Device device, int originalNetworkId, int transportStreamId, int serviceId, int networkId, int frequency, int logicalChannelNumber)
        {
            Device = device;
            OriginalNetworkId = originalNetworkId;
            TransportStreamId = transportStreamId;
            ServiceId = serviceId;
            NetworkId = networkId;
            Frequency = frequency;
            LogicalChannelNumber = logicalChannelNumber;
        }

        public Device Device { get; set; }

        public int OriginalNetworkId { get; set; }

        public int TransportStreamId { get; set; }

        public int ServiceId { get; set; }

        public int NetworkId { get; set; }

        public int Frequency { get; set; }

        public int LogicalChannelNumber { get; set; }
    }

    public class Lineup
    {
        public string Name { get; set; }

        public List<Channel> Channels { get; set; } = new List<Channel>();

        public Channel[] GetChannels()
        {
            return Channels.ToArray();
        }

        public void AddChannel(Channel channel)
        {
            channel.Lineup = this;
            Channels.Add(channel);
        }

        public void RemoveChannel(Channel channel)
        {
            Channels.Remove(channel);
        }
    }

    public class MergedLineup
    {
        public string UId { get; set; }

        public List<MergedChannel> Channels { get; set; } = new List<MergedChannel>();

        public Channel[] GetChannels()
        {
            return Channels.ToArray();
        }

        public void RemoveChannel(MergedChannel channel)
        {
            Channels.Remove(channel);
        }

        public void FullMerge(bool merge)
        {
        }

        public void Update()
        {
        }
    }
}
