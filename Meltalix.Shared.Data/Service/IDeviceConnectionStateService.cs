using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;

namespace Meltalix.Shared.Data.Service
{
    /// <summary>
    /// Interface for device connection state management service
    /// </summary>
    public interface IDeviceConnectionStateService
    {
        /// <summary>
        /// Updates connection state for a device and returns timestamps
        /// </summary>
        /// <param name="deviceId">unique device identifier</param>
        /// <param name="currentConnected">current connection state</param>
        /// <returns>timestamps containing lastConnectedTime and lastDisconnectedTime</returns>
        DeviceConnectionTimestamps UpdateAndGetTimestamps(string deviceId, bool currentConnected);

        /// <summary>
        /// Updates multiple device states efficiently without returning timestamps
        /// </summary>
        /// <param name="devices">device state updates</param>
        void UpdateStates(IEnumerable<(string deviceId, bool connected)> devices);

        /// <summary>
        /// Gets device timestamps without updating state
        /// </summary>
        /// <param name="deviceId">unique device identifier</param>
        /// <returns>timestamps containing lastConnectedTime and lastDisconnectedTime</returns>
        DeviceConnectionTimestamps GetTimestamps(string deviceId);

        /// <summary>
        /// Removes device state from tracking
        /// </summary>
        /// <param name="deviceId">unique device identifier</param>
        /// <returns>true if device was removed</returns>
        bool RemoveDevice(string deviceId);

        /// <summary>
        /// Cleans up device states older than specified age
        /// </summary>
        /// <param name="maxAge">maximum age before cleanup</param>
        /// <returns>number of devices cleaned up</returns>
        int CleanupStaleDevices(TimeSpan maxAge);
    }
}
