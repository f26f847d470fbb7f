// Stand-in for Lightroom Classic with the DaldeRix plug-in, a host program that can't be had here. It opens
// a catalog as Lightroom does (its .lock file), connects to the agent's plug-in bridge and sends what the
// plug-in sends: hello with the catalog and its DaldeRix-renditions folder, heartbeats, changes and
// renditions when told, gallery exports for the photos the agent asks for in gallery-requests.txt (rendered
// from the photos' files), gallery-picks-applied for gallery-picks.jsonl (the picks set in the catalog), and
// goodbye when it stops.
//
//   dotnet run --project stubs/LightroomPlugin -- <catalog.lrcat> [--port N]
// then type:  changes <uuid> <rating>  |  rendition <uuid>  |  quit
using System.Net.Sockets;
using System.Text.Json;
using com.dalderix.Agent.Core;
using com.dalderix.Catalog;
using com.dalderix.Core;
using Microsoft.Data.Sqlite;

if (args.Length < 1)
{
    Console.Error.WriteLine("usage: <catalog.lrcat> [--port N]");
    return 2;
}
var catalog = Path.GetFullPath(args[0]);
var port = args.Length > 2 && args[1] == "--port" ? int.Parse(args[2]) : PluginBridge.DefaultPort;
var renditions = Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(catalog)!, RenditionMessage.FolderName)).FullName;
var lockFile = LightroomLockDetector.LockFilePath(catalog);
File.WriteAllText(lockFile, "");

using var client = new TcpClient();
await client.ConnectAsync("127.0.0.1", port);
var writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
var send = new SemaphoreSlim(1);
async Task Send(PluginMessage message)
{
    await send.WaitAsync();
    try { await writer.WriteLineAsync(JsonSerializer.Serialize(message, PluginMessage.Json)); }
    finally { send.Release(); }
}

// Lightroom's own view of its photos: where each file is, and its last edit
Dictionary<string, PhotoFileLocation> Photos()
{
    using var snapshot = CatalogSnapshot.Create(catalog, allowOpenCatalog: true);
    return snapshot.CreateReader().ReadFileLocations();
}

async Task<string?> Render(string uuid, string file)
{
    if (!Photos().TryGetValue(uuid, out var photo) || RenditionMaker.Make(photo.AbsolutePath, photo.FileFormat ?? "", photo.Orientation) is not { } jpeg)
        return null;
    var path = Path.Combine(renditions, file);
    await File.WriteAllBytesAsync(path, jpeg);
    return path;
}

using var stop = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
await Send(new HelloMessage(catalog, "14.0", "1.0.0", renditions));
Console.WriteLine($"Connected to the agent on port {port}: {catalog}");

var background = Task.Run(async () =>
{
    var beat = DateTime.UtcNow;
    while (!stop.IsCancellationRequested)
    {
        try { await Task.Delay(TimeSpan.FromSeconds(2), stop.Token); } catch (OperationCanceledException) { break; }
        if (DateTime.UtcNow - beat > TimeSpan.FromSeconds(30))
        {
            beat = DateTime.UtcNow;
            await Send(new HeartbeatMessage(LrTime.FromDateTimeOffset(DateTimeOffset.UtcNow)));
        }
        var requests = Path.Combine(renditions, GalleryExportRequests.FileName);
        if (File.Exists(requests))
        {
            var lines = File.ReadAllLines(requests);
            File.Delete(requests);
            var photos = Photos();
            foreach (var uuid in lines.Skip(1).Where(l => !l.Contains(' ')))
                if (await Render(uuid, uuid + "-gallery.jpg") is { } path)
                {
                    await Send(new GalleryExportMessage(uuid, photos[uuid].TouchTime, path, "poster"));
                    Console.WriteLine($"Exported {uuid} for a gallery");
                }
        }
        var picksFile = Path.Combine(renditions, GalleryPicksFile.FileName);
        if (File.Exists(picksFile) && new FileInfo(picksFile).Length > 0)
        {
            var picks = File.ReadAllLines(picksFile).Select(l => JsonDocument.Parse(l).RootElement).ToList();
            File.Delete(picksFile);
            using var db = new SqliteConnection($"Data Source={catalog};Pooling=false");
            db.Open();
            foreach (var pick in picks)
            {
                var missing = 0;
                foreach (var uuid in pick.GetProperty("uuids").EnumerateArray())
                {
                    using var cmd = db.CreateCommand();
                    cmd.CommandText = "UPDATE Adobe_images SET pick = 1, touchTime = $now WHERE id_global = $uuid";
                    cmd.Parameters.AddWithValue("$now", LrTime.FromDateTimeOffset(DateTimeOffset.UtcNow));
                    cmd.Parameters.AddWithValue("$uuid", uuid.GetString());
                    if (cmd.ExecuteNonQuery() == 0) missing++;
                }
                await Send(new GalleryPicksAppliedMessage(pick.GetProperty("id").GetInt64(), pick.GetProperty("sentAt").GetString()!, missing));
                Console.WriteLine($"Applied {pick.GetProperty("visitorName").GetString()}'s picks ({missing} missing)");
            }
        }
    }
});

while (!stop.IsCancellationRequested && await Console.In.ReadLineAsync(stop.Token) is { } line)
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    switch (words)
    {
        case ["changes", var uuid, var rating]:
        {
            // an edit in Lightroom: the catalog changes, and the plug-in says so at once
            var now = LrTime.FromDateTimeOffset(DateTimeOffset.UtcNow);
            using var db = new SqliteConnection($"Data Source={catalog};Pooling=false");
            db.Open();
            using var cmd = db.CreateCommand();
            cmd.CommandText = "UPDATE Adobe_images SET rating = $rating, touchTime = $now WHERE id_global = $uuid";
            cmd.Parameters.AddWithValue("$rating", int.Parse(rating));
            cmd.Parameters.AddWithValue("$now", now);
            cmd.Parameters.AddWithValue("$uuid", uuid);
            if (cmd.ExecuteNonQuery() == 0) { Console.WriteLine($"No photo {uuid}"); break; }
            await Send(new ChangesMessage([new PluginPhoto(uuid, now, int.Parse(rating), null, null, null, null, null)]));
            break;
        }
        case ["rendition", var uuid]:
            if (await Render(uuid, uuid + ".jpg") is { } path)
                await Send(new RenditionMessage(uuid, LrTime.FromDateTimeOffset(DateTimeOffset.UtcNow), path));
            else Console.WriteLine($"No photo {uuid} to render");
            break;
        case ["quit"]:
            stop.Cancel();
            break;
        default:
            Console.WriteLine("changes <uuid> <rating> | rendition <uuid> | quit");
            break;
    }
}
stop.Cancel();
await background;
await Send(new GoodbyeMessage());
File.Delete(lockFile);
return 0;
