/*
 * Defines the two contracts a connector implements, fetch for bringing a client up and sync for
 * reading the phone list, plus the result codes fetches return; the host finds implementations by
 * these interface types.
 */
using System.Collections.Generic;
using FetchIT.Core.DatabaseModels;
using FetchIT.Core.Settings;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace CRM_SDK
{
    /// <summary>Brings the practice program to the front on a caller's client.</summary>
    public interface IClientFetch
    {
        CRMOpeningResult FetchClient(PhoneClient client);
        void Setup(FetchClientSettings settings);
        CRMOpeningResult FetchUnknownClient(IncomingCallMQTT incomingCall);
    }

    /// <summary>Reads the practice program's client phone list.</summary>
    public interface IClientSync
    {
        delegate void ClientUpdateDelegate(PhoneClient client);
        event ClientUpdateDelegate ClientUpdate;
        List<PhoneClient> RunSync();
        void SetupConfiguration(IConfiguration configuration);
        void SetupLogger(ILogger logger);
    }

    /// <summary>
    /// Holds two naming sets for like outcomes: the tests expect AVIMark to give CrmNotRunning and
    /// Impromed to give process_not_running or default_client.
    /// </summary>
    public enum CRMOpeningResult
    {
        CrmNotRunning,
        MultipleCRMRunning,
        FailedToOpenClient,
        OpenedSuccess,
        default_client,
        process_not_running,
        multiple_instances_of_process_running,
        fetch_success,
    }
}
