/*
 * Tests for `MessageHub` delivery between two hub instances, the host's hub and a separate peer.
 * They cover subscribers keyed by name and message type, that `Unsubscribe` removes only the named
 * key, that subscribing again under one key swaps the handler, and that a failing send ends up in
 * the log.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BrimerelFisher.Xcalibur.Service.Contract.ViExtDataContracts;
using BrimerelFisher.Xcalibur.Service.ImplAcquisition.ViExtension;
using Xunit;

namespace BrimerelFisher.Xcalibur.Service.ImplAcquisition.Tests
{
    public class MessageHubTests
    {
        private static readonly List<RecipientType> All = new List<RecipientType> { RecipientType.All };

        [Fact]
        public void Subscriber_receives_what_another_peer_raises_until_it_unsubscribes()
        {
            using (var host = new TestHost())
            using (var peer = new MessageHub(host.Logger))
            {
                var hub = host.Hub;
                // Two keys listen for the response type and a third listens for the request type.
                // Only responses are raised, so the request subscriber must never add to
                // `received`.
                var received = new BlockingCollection<object>();
                var probe = new BlockingCollection<object>();
                hub.Subscribe<PaperSprayPlateInfoResponse>("subscriber", (message, time) => received.Add(message));
                hub.Subscribe<PaperSprayPlateInfoResponse>("probe", (message, time) => probe.Add(message));
                hub.Subscribe<PaperSprayPlateInfoRequest>("request", (message, time) => received.Add(message));

                var response = new PaperSprayPlateInfoResponse { IsPaperSprayInUse = true, AllPlateStrips = { "P1:A1" } };
                peer.RaiseEvent(response, All);
                Assert.True(received.TryTake(out var first, TimeSpan.FromSeconds(20)));
                Assert.Equal(response, first);
                // Both response subscribers receive the same message.
                Assert.True(probe.TryTake(out _, TimeSpan.FromSeconds(20)));

                hub.Unsubscribe<PaperSprayPlateInfoResponse>("subscriber");
                peer.RaiseEvent(response, All);
                // The probe still receives after "subscriber" is removed, which proves the second
                // message was delivered.
                Assert.True(probe.TryTake(out _, TimeSpan.FromSeconds(20)));
                // The pause gives a stale handler time to run before `received` is checked to be
                // empty.
                Thread.Sleep(500);
                Assert.Empty(received);

                // A send that fails is logged by the hub, not thrown on a pool thread.
                peer.RaiseEvent(response, null);
                // A null recipient list makes the send fail, and the failure shows up as a logged
                // message mentioning null.
                TestHost.Eventually(() => host.Logger.Messages.Any(m => m.Contains("null")));
            }
        }

        [Fact]
        public void Subscribing_again_replaces_the_handler()
        {
            using (var host = new TestHost())
            using (var peer = new MessageHub(host.Logger))
            {
                var hub = host.Hub;
                var first = 0;
                using (var second = new ManualResetEventSlim())
                {
                    hub.Subscribe<PaperSprayPlateInfoResponse>("subscriber", (message, time) => Interlocked.Increment(ref first));
                    // The second subscription uses the same key and type as the first, so it
                    // replaces the first.
                    hub.Subscribe<PaperSprayPlateInfoResponse>("subscriber", (message, time) => second.Set());

                    peer.RaiseEvent(new PaperSprayPlateInfoResponse(), All);
                    Assert.True(second.Wait(TimeSpan.FromSeconds(20)));
                    Thread.Sleep(500);
                    // After the pause, the first handler has never run.
                    Assert.Equal(0, first);
                }
            }
        }
    }
}
