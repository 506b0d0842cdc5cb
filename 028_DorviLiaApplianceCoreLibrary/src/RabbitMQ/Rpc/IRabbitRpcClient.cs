/*
 * Contract for request-reply calls with a default 10000 ms timeout. One overload takes wrapped
 * messages and the other takes bare payloads.
 */
using DorviLia.Appliance.Core.Library.RabbitMQ.Models;

namespace DorviLia.Appliance.Core.Library.RabbitMQ.Rpc;

public interface IRabbitRpcClient
{
    Task<Message<TOutput>> RequestAsync<TInput, TOutput>(Message<TInput> requestMessage, int timeoutMilliseconds = 10000);
    Task<TOutput> RequestAsync<TInput, TOutput>(TInput requestMessage, int timeoutMilliseconds = 10000);
}
