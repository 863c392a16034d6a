/*
 * Holds one subscription: a subscriber id, a data contract Guid, the message type, and a callback
 * taking the message and a time.
 */
using System;

namespace BrimerelFisher.Xcalibur.Service.ImplAcquisition.ViExtension
{
    internal sealed class Subscription
    {
        internal Subscription(string subscriberId, Guid dataContractId, Action<object, DateTime> action, Type msgType)
        {
            SubscriberId = subscriberId;
            DataContractId = dataContractId;
            Handler = action;
            MsgType = msgType;
        }

        public string SubscriberId { get; }
        public Guid DataContractId { get; }
        public Type MsgType { get; }
        /// <summary>
        /// Only the handler has a setter, so it can be swapped while the identity stays fixed.
        /// </summary>
        public Action<object, DateTime> Handler { get; set; }
    }
}
