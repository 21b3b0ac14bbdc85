// A small working replacement for a Tvheadend server, which can't be had here. It serves the four calls of Tvheadend's
// HTTP API that WmcChannels makes: api/channel/grid from the channels that it is started with, and api/profile/list,
// api/idnode/delete and api/profile/create on the stream profiles that it keeps in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;

public class TvheadendServer : IDisposable
{
    private readonly HttpListener listener = new HttpListener();
    private readonly JavaScriptSerializer serializer = new JavaScriptSerializer();
    private readonly string account;
    private readonly List<(string UUId, int Number, string Name)> channels;

    // The server is started with the address to listen on, the admin account as USER:PASSWORD (null for anonymous access)
    // and the channels as NUMBER=NAME.
    public TvheadendServer(string prefix, string account, IEnumerable<string> channels)
    {
        listener.Prefixes.Add(prefix);
        this.account = account;
        this.channels = channels.Select(channel => channel.Split(new[] { '=' }, 2))
            .Select(parts => (Guid.NewGuid().ToString("N"), int.Parse(parts[0]), parts[1]))
            .ToList();
    }

    // The stream profiles by uuid, beginning with Tvheadend's own "pass" profile.
    public Dictionary<string, string> Profiles { get; } = new Dictionary<string, string>
    {
        [Guid.NewGuid().ToString("N")] = "pass"
    };

    public static void Main(string[] args)
    {
        var admin = args.Length > 2 && args[1] == "--admin";
        using var server = new TvheadendServer(args[0], admin ? args[2] : null, args.Skip(admin ? 3 : 1));
        server.Start();
        Console.WriteLine($"Tvheadend replacement listening on {args[0]}");
        Thread.Sleep(Timeout.Infinite);
    }

    public void Start()
    {
        listener.Start();
        Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                Serve(await listener.GetContextAsync());
            }
        });
    }

    public void Dispose()
    {
        listener.Close();
    }

    private void Serve(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        var form = HttpUtility.ParseQueryString(new StreamReader(request.InputStream).ReadToEnd());
        var call = request.HttpMethod + " " + request.Url.AbsolutePath;
        var name = string.Empty;
        object answer = null;

        if (account is not null && request.Headers["Authorization"] != "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(account)))
        {
            response.StatusCode = 401;
            response.AddHeader("WWW-Authenticate", "Basic realm=\"tvheadend\"");
        }
        else if (call == "GET /api/channel/grid")
        {
            // Each channel gives only uuid, number and name, and the answer has no total, unlike
            // Tvheadend's grid, which also gives a total count and many more fields.
            answer = new { entries = channels.Select(channel => new { uuid = channel.UUId, number = channel.Number, name = channel.Name }) };
        }
        else if (call == "GET /api/profile/list")
        {
            answer = new { entries = Profiles.Select(profile => new { key = profile.Key, val = profile.Value }) };
        }
        else if (call == "POST /api/idnode/delete" && Profiles.TryGetValue(form["uuid"], out name))
        {
            Profiles.Remove(form["uuid"]);
            answer = new { };
        }
        else if (call == "POST /api/profile/create")
        {
            var uuid = Guid.NewGuid().ToString("N");
            name = (string)serializer.Deserialize<Dictionary<string, object>>(form["conf"])["name"];
            Profiles[uuid] = name;
            answer = new { uuid };
        }
        else
        {
            response.StatusCode = 404;
        }

        Console.WriteLine($"{request.HttpMethod} {request.Url.PathAndQuery} {response.StatusCode} {name}");
        var bytes = Encoding.UTF8.GetBytes(answer is null ? string.Empty : serializer.Serialize(answer));
        response.ContentType = "application/json";
        response.OutputStream.Write(bytes, 0, bytes.Length);
        response.Close();
    }
}
