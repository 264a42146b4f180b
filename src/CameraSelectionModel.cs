/*
 * Holds the application's persisted settings, shared through ConfigManager.Settings. The naming
 * dialog reads and writes only SuffixIndex, CustomNamingTemplate1 and CustomNamingTemplate2, and
 * reads NameFormatIndex. The remaining properties are plain values with defaults that are used
 * when nothing else is assigned.
 */
using System;
using System.Collections.Generic;

namespace RALNERA
{
    /// <summary>
    /// Per-camera startup values stored as a list in ImageSettingsModel.CameraStartupProfiles;
    /// UseMjpg defaults to true.
    /// </summary>
    public class CameraStartupProfile
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public string CameraKey { get; set; } = "";
        public string Backend { get; set; } = "";
        public bool UseMjpg { get; set; } = true;
    }

    /// <summary>
    /// Every list and string starts non-null, so code can read them without null checks.
    /// </summary>
    public class ImageSettingsModel
    {
        public int UnitIndex { get; set; } = 0;
        public double Width { get; set; } = 307.0;
        public double Height { get; set; } = 378.0;
        public int ResolutionIndex { get; set; } = 6;
        public int MaxSizeIndex { get; set; } = 4;
        public string RawWidth { get; set; } = "307";
        public string RawHeight { get; set; } = "378";
        /// <summary>
        /// Read by the naming dialog only when CustomNamingTemplate1 is blank.
        /// </summary>
        public int NameFormatIndex { get; set; } = 0;
        public List<WatermarkLayer> Watermarks { get; set; } = new List<WatermarkLayer>();
        /// <summary>
        /// Position in the extension combo: 0 to 3 select .jpg, .jpeg, .JPG and .JPEG.
        /// </summary>
        public int SuffixIndex { get; set; } = 0;
        /// <summary>
        /// Bracket-token name template; the dialog saves it trimmed.
        /// </summary>
        public string CustomNamingTemplate1 { get; set; } = "";
        /// <summary>
        /// The naming dialog always sets this to empty, both on load and on save.
        /// </summary>
        public string CustomNamingTemplate2 { get; set; } = "";
        public string ExcelFileAddress { get; set; } = "";
        public bool PendingSessionRecovery { get; set; }
        public bool CurrentSessionHasUnsavedChanges { get; set; }
        public string LastProjectSaveBatchId { get; set; } = "";
        public string LastProjectPrimaryPath { get; set; } = "";
        public string LastProjectAppDataBackupPath { get; set; } = "";
        public string LastProjectRootBackupPath { get; set; } = "";
        public string CurrentSessionSnapshotPath { get; set; } = "";
        public string CurrentSessionBaseProjectPath { get; set; } = "";
        public string CurrentSessionProjectId { get; set; } = "";
        /// <summary>
        /// A null value means no answer has been recorded, as distinct from true or false.
        /// </summary>
        public bool? MobileNetworkConsentAccepted { get; set; }
        public bool? AiNetworkConsentAccepted { get; set; }
        public bool? PaperOrderUploadConsentAccepted { get; set; }
        public DateTime? MobileNetworkConsentUpdatedAtUtc { get; set; }
        public DateTime? AiNetworkConsentUpdatedAtUtc { get; set; }
        public DateTime? PaperOrderUploadConsentUpdatedAtUtc { get; set; }
        public bool PrivacyPolicyAccepted { get; set; }
        public DateTime? PrivacyPolicyAcceptedUpdatedAtUtc { get; set; }
        public string PrivacyPolicyAcceptedVersion { get; set; } = "";
        public List<CameraStartupProfile> CameraStartupProfiles { get; set; } = new List<CameraStartupProfile>();
        public string ReceiverName { get; set; } = "";
        public string ReceiverPhone { get; set; } = "";
        public string ReceiverAddress { get; set; } = "";
        public string ReceiverRemark { get; set; } = "";
    }
}
