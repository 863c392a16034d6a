/*
 * Routes VI Extension messages between this process and its peers. RaiseEvent serializes an object
 * to XML and sends it through a lazily created client, while events raised by that client are
 * fanned out to the handlers registered for the message type. A message is tagged with
 * typeof(T).GUID, and Subscriptions keys handlers by the same GUID, so a handler subscribed for T
 * receives events raised with T. Incoming bodies are deserialized once per subscriber into the
 * type it registered, and the handlers run in parallel. Dispose detaches from the client's static
 * events and clears the subscriptions.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using BrimerelFisher.Foundation.Acquisition;
using BrimerelFisher.Foundation.Enterprise.Client;
using BrimerelFisher.UXLibrary.Common.Logging;
using BrimerelFisher.Xcalibur.Service.Contract;
using BrimerelFisher.Xcalibur.Service.Contract.ViExtDataContracts;

namespace BrimerelFisher.Xcalibur.Service.ImplAcquisition.ViExtension
{
    [ExcludeFromCodeCoverage]
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export(typeof(IMessageHub))]
    public class MessageHub : IMessageHub
    {
        private const int BroadcastTimeout = 0;
        /// <summary>
        /// Keyed by message-type GUID, then by subscriber id; broadcasts work on a snapshot array,
        /// so concurrent registration or removal does not change a broadcast in progress.
        /// </summary>
        private readonly Subscriptions _subscriptions;
        private readonly ILogger _logger;
        private bool _isDisposed;

        /// <summary>
        /// Created on the first use of Value, which RaiseEvent triggers; Dispose checks
        /// IsValueCreated first, so disposing never constructs a client.
        /// </summary>
        private readonly Lazy<DataAquisitionClient> _viExtClient = new Lazy<DataAquisitionClient>(() =>
            new DataAquisitionClient(SystemIdentityUtility.IpAddressOnThisMachine));

        [ImportingConstructor]
        public MessageHub(ILogger logger)
        {
            _logger = logger;
            _subscriptions = new Subscriptions(_logger);
            // The events are static, so these handlers stay attached to the client type until
            // Dispose removes them.
            DataAquisitionClient.EventRaised += MsgHandlerEventRaised;
            DataAquisitionClient.ResponseRaised += MsgHandlerResponseRaised;
        }

        public void Subscribe<T>(string subscriberId, Action<object, DateTime> action)
        {
            EnsureNotNull(action);

            _subscriptions.Register<T>(subscriberId, action);
        }

        public void Unsubscribe<T>(string subscriberId)
        {
            // Overload resolution picks the string version here, so an empty or whitespace-only id
            // is rejected as well as null.
            EnsureNotNull(subscriberId);

            _subscriptions.UnRegister<T>(subscriberId);
        }

        /// <summary>
        /// async void: the caller cannot observe a failure in the task, so it is logged there.
        /// </summary>
        public async void RaiseEvent<T>(T dataContractToBeSent, List<RecipientType> recipients)
        {
            EnsureNotNull(dataContractToBeSent);
            await Task.Run(() =>
            {
                try
                {
                    // Blocks a thread-pool thread, polling every 100 ms until the client reports
                    // that it is registered, before anything is sent.
                    while (!_viExtClient.Value.IsRegistered())
                    {
                        Thread.Sleep(100);
                    }

                    var xmlDataContract = DataSerializer.ToXml(dataContractToBeSent);
                    // The type GUID of T becomes the message type, which receivers look up in
                    // their subscriptions.
                    var message = new VIExtensionMessage(DateTime.Now, _viExtClient.Value.MyPeerType, ExchangeType.Event,
                        typeof(T).GUID, xmlDataContract);
                    _viExtClient.Value.RaiseEvent(recipients.ConvertTo(), message);
                }
                catch (Exception ex)
                {
                    _logger?.LogError(ex);
                }
            }).ConfigureAwait(false);
        }

        public void Dispose()
        {
            if (!_isDisposed)
            {
                try
                {
                    _isDisposed = true;
                    DataAquisitionClient.EventRaised -= MsgHandlerEventRaised;
                    DataAquisitionClient.ResponseRaised -= MsgHandlerResponseRaised;
                    if (_viExtClient.IsValueCreated)
                    {
                        _viExtClient.Value?.Dispose();
                    }

                    Clear();
                }
                catch (Exception ex)
                {
                    _logger?.LogError(ex);
                }
            }
        }

        private void MsgHandlerResponseRaised(string peerType, Guid requestId, VIExtensionMessage msg)
        {
        }

        private void MsgHandlerEventRaised(string peerType, VIExtensionMessage msg)
        {
            // select on broadcast
            var clients = _subscriptions.GetTheLatestSubscriptions(msg.MessageType);
            ParallelBroadcast(clients, msg, BroadcastTimeout);
        }

        private void ParallelBroadcast(Subscription[] clients, VIExtensionMessage msg, int timeout)
        {
            var exceptions = new ConcurrentQueue<Exception>();
            // Only a nonzero timeout gets a timed cancellation: with 0 the token is never
            // cancelled, while for example 5 cancels after five seconds and handlers that have not
            // started by then are skipped.
            var cancellationTokenSource = (timeout == BroadcastTimeout)
                ? new CancellationTokenSource()
                : new CancellationTokenSource(TimeSpan.FromSeconds(timeout));
            var options = new ParallelOptions {CancellationToken = cancellationTokenSource.Token};
            var token = options.CancellationToken;
            try
            {
                Parallel.ForEach(clients, options, c =>
                {
                    try
                    {
                        if (!string.IsNullOrWhiteSpace(msg.MessageBody))
                        {
                            // Each subscriber gets its own object, deserialized into the type it
                            // registered; a message with an empty body reaches no handler.
                            Process(DataSerializer.FromXml(msg.MessageBody, c.MsgType), token, c, msg.DateTime);
                        }
                    }
                    catch (Exception ex)
                    {
                        exceptions.Enqueue(ex);
                    }
                });
            }
            catch (OperationCanceledException ex)
            {
                exceptions.Enqueue(ex);
            }
            finally
            {
                cancellationTokenSource.Dispose();
            }

            // Failures from the handlers are collected and rethrown together once the loop ends,
            // so one failing handler does not stop the others.
            if (exceptions.Count > 0)
            {
                var ex = new AggregateException(exceptions);
                _logger?.LogError(ex.Flatten());
                throw ex;
            }
        }

        private void Process(object data, CancellationToken token, Subscription c, DateTime msgDateTime)
        {
            if (!token.IsCancellationRequested)
            {
                 c.Handler(data, msgDateTime);
            }
        }

        private void Clear()
        {
            _subscriptions.Clear();
        }

        private void EnsureNotNull(object obj)
        {
            if (obj == null)
            {
                _logger?.LogError("obj cannot be NULL");
                throw new NullReferenceException("obj");
            }
        }

        private void EnsureNotNull(string obj)
        {
            if (string.IsNullOrWhiteSpace(obj))
            {
                _logger?.LogError("obj cannot be NULL");
                throw new NullReferenceException("obj");
            }
        }
    }
}
