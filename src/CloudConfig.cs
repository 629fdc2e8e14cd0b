/*
 * Maps a cloud provider name to whether it can be used and to its client identifier. Ready gates
 * both PubliclyAvailable and Id. Names must match exactly and case-sensitively, so any other name
 * is never ready and makes Id throw.
 */
using System;

namespace Atlas {
 public static class CloudConfig {
  public const bool DropboxCallbackRegistered = true;
  public const string DropboxId = "YOUR_DROPBOX_APP_KEY";
  public const string GoogleId = "YOUR_GOOGLE_CLIENT_ID";
  public const string OneDriveId = "YOUR_ONEDRIVE_CLIENT_ID";
  public const string GoogleDesktopKey = "YOUR_GOOGLE_CLIENT_SECRET";
  public static bool PubliclyAvailable(string provider){return provider=="OneDrive" && Ready(provider);}
  /// <summary>
  /// Dropbox is ready unconditionally; the other two depend only on their identifier being
  /// non-empty.
  /// </summary>
  public static bool Ready(string provider){ if(provider=="Dropbox"||( provider=="Google Drive"&&!string.IsNullOrEmpty(GoogleId))) return true; return provider=="OneDrive"&&!string.IsNullOrEmpty(OneDriveId); }
  /// <summary>
  /// For example, Id("Box") falls through every check and throws InvalidOperationException.
  /// </summary>
  public static string Id(string provider){ if(provider=="Dropbox")return DropboxId; if(provider=="Google Drive"&&Ready(provider))return GoogleId; if(provider=="OneDrive"&&Ready(provider))return OneDriveId; throw new InvalidOperationException("This cloud connection is not configured in this release."); }
 }
}
