/*
 * Registers seven integration adapters and seven auth handlers as singletons against shared
 * interfaces, so a consumer resolving IEnumerable of either interface receives every
 * implementation in registration order. Resolving a single IIntegrationAdapter or IAuthHandler
 * yields the last one registered, the Discord type.
 */
using Microsoft.Extensions.DependencyInjection;
using CYVITIX.Integration.Adapters.Discord;
using CYVITIX.Integration.Adapters.GoogleChat;
using CYVITIX.Integration.Adapters.HubSpot;
using CYVITIX.Integration.Adapters.MicrosoftTeams;
using CYVITIX.Integration.Adapters.Salesforce;
using CYVITIX.Integration.Adapters.Slack;
using CYVITIX.Integration.Adapters.Webhook;
using CYVITIX.Integration.Core.Contracts;

namespace CYVITIX.Integration.Adapters.DependencyInjection;

public static class IntegrationAdapterServiceCollectionExtensions
{
    public static IServiceCollection AddIntegrationAdapters(this IServiceCollection services)
    {
        // AddSingleton appends rather than replaces, so calling this method twice registers each
        // adapter twice.
        services.AddSingleton<IIntegrationAdapter, SalesforceAdapter>();
        services.AddSingleton<IIntegrationAdapter, HubSpotAdapter>();
        services.AddSingleton<IIntegrationAdapter, GenericWebhookAdapter>();
        services.AddSingleton<IIntegrationAdapter, SlackAdapter>();
        services.AddSingleton<IIntegrationAdapter, GoogleChatAdapter>();
        services.AddSingleton<IIntegrationAdapter, MicrosoftTeamsAdapter>();
        services.AddSingleton<IIntegrationAdapter, DiscordAdapter>();

        // The auth handlers follow the same order as the adapters above.
        services.AddSingleton<IAuthHandler, SalesforceAuthHandler>();
        services.AddSingleton<IAuthHandler, HubSpotAuthHandler>();
        services.AddSingleton<IAuthHandler, GenericWebhookAuthHandler>();
        services.AddSingleton<IAuthHandler, SlackAuthHandler>();
        services.AddSingleton<IAuthHandler, GoogleChatAuthHandler>();
        services.AddSingleton<IAuthHandler, MicrosoftTeamsAuthHandler>();
        services.AddSingleton<IAuthHandler, DiscordAuthHandler>();
        // Returning the same collection lets callers chain further registrations.
        return services;
    }
}
