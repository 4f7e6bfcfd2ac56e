/*
 * Declares a named-pipe IPC endpoint that can start and stop, send text or notify events, and add
 * or remove server pipe streams.
 */
using HealthMonitor.Shared.Dto;
using System.IO.Pipes;

namespace HealthMonitor.Core.Services;

public interface IIPCServerService
{
    public Task StartClient();
    public Task StopClient();
    public Task SendMessage(string message);
    public Task SendNotifyEvent(NotifyEvent notifyEvent);
    public Task AddIPCStream(NamedPipeServerStream namedPipeServerStream);
    public Task RemoveIPCStream(NamedPipeServerStream namedPipeServerStream);
}
