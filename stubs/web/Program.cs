// Stand-in for the web services the client reaches over HTTP: the billing API (Billing.cs) and the
// release feed (ReleaseFeed.cs). One server, bound to loopback only:
//   dotnet run --project stubs/web -- --urls http://127.0.0.1:5199 [--releases <dir>]
using WebStub;

var builder = WebApplication.CreateBuilder(args);
var urls = builder.Configuration["urls"] ?? "http://127.0.0.1:5199";
foreach (var url in urls.Split(';', StringSplitOptions.RemoveEmptyEntries))
    if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || !uri.IsLoopback)
    {
        Console.Error.WriteLine($"web stand-in: only loopback addresses may be bound, not {url}");
        return 2;
    }
builder.WebHost.UseUrls(urls);
var app = builder.Build();
Billing.Map(app);
ReleaseFeed.Map(app, app.Configuration["releases"]);
app.Run();
return 0;
