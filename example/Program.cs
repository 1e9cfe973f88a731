/*
 * Pushes each command-line text into a data store with a five-minute timeout, then prints its
 * token, a peek and a pull.
 */
using Galvaza.Shared.Services.DataStore;
using Microsoft.Extensions.DependencyInjection;

if (args.Length == 0)
{
    Console.WriteLine("usage: dotnet run --project example -- TEXT [TEXT ...]");
    return;
}

var services = new ServiceCollection();
services.AddDataStore(TimeSpan.FromMinutes(5));
var store = services.BuildServiceProvider().GetRequiredService<IDataStoreService>();

var tokens = new List<DataToken>();
foreach (var text in args)
{
    DataToken token = store.Push(text);
    tokens.Add(token);
    Console.WriteLine($"pushed: {token}");
    Console.WriteLine($"peeked: {store.Peek(token)}");
    Console.WriteLine($"pulled: {store.Pull(token)}");
}

try
{
    // The first token was already pulled, so this second pull throws and its message is printed.
    store.Pull(tokens[0]);
}
catch (KeyNotFoundException ex)
{
    Console.WriteLine(ex.Message);
}
