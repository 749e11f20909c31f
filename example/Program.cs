// A host using the library: it registers logging, the HTTP client factory, the IntegrationOAuth
// settings (from environment variables such as IntegrationOAuth__Providers__hubspot__ClientId) and
// the adapters, then sends a system alert through the adapter whose code is given:
//   dotnet run --project example -- slack http://127.0.0.1:5080/hooks/slack "Subject: Disk almost full"
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using CYVITIX.Integration.Adapters.DependencyInjection;
using CYVITIX.Integration.Core.Configuration;
using CYVITIX.Integration.Core.Contracts;
using CYVITIX.Integration.Core.Entities;
using CYVITIX.Services.Messaging.Integration;

if (args.Length != 3)
{
    Console.Error.WriteLine("usage: Example <adapter-code> <webhook-url> <alert text>");
    return 2;
}

var configuration = new ConfigurationBuilder().AddEnvironmentVariables().Build();
var services = new ServiceCollection();
services.AddLogging(logging => logging.AddConsole());
services.AddHttpClient();
services.Configure<IntegrationOAuthOptions>(configuration.GetSection(IntegrationOAuthOptions.SectionName));
services.AddIntegrationAdapters();

await using var provider = services.BuildServiceProvider();
var adapters = provider.GetServices<IIntegrationAdapter>().ToList();
var adapter = adapters.FirstOrDefault(a => a.Code == args[0]);
if (adapter is null)
{
    Console.Error.WriteLine($"no adapter '{args[0]}'; the codes are: {string.Join(", ", adapters.Select(a => a.Code))}");
    return 2;
}

var context = new IntegrationContext
{
    Connection = new TenantIntegration { InstanceUrl = args[1], DisplayName = "Example" },
    TenantCode = "example",
};
var alert = new MessagePayload { Title = "Example alert", Text = args[2], Severity = "warning" };

var result = await adapter.SendMessageAsync(context, alert, CancellationToken.None);
Console.WriteLine($"{result.Outcome}: object {result.ObjectType}, id {result.RemoteId}, error class {result.ErrorClass}, message {result.Message}");
return result.Outcome == AdapterOutcome.Success ? 0 : 1;
