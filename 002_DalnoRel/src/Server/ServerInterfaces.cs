/*
 * Internal interfaces for an agent callback scope, credential settings and storage, and undo
 * record tracking, plus a public WebSocket transport abstraction. Each interface puts a concrete
 * dependency behind a small set of calls.
 */
using System;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace DalnoRel.Server
{
    internal interface IAgentCallbackScope
    {
        void Enter();
        void Exit();
        bool IsActive { get; }
        AgentCallbackScopeBalance TakeBalance();
    }

    internal interface ICredentialSettings
    {
        bool TryGetString(string key, out string value);
        void SetString(string key, string value);
        void DeleteItem(string key);
        void Save();
    }

    internal interface ICredentialStore
    {
        /// <summary>
        /// Load reports through a CredentialLoadResult, while Save and Delete return a
        /// CredentialWriteOutcome of either Persisted or NotPersisted.
        /// </summary>
        CredentialLoadResult Load(string key);
        CredentialWriteOutcome Save(string key, string value);
        CredentialWriteOutcome Delete(string key);
    }

    internal interface IUndoRecordRegistry
    {
        /// <summary>
        /// stepNumber and the SetSelfUndoSerial argument are nullable, so a record may have no step
        /// number and the self serial may be set to null.
        /// </summary>
        void Register(uint serialNumber, string label, int? stepNumber);
        void SetSelfUndoSerial(uint? serialNumber);
        void Forget(uint serialNumber);
        int CountUndoRecordsFrom(uint anchorSerial);
        void SetSuppressAllUndoEvents(bool suppress);
    }

    public interface IWebSocketTransport : IDisposable
    {
        WebSocketState State { get; }
        WebSocketCloseStatus? CloseStatus { get; }
        string CloseStatusDescription { get; }
        Task ConnectAsync(Uri uri, CancellationToken cancellationToken);
        Task SendAsync(byte[] bytes, CancellationToken cancellationToken);
        Task<TransportFrame> ReceiveAsync(CancellationToken cancellationToken);
        Task CloseOutputAsync(WebSocketCloseStatus closeStatus, string statusDescription, CancellationToken cancellationToken);
        void Abort();
    }
}
