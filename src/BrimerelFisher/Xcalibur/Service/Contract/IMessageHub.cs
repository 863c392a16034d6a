using System;
using System.Collections.Generic;
using BrimerelFisher.Xcalibur.Service.Contract.ViExtDataContracts;

namespace BrimerelFisher.Xcalibur.Service.Contract
{
    /// <summary>
    /// Exchanges data contracts with the other peers of the VI Extension.
    /// </summary>
    public interface IMessageHub : IDisposable
    {
        void Subscribe<T>(string subscriberId, Action<object, DateTime> action);

        void Unsubscribe<T>(string subscriberId);

        void RaiseEvent<T>(T dataContractToBeSent, List<RecipientType> recipients);
    }
}
