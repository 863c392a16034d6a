/*
 * Builds the accessor the resolver works through. A VirtualConfiguredAS is tried first; if it
 * reports no autosampler, a VirtualPaperSprayAS built with the logger and message hub is returned
 * instead. Each call creates new instances, and the caller owns the result.
 */
using System.ComponentModel.Composition;
using System.Diagnostics.CodeAnalysis;
using BrimerelFisher.UXLibrary.Common.Logging;
using BrimerelFisher.Xcalibur.Service.Contract;

namespace BrimerelFisher.Xcalibur.Service.ImplAcquisition.VirtualAutosamplerAccessor
{
    [ExcludeFromCodeCoverage]
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export(typeof(IVirtualAutosampler))]
    internal class VirtualAutosampler : IVirtualAutosampler
    {
        private readonly ILogger _logger;
        private readonly IMessageHub _msgHub;

        [ImportingConstructor]
        public VirtualAutosampler(
            ILogger logger,
            IMessageHub msgHub)
        {
            _logger = logger;
            _msgHub = msgHub;
        }

        public IVirtualAutosamplerAccessor GetVirtualAutosamplerAccessor()
        {
            IVirtualAutosamplerAccessor result = new VirtualConfiguredAS(_logger);
            if (!result.HasAutosampler) result = new VirtualPaperSprayAS(_logger, _msgHub);

            return result;
        }
    }
}
