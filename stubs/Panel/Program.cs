// Stand-in for the GarvoRia sensor panel (mostek) and the league's servers: WebSocket bridge + plain HTTP on 127.0.0.1.
using System.Net;
using Panel;

int port = 7311;
string data = null;
for (int i = 0; i + 1 < args.Length; i++)
{
    if (args[i] == "--port") port = int.Parse(args[i + 1]);
    if (args[i] == "--data") data = args[i + 1];
}
var store = new Store(data ?? Store.FindData());
var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = Array.Empty<string>() });
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port));
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
var mostek = new Mostek(store, app.Lifetime);
app.UseWebSockets();
app.Run(async ctx =>
{
    if (ctx.WebSockets.IsWebSocketRequest) await mostek.Obsluz(await ctx.WebSockets.AcceptWebSocketAsync());
    else await store.Http(ctx);
});
Console.WriteLine($"[panel] stand-in panel on ws://127.0.0.1:{port}/mostek and http://127.0.0.1:{port}, data {store.Dir}");
_ = Task.Run(async () => { for (string l; (l = Console.ReadLine()) != null;) await mostek.Linia(l); });
app.Run();
