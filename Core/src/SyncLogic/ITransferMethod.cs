/*
 * Describes a transport that sends or receives a SynchArchive between endpoints set through
 * SetSource and SetDestination, raising SynchProgressUpdate as it goes. Each implementation
 * reports its supported data types, label, SyncTransferMethod and temporary package location.
 */
using System;
using System.Collections.Generic;

namespace Core.SyncLogic
{
    interface ITransferMethod
    {
        List<SyncDataType> DataTypeCapabilities { get; }
        
        void SetSource(string source);
        void SetDestination(string destination);
        bool SendSynchArchive(SynchArchive synchArchive);
        SynchArchive ReceiveSynchArchive();

        string Label { get; }
        SyncTransferMethod Type { get; }
        
        event SyncManager.SynchManagerProgressEventHandler SynchProgressUpdate;
        
        string PackageTempLocation { get; }  
    }
}
