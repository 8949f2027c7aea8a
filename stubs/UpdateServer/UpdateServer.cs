// Stand-in for the Clementine update service (https://api.updates.example/), which cannot be had outside production.
// It serves what a publisher put in a release folder: the release manifest `<channel>-<arch>.json` at
// GET updates/windows/<channel>.json?arch=x64|arm64 (404 while nothing is published), and installer files at
// GET installers/<file name>, optionally throttled to a number of bytes per second (a slow or stalling mirror).
// Start: dotnet run --project stubs/UpdateServer -- http://127.0.0.1:5081 <release folder>
namespace Clementine.Stubs;

public static class UpdateServer
{
    public static async Task Main(string[] args)
    {
        var app = await StartAsync(args[0], args[1]);
        await app.WaitForShutdownAsync();
    }

    public static async Task<WebApplication> StartAsync(string url, string releaseDirectory, int bytesPerSecond = 0)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls(url);
        var app = builder.Build();

        app.MapGet("/updates/windows/{channel}.json", (string channel, string arch) =>
        {
            var path = Path.Combine(releaseDirectory, Path.GetFileName($"{channel}-{arch}.json"));
            return File.Exists(path) ? Results.File(path, "application/json") : Results.NotFound();
        });

        app.MapGet("/installers/{fileName}", async (HttpContext context, string fileName) =>
        {
            var path = Path.Combine(releaseDirectory, Path.GetFileName(fileName));
            if (!File.Exists(path))
            {
                context.Response.StatusCode = StatusCodes.Status404NotFound;
                return;
            }

            await using var file = File.OpenRead(path);
            context.Response.ContentType = "application/octet-stream";
            context.Response.ContentLength = file.Length;
            if (bytesPerSecond <= 0)
            {
                await file.CopyToAsync(context.Response.Body, context.RequestAborted);
                return;
            }

            var buffer = new byte[bytesPerSecond];
            int read;
            while ((read = await file.ReadAsync(buffer, context.RequestAborted)) > 0)
            {
                await context.Response.Body.WriteAsync(buffer.AsMemory(0, read), context.RequestAborted);
                await context.Response.Body.FlushAsync(context.RequestAborted);
                await Task.Delay(TimeSpan.FromSeconds(1), context.RequestAborted);
            }
        });

        await app.StartAsync();
        return app;
    }
}
