/*
 * Tests for the autosampler provider that `TestHost` exposes, driven in two ways. One is the
 * static device settings on `AutoSamplerAccessorClient`: tray sizes, default tray, injection
 * volume and tray dialog. The other is paper-spray plate information that a separate `MessageHub`
 * peer raises to all recipients. The plate tests set `RevalidateVialsRequest` before sending and
 * wait on a semaphore it releases, so each check starts only after the provider has taken in the
 * new plates. The checks then follow how `GetNextAutosamplerVial` and `ValidateVial` walk plate
 * strips and barcodes, with and without an elevator module. They also check how `UsedValidVials`
 * reserves a vial for one id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using BrimerelFisher.Foundation.Acquisition;
using BrimerelFisher.Foundation.Enterprise.Client;
using BrimerelFisher.Xcalibur.Service.Contract;
using BrimerelFisher.Xcalibur.Service.Contract.Constants;
using BrimerelFisher.Xcalibur.Service.Contract.DataModel;
using BrimerelFisher.Xcalibur.Service.Contract.ViExtDataContracts;
using BrimerelFisher.Xcalibur.Service.ImplAcquisition.ViExtension;
using Xunit;

namespace BrimerelFisher.Xcalibur.Service.ImplAcquisition.Tests
{
    public class AutosamplerTests
    {
        /// <summary>
        /// The VI Extension peer that answers with the plate information.
        /// </summary>
        private static readonly MessageHub Peer = new MessageHub(new TestLogger());

        /// <summary>
        /// Puts a device in place with two trays. The number given to each tray behaves as its
        /// highest vial: vial 40 validates in Rack A, while vial 11 fails in Rack B, which holds
        /// 10.
        /// </summary>
        private static void ConfiguredAutosampler()
        {
            AutoSamplerAccessorClient.Trays["Rack A"] = 40;
            AutoSamplerAccessorClient.Trays["Rack B"] = 10;
            AutoSamplerAccessorClient.DefaultTrayName = "Rack A";
            AutoSamplerAccessorClient.InjectionVolumeDefault = 5;
        }

        [Fact]
        public void Configured_autosampler_answers()
        {
            // The setup lambda configures the device for this host, and every assertion below
            // depends on it having taken effect by the time `host.Autosampler` is read.
            using (var host = new TestHost(() =>
            {
                ConfiguredAutosampler();
                AutoSamplerAccessorClient.InjectionVolumeLimits = new InjectionVolLimits(1, 50);
                AutoSamplerAccessorClient.TrayDialog = true;
            }))
            {
                var autosampler = host.Autosampler;
                Assert.True(autosampler.HasAutosampler);
                Assert.Equal(VirtualAutosamplerType.AS40, autosampler.VirtualType);
                // Tray names come back in the order the trays were added.
                Assert.Equal(new[] { "Rack A", "Rack B" }, autosampler.GetAutosamplerTrayNames());
                Assert.Equal("Rack A", autosampler.GetAutosamplerDefaultTrayName());
                Assert.Equal(5, autosampler.GetInjectionVolumeDefault());
                Assert.Equal(1, autosampler.GetInjectionVolumeLowLimit());
                Assert.Equal(50, autosampler.GetInjectionVolumeHighLimit());
                // The next vial is the number one past the given one, so 3 in Rack B gives 4,
                // which is still within that tray's 10.
                Assert.Equal("4", autosampler.GetNextAutosamplerVial("3", "Rack B"));
                Assert.True(autosampler.HasTrayDialog());
                // Vial 40 is the last vial in Rack A and passes; vial 11 is one past Rack B's 10
                // and fails.
                Assert.True(autosampler.ValidateVial("40", "Rack A", false, "s1"));
                Assert.False(autosampler.ValidateVial("11", "Rack B", false, "s1"));
            }
        }

        [Fact]
        public void Resolver_fallbacks_and_default_tray_retry()
        {
            // No device is configured here, so every call below falls back to a fixed answer.
            using (var host = new TestHost())
            {
                var autosampler = host.Autosampler;
                Assert.False(autosampler.HasAutosampler);
                Assert.Equal(VirtualAutosamplerType.None, autosampler.VirtualType);
                Assert.Empty(autosampler.GetAutosamplerTrayNames());
                Assert.Equal(string.Empty, autosampler.GetAutosamplerDefaultTrayName());
                // The fallbacks are a default volume of 10, a low limit of 0 and a high limit of
                // 1000.
                Assert.Equal(10, autosampler.GetInjectionVolumeDefault());
                Assert.Equal(0, autosampler.GetInjectionVolumeLowLimit());
                Assert.Equal(1000, autosampler.GetInjectionVolumeHighLimit());
                Assert.Equal("1", autosampler.GetNextAutosamplerVial(string.Empty, string.Empty));
                // The number in the vial name is what gets incremented, so 12A gives 13. Both an
                // empty name and s0000 give 1.
                Assert.Equal("13", autosampler.GetNextAutosamplerVial("12A", string.Empty));
                Assert.Equal("1", autosampler.GetNextAutosamplerVial("s0000", string.Empty));
                Assert.False(autosampler.HasTrayDialog());
                // With no autosampler, any vial in any tray passes validation.
                Assert.True(autosampler.ValidateVial("anything", "any tray", true, "s1"));

                // Once an autosampler connects, Reload reads its defaults.
                ConfiguredAutosampler();
                // The device was configured after the host was built, so only `Reload` makes the
                // new default tray and volume visible.
                autosampler.Reload();
                Assert.Equal("Rack A", autosampler.GetAutosamplerDefaultTrayName());
                Assert.Equal(5, autosampler.GetInjectionVolumeDefault());
            }

            using (var host = new TestHost(ConfiguredAutosampler))
            {
                var autosampler = host.Autosampler;
                // An empty tray name is retried with the default tray; a named tray is not.
                Assert.Equal("1", autosampler.GetNextAutosamplerVial(string.Empty, string.Empty));
                // The tray name is empty, so Rack A is used in its place; Rack A holds 40, so 2 is
                // followed by 3.
                Assert.Equal("3", autosampler.GetNextAutosamplerVial("2", string.Empty));
                // Rack B holds 10, so nothing follows vial 10, and there is no retry because a
                // tray was named. `InjectionVolumeLimits` is not set in this host, and the high
                // limit reads 0 rather than the no-device fallback of 1000.
                Assert.Equal(string.Empty, autosampler.GetNextAutosamplerVial("10", "Rack B"));
                // The device has no injection volume limits.
                Assert.Equal(0, autosampler.GetInjectionVolumeHighLimit());
            }
        }

        [Fact]
        public void Paper_spray_plates_arrive_through_the_message_hub()
        {
            using (var host = new TestHost())
            using (var revalidated = new SemaphoreSlim(0))
            {
                var autosampler = host.Autosampler;
                // The provider calls this once newly arrived plates have been applied. Each
                // `Release` lets exactly one `Wait` through.
                autosampler.RevalidateVialsRequest = () => revalidated.Release();
                Assert.False(autosampler.HasAutosampler);

                // The strips are sent partly in lower case, yet the next vial comes back as P1:A1,
                // so names are upper-cased on arrival.
                Send(Plates(false, "p1:a1", "P1:A2", "P1:B1"));
                Assert.True(revalidated.Wait(TimeSpan.FromSeconds(20)));
                Assert.True(autosampler.HasAutosampler);
                Assert.Equal(VirtualAutosamplerType.PaperSpray, autosampler.VirtualType);
                Assert.Equal("P1:A1", autosampler.GetNextAutosamplerVial(string.Empty, string.Empty));
                Assert.Equal("P1:A2", autosampler.GetNextAutosamplerVial("P1:A1", string.Empty));
                Assert.True(autosampler.ValidateVial("P1:A2", string.Empty, false, "s1"));
                // P1:C1 is not among the sent strips and fails.
                Assert.False(autosampler.ValidateVial("P1:C1", string.Empty, false, "s1"));

                // Reloading the autosampler leaves the other subscribers of the shared hub in place.
                using (var received = new ManualResetEventSlim())
                {
                    // A second subscriber registers for the same message type on the host's hub
                    // under its own key, "other".
                    host.Hub.Subscribe<PaperSprayPlateInfoResponse>("other", (message, time) => received.Set());
                    autosampler.Reload();
                    Send(Plates(false, "P2:A1"));
                    // This handler fires after `Reload`, which shows that the reload did not clear
                    // the hub's other subscriptions.
                    Assert.True(received.Wait(TimeSpan.FromSeconds(20)));
                }
            }
        }

        [Fact]
        public void Paper_spray_rules_without_elevator()
        {
            using (var host = new TestHost())
            using (var revalidated = new SemaphoreSlim(0))
            {
                var autosampler = PaperSpray(host, revalidated, Plates(false, "P1:A1", "P1:A2", "P1:B1"));

                // The next plate strip stays on the same side; barcodes count up to the strip limit.
                Assert.Equal(string.Empty, autosampler.GetNextAutosamplerVial("P1:A2", string.Empty));
                // Barcodes on side A count up, A3 to A4. Nothing follows A12, and A13 is rejected
                // further down.
                Assert.Equal("XA:A4", autosampler.GetNextAutosamplerVial("XA:A3", string.Empty));
                Assert.Equal(string.Empty, autosampler.GetNextAutosamplerVial("XA:A12", string.Empty));
                Assert.Equal(string.Empty, autosampler.GetNextAutosamplerVial("P1:A", string.Empty));

                // `UsedValidVials` maps a vial to the id that holds it. The vial stays valid for
                // that id and is refused to any other.
                autosampler.UsedValidVials["P1:A1"] = "s1";
                Assert.True(autosampler.ValidateVial("P1:A1", string.Empty, false, "s1"));
                Assert.False(autosampler.ValidateVial("P1:A1", string.Empty, false, "s2"));
                Assert.False(autosampler.ValidateVial("P1:B1", string.Empty, false, "s2"));
                Assert.True(autosampler.ValidateVial("P1:A2", string.Empty, false, "s2"));
                // While P1:A1 is held by s1, barcode XA:A1 is refused to s2, yet XA:A5 is
                // accepted.
                Assert.False(autosampler.ValidateVial("XA:A1", string.Empty, false, "s2"));
                Assert.True(autosampler.ValidateVial("XA:A5", string.Empty, false, "s2"));
                Assert.False(autosampler.ValidateVial("XA:A13", string.Empty, false, "s2"));
                Assert.False(autosampler.ValidateVial("XB:A5", string.Empty, false, "s2"));
                Assert.False(autosampler.ValidateVial("P1:A", string.Empty, false, "s2"));
            }
        }

        [Fact]
        public void Paper_spray_rules_with_elevator()
        {
            using (var host = new TestHost())
            using (var revalidated = new SemaphoreSlim(0))
            {
                // With an elevator, the plate and barcode lists are filled directly instead of
                // through `AllPlateStrips`.
                var plates = Plates(true);
                plates.PlateStrips.AddRange(new[] { "P1:A1", "P1:B1" });
                plates.BarcodeStrips.AddRange(new[] { "XA:A1", "XA:A2" });
                var autosampler = PaperSpray(host, revalidated, plates);

                // Plate and barcode strips are walked in their lists, across sides.
                Assert.Equal("P1:A1", autosampler.GetNextAutosamplerVial(string.Empty, string.Empty));
                Assert.Equal("P1:B1", autosampler.GetNextAutosamplerVial("P1:A1", string.Empty));
                Assert.Equal("XA:A2", autosampler.GetNextAutosamplerVial("XA:A1", string.Empty));
                Assert.Equal(string.Empty, autosampler.GetNextAutosamplerVial("XA:A2", string.Empty));

                // A plate strip whose barcode is used by another id is taken too.
                autosampler.UsedValidVials["XA:A1"] = "s1";
                // P1:A1 and XA:A1 are each first in their lists, and P1:A1 is refused to s2 once
                // XA:A1 is held by s1.
                Assert.False(autosampler.ValidateVial("P1:A1", string.Empty, false, "s2"));
                Assert.True(autosampler.ValidateVial("P1:B1", string.Empty, false, "s2"));
                Assert.True(autosampler.ValidateVial("XA:A2", string.Empty, false, "s2"));
                // XA:A3 is not in the barcode list and fails.
                Assert.False(autosampler.ValidateVial("XA:A3", string.Empty, false, "s2"));

                // Without plate strips, barcodes are checked by their format and move on to the other side.
                Send(Plates(true, "P1:A1", "P1:B1"));
                Assert.True(revalidated.Wait(TimeSpan.FromSeconds(20)));
                // After XA:A12 the walk goes on to side B and returns XA:B1, where the no-elevator
                // case returns nothing.
                Assert.Equal("XA:B1", autosampler.GetNextAutosamplerVial("XA:A12", string.Empty));
                Assert.True(autosampler.ValidateVial("P1:B1", string.Empty, false, "s2"));
                Assert.True(autosampler.ValidateVial("XA:A7", string.Empty, false, "s2"));
                // A13 is past the strip limit of 12 and still fails.
                Assert.False(autosampler.ValidateVial("XA:A13", string.Empty, false, "s2"));
            }
        }

        [Fact]
        public void Paper_spray_ignores_duplicate_and_older_responses()
        {
            using (var host = new TestHost())
            using (var revalidated = new SemaphoreSlim(0))
            {
                var autosampler = PaperSpray(host, revalidated, Plates(false, "P1:A1"));

                // Content identical to what is already loaded is logged as old or duplicate and is
                // not applied.
                Send(Plates(false, "P1:A1"));
                TestHost.Eventually(() => host.Logger.Messages.Count(m => m.Contains("[Old/Duplicate]")) == 1);

                // A response stamped a minute in the past is serialized to XML and raised through
                // a `DataAquisitionClient`, which bypasses the hub. It too is logged as old or
                // duplicate.
                var older = new VIExtensionMessage(DateTime.Now.AddMinutes(-1), "peer", ExchangeType.Event,
                    typeof(PaperSprayPlateInfoResponse).GUID, Xml(Plates(false, "P2:A1")));
                new DataAquisitionClient("peer").RaiseEvent(new[] { "All" }, older);
                TestHost.Eventually(() => host.Logger.Messages.Count(m => m.Contains("[Old/Duplicate]")) == 2);

                // A count of zero shows that neither rejected response triggered a revalidation.
                Assert.Equal(0, revalidated.CurrentCount);
                Assert.Equal("P1:A1", autosampler.GetNextAutosamplerVial(string.Empty, string.Empty));

                // Paper spray no longer in use.
                Send(new PaperSprayPlateInfoResponse());
                Assert.True(revalidated.Wait(TimeSpan.FromSeconds(20)));
                Assert.False(autosampler.HasAutosampler);
            }
        }

        /// <summary>
        /// The host's autosampler once the paper-spray plates have arrived.
        /// </summary>
        private static IAutosamplerProvider PaperSpray(TestHost host, SemaphoreSlim revalidated, PaperSprayPlateInfoResponse plates)
        {
            var autosampler = host.Autosampler;
            // The callback is set before the plates are sent, so the release cannot happen before
            // anyone listens for it.
            autosampler.RevalidateVialsRequest = () => revalidated.Release();
            Send(plates);
            Assert.True(revalidated.Wait(TimeSpan.FromSeconds(20)));
            return autosampler;
        }

        /// <summary>
        /// Builds a response in which paper spray is in use, with the given strips as
        /// `AllPlateStrips`.
        /// </summary>
        private static PaperSprayPlateInfoResponse Plates(bool elevator, params string[] allPlateStrips)
        {
            return new PaperSprayPlateInfoResponse
            {
                IsPaperSprayInUse = true,
                IsElevatorModulePresent = elevator,
                AllPlateStrips = allPlateStrips.ToList()
            };
        }

        /// <summary>
        /// Sends the response as the VI Extension peer would.
        /// </summary>
        private static void Send(PaperSprayPlateInfoResponse response)
        {
            // Goes out through the static `Peer` hub shared by all tests in this class, addressed
            // to every recipient.
            Peer.RaiseEvent(response, new List<RecipientType> { RecipientType.All });
        }

        /// <summary>
        /// Produces the data-contract XML of an object, used as the payload of a raw
        /// `VIExtensionMessage`.
        /// </summary>
        private static string Xml(object dataContract)
        {
            using (var writer = new StringWriter())
            {
                // The inner `using` disposes the `XmlWriter`, which flushes it before
                // `writer.ToString` reads the text.
                using (var xml = System.Xml.XmlWriter.Create(writer))
                {
                    new DataContractSerializer(dataContract.GetType()).WriteObject(xml, dataContract);
                }

                return writer.ToString();
            }
        }
    }
}
