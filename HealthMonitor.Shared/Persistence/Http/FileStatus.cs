/*
 * Download states; each PascalCase member aliases the uppercase one with equal value.
 */
namespace HealthMonitor.Shared.Persistence.Http;

  public enum FileStatus
  {
    NOT_DOWNLOADED,
    DOWNLOADING,
    COMPLETED,
    ERROR,
    NotDownloaded = NOT_DOWNLOADED,
    Downloading = DOWNLOADING,
    Completed = COMPLETED,
    Error = ERROR,

  }
