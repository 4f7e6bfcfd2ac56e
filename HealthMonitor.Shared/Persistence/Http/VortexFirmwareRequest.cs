/*
 * Exception types for firmware and OTA download failures, plus the firmware manifest response and
 * the download request body. Every exception here takes only a message, except
 * OTADownloadErrorException, which can also wrap an inner exception.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace HealthMonitor.Shared.Persistence.Http
{
    public class InvalidRequestException : Exception
    {
        public InvalidRequestException(string message) : base(message)
        {
        }
    }

    public class FirmwareNotFoundException : Exception
    {
        public FirmwareNotFoundException(string message) : base(message)
        {
        }
    }

    public class InsufficientSpaceException : Exception
    {
        public InsufficientSpaceException(string message) : base(message)
        {
        }
    }

    public class CheckSumException : Exception
    {
        public CheckSumException(string message) : base(message)
        {
        }
    }
    public class VortexFirmwareServerException : Exception
    {
        public VortexFirmwareServerException(string message) : base(message)
        {
        }
    }

    public class VortexFirmwareDownloadTimeoutException : Exception
    {
        public VortexFirmwareDownloadTimeoutException(string message) : base(message)
        {
        }
    }

    public class VortexFirmwareDownloadErrorException : Exception
    {
        public VortexFirmwareDownloadErrorException(string message) : base(message)
        {
        }
    }

    public class OTADownloadErrorException : Exception
    {
        public OTADownloadErrorException(string message) : base(message)
        {
        }

        /// <summary>
        /// Keeps the underlying exception as InnerException, so its stack trace is kept with the
        /// new message.
        /// </summary>
        public OTADownloadErrorException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// JsonPropertyName maps the camelCase keys host and vortexFirmwares for System.Text.Json;
    /// Newtonsoft.Json ignores these attributes.
    /// </summary>
    public class FirmwareManifestResponse
    {
        [JsonPropertyName("host")]
        public string Host { get; set; }

        [JsonPropertyName("vortexFirmwares")]
        public List<VortexFirmware> VortexFirmwares { get; set; }
    }

    /// <summary>
    /// Serialized by System.Text.Json as an object with a single pid property.
    /// </summary>
    public class VortexFirmwareDownloadRequest
    {
        [JsonPropertyName("pid")]
        public string Pid { get; set; }
    }
}
