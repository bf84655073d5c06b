// Stand-in for the middleware server, which cannot be had here: it answers every call that
// SecondScreen's MiddlewareClient makes, and lets a tester queue commands and read what arrived.
// Start: dotnet run --project stubs/MiddlewareStub -- --urls http://127.0.0.1:5080 --Folder DIR --Username U --Password P
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

// Builds a small ASP.NET Core app whose handlers share one random bearer token and one per-name
// record of what each device sent. A password grant with the configured, non-empty username
// returns the token, and every /api route checks for it. Heartbeats, metadata and accepted message
// batches are appended under a lock on that device's record, and each heartbeat takes at most one
// queued command. Promotions are the folder's image and .mp4 files, sorted by path and read again
// on every call, each with a data file GUID made from the MD5 of its bytes, which /api/DataFile
// matches to return those bytes.
MiddlewareStub.Create(args).Run();

public static class MiddlewareStub
{
    /// <summary>
    /// What one device sent, kept for the tester.
    /// </summary>
    public class Received
    {
        public List<DateTime> Heartbeats { get; } = new();
        public List<JsonElement> Metadata { get; } = new();
        public List<JsonElement[]> Messages { get; } = new();
        public ConcurrentQueue<string> Commands { get; } = new();
    }

    // Image files are served as IMAGE (9) and .mp4 files as VIDEO (11), SecondScreen's PlacementTypes.
    private static readonly string[] ImageExtensions = { ".png", ".jpg", ".jpeg", ".bmp", ".gif" };

    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var app = builder.Build();
        string folder = app.Configuration["Folder"] ?? "promotions";
        string username = app.Configuration["Username"];
        string password = app.Configuration["Password"];
        string token = Guid.NewGuid().ToString("N");
        var devices = new ConcurrentDictionary<string, Received>();
        Received Device(string name) => devices.GetOrAdd(name, _ => new Received());
        bool Authorized(HttpRequest request) => request.Headers.Authorization == "Bearer " + token;

        app.MapPost("/connect/token", (HttpRequest request) =>
        {
            var form = request.Form;
            if (form["grant_type"] == "password" && form["username"] == username && form["password"] == password && !string.IsNullOrEmpty(username))
            {
                return Results.Json(new Dictionary<string, object> { ["access_token"] = token, ["token_type"] = "Bearer", ["expires_in"] = 3600 });
            }
            app.Logger.LogWarning("Token refused for {User}", (string)form["username"]);
            return Results.Json(new Dictionary<string, string> { ["error"] = "invalid_grant" }, statusCode: 400);
        });

        app.MapGet("/api/Heartbeat/{name}", (string name, HttpRequest request) =>
        {
            if (!Authorized(request)) return Results.Unauthorized();
            var device = Device(name);
            lock (device) device.Heartbeats.Add(DateTime.UtcNow);
            app.Logger.LogInformation("Heartbeat from {Name}", name);
            return device.Commands.TryDequeue(out string command)
                ? Results.Json(new Dictionary<string, string> { ["Command"] = command })
                : Results.Text(string.Empty);
        });

        app.MapPost("/api/MetadataUpdate/{name}", (string name, HttpRequest request, JsonElement metadata) =>
        {
            if (!Authorized(request)) return Results.Unauthorized();
            var device = Device(name);
            lock (device) device.Metadata.Add(metadata);
            app.Logger.LogInformation("Metadata from {Name}: {Metadata}", name, metadata);
            return Results.Ok();
        });

        // A batch with a message that has no MessageType is refused whole.
        app.MapPost("/api/messages/{name}", (string name, HttpRequest request, JsonElement[] messages) =>
        {
            if (!Authorized(request)) return Results.Unauthorized();
            if (messages.Any(m => !m.TryGetProperty("MessageType", out var type) || string.IsNullOrEmpty(type.GetString())))
            {
                app.Logger.LogWarning("Refused {Count} messages from {Name}: a message has no MessageType", messages.Length, name);
                return Results.BadRequest();
            }
            var device = Device(name);
            lock (device) device.Messages.Add(messages);
            app.Logger.LogInformation("{Count} messages from {Name}", messages.Length, name);
            return Results.Ok();
        });

        app.MapGet("/api/advertisements/{name}", (string name, HttpRequest request) =>
        {
            if (!Authorized(request)) return Results.Unauthorized();
            var promotions = Files(folder).Select(file => new
            {
                Id = BitConverter.ToInt32(MD5.HashData(Encoding.UTF8.GetBytes(Path.GetFileName(file))), 0) & int.MaxValue,
                PlacementType = file.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase) ? 11 : 9,
                Title = Path.GetFileName(file),
                Description = Path.GetFileName(file),
                ScreenSaver = false,
                HomeScreen = false,
                FullScreen = false,
                ShowTitle = false,
                DataFileGuid = new Guid(MD5.HashData(File.ReadAllBytes(file))),
                LastUpdated = File.GetLastWriteTimeUtc(file)
            }).ToList();
            app.Logger.LogInformation("{Count} promotions for {Name}", promotions.Count, name);
            return Results.Json(promotions);
        });

        app.MapGet("/api/DataFile/{name}", (string name, Guid dataFileGuid, HttpRequest request) =>
        {
            if (!Authorized(request)) return Results.Unauthorized();
            foreach (string file in Files(folder))
            {
                byte[] data = File.ReadAllBytes(file);
                byte[] hash = MD5.HashData(data);
                if (new Guid(hash) == dataFileGuid)
                {
                    app.Logger.LogInformation("Data file {File} for {Name}", file, name);
                    return Results.Json(new { DataFileGuid = dataFileGuid, Data = data, MimeType = "application/octet-stream", MD5Hash = Convert.ToHexString(hash) });
                }
            }
            return Results.NotFound();
        });

        // For the tester: queue a command for the next heartbeat, and read what a device sent.
        app.MapPost("/stub/commands/{name}/{command}", (string name, string command) =>
        {
            Device(name).Commands.Enqueue(command);
            return Results.Ok();
        });
        app.MapGet("/stub/received/{name}", (string name) =>
        {
            var device = Device(name);
            lock (device) return Results.Json(new { device.Heartbeats, device.Metadata, device.Messages });
        });

        return app;
    }

    private static IEnumerable<string> Files(string folder)
    {
        return Directory.Exists(folder)
            ? Directory.GetFiles(folder).Where(f => ImageExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()) || f.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase)).OrderBy(f => f)
            : Enumerable.Empty<string>();
    }
}
