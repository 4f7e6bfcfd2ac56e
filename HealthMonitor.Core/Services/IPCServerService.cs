/*
 * Sends text one way over a local named pipe, with the pipe name chosen from the current service
 * type. StartClient connects and wraps the pipe in a UTF-8 writer. SendMessage calls StartClient
 * again when the pipe is missing or disconnected, then writes and flushes one line.
 * SendNotifyEvent turns an event into such a line, and StopClient disposes the pipe so the next
 * send reconnects. Each of these methods logs exceptions instead of throwing them.
 */
using Microsoft.Extensions.Logging;
using System.IO;
using System.IO.Pipes;
using System.Text;
using HealthMonitor.AWS.Service;
using HealthMonitor.AWS.Service.Service;
using HealthMonitor.Shared.Dto;
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace HealthMonitor.Core.Services;

public class IPCServerService : IIPCServerService
{
    private readonly ILogger<IPCServerService> _logger;
    private readonly IStoreService _storeService;
    
    /// <summary>
    /// Static, so it is shared by every instance and holds whatever the most recently constructed
    /// instance set.
    /// </summary>
    private static string? _namedPipeName;
    private bool _isConnected = false;
    private NamedPipeClientStream _client;
    private StreamWriter _writer;

    
    public IPCServerService(ILogger<IPCServerService> logger, IStoreService storeService)
    {
        _logger = logger;
        _storeService = storeService;
        // Only the exact value "DEVICEMANAGER" selects the device manager pipe; any other value,
        // null included, selects the vss pipe.
        if(_storeService.GetCurrentServiceType() == "DEVICEMANAGER")
        {
            _namedPipeName = "healthmonitor\\devicemanager";
        }
        else
        {
            _namedPipeName = "healthmonitor\\vss";
        }
    }

    public async Task StartClient()
    {
        try
        {
            _logger.LogInformation("Starting IPC client with pipe name: {PipeName}", _namedPipeName);
            // This end only writes, and Impersonation lets the server act under this client's
            // identity.
            _client = new NamedPipeClientStream(
                ".",                    // Server name (本地機器)
                _namedPipeName,         // Pipe name
                PipeDirection.Out,      // 管道的方向
                PipeOptions.Asynchronous, 
                System.Security.Principal.TokenImpersonationLevel.Impersonation
            );
            // Waits up to a second for a server on the pipe; with none, the timeout lands in the
            // catch below.
            await _client.ConnectAsync(1000); // 非同步連接伺服器
            _writer = new StreamWriter(_client, Encoding.UTF8);
            _isConnected = true;
            _logger.LogInformation("Connected to IPC server.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error starting IPC client.");
        }
    }
    public async Task StopClient()
    {
        try
        {
            _isConnected = false;
            _logger.LogInformation("Stopping IPC client.");
            if (_client != null)
            {
                await _client.DisposeAsync();
                // Clearing the field makes the next SendMessage see no client and call
                // StartClient.
                _client = null;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error stopping IPC client.");
        }
    }
    public async Task SendMessage(string message)
    {
        try
        {
            // Covers a client never started, one stopped by StopClient, or a pipe the server has
            // closed.
            if (_client == null || !_client.IsConnected)
            {
                _logger.LogWarning("No connection to IPC server. Attempting to reconnect...");
                await StartClient();
            }
            byte[] buffer = Encoding.UTF8.GetBytes(message);
            // The trailing newline marks where one message ends for the reader, and the flush
            // pushes the writer's buffered text into the pipe right away.
            await _writer.WriteLineAsync(message);
            await _writer.FlushAsync();
            _logger.LogInformation("Message sent to server: {Message}", message);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error sending message to server.");
        }
    }

    /// <summary>
    /// Builds one line of labeled fields in a fixed order and hands it to SendMessage, which
    /// handles reconnecting.
    /// </summary>
    public async Task SendNotifyEvent(NotifyEvent notifyEvent)
    {
        try
        {
            // Prepare the message to send
            var message = $"EventTime: {notifyEvent.eventTime}, Status: {notifyEvent.status}, EventType: {notifyEvent.eventType}, Description: {notifyEvent.eventDescription}, IsRead: {notifyEvent.isRead}";

            // Send the message using SendMessage
            await SendMessage(message);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error sending notify event to server.");
        }
    }
    public async Task AddIPCStream(NamedPipeServerStream namedPipeServerStream)
    {
    }
    /// <summary>
    /// Completes at once without acting on the stream.
    /// </summary>
    public Task RemoveIPCStream(NamedPipeServerStream namedPipeServerStream)
    {
        return Task.CompletedTask;
    }
}
