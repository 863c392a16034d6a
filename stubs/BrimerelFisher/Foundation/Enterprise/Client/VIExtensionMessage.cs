// Stand-in for the instrument platform's VI Extension message.
using System;

namespace BrimerelFisher.Foundation.Enterprise.Client
{
    /// <summary>
    /// A message between VI Extension peers; the message type is the GUID of the data contract in the body.
    /// </summary>
    public class VIExtensionMessage
    {
        public VIExtensionMessage(DateTime dateTime, string peerType, ExchangeType exchangeType, Guid messageType, string messageBody)
        {
            DateTime = dateTime;
            MessageType = messageType;
            MessageBody = messageBody;
        }

        public DateTime DateTime { get; }

        public Guid MessageType { get; }

        public string MessageBody { get; }
    }
}
