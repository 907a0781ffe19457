// The library's example: an RpcServer with a service of its own, an RpcClient that calls it
// through a typed proxy, then both stop.
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;

using Obrotro.Networking.WebSocket.Rpc;

var listener = new TcpListener(IPAddress.Loopback, 0);
listener.Start();
var port = ((IPEndPoint)listener.LocalEndpoint).Port;
listener.Stop();

using var server = new RpcServer(new RpcOptions().AddServices(new RpcService<IGreeter, Greeter>()));
await server.StartServerAsync($"http://127.0.0.1:{port}/");

using var client = new RpcClient(new RpcOptions().AddProxies(new RpcProxy<IGreeter>()));
var connection = await client.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/"));
var greeter = connection.GetChannel<IGreeter>();

Console.WriteLine(greeter.Greet("world"));
Console.WriteLine($"2 + 3 = {await greeter.AddAsync(2, 3)}");

await client.StopAsync();
await server.StopAsync();
return 0;

[ServiceContract]
public interface IGreeter
{
    [OperationContract]
    string Greet(string name);

    [OperationContract]
    Task<int> AddAsync(int a, int b);
}

public class Greeter : IGreeter
{
    public string Greet(string name) => $"Hello, {name}!";

    public Task<int> AddAsync(int a, int b) => Task.FromResult(a + b);
}
