namespace RALNERA
{
    /// <summary>Look of MessageBoxWindow; Classic is the default (default(MessageBoxStyle)).</summary>
    public enum MessageBoxStyle { Classic, Minimal, Structure, iOS, Ghost, Visual, Circle }

    /// <summary>Icon of a message box; Warn is another name for Warning.</summary>
    public enum MsgIcon { None, Info, Success, Warning, Error, Question, Warn = Warning }

    /// <summary>Look of a message box button.</summary>
    public enum BtnStyle { Standard, Primary, Success, Danger, Warning }

    /// <summary>What the user chose in AiQuotaDialog.</summary>
    public enum AiQuotaAction { Cancel, UseOriginal, UpgradePro, BuyDayCard, UpgradeGov }

    /// <summary>Which piece of the licence profile LicenseManager.GetDisplayInfo returns.</summary>
    public enum ProfileInfoType { IdentityName, Quota, RealQuota, SnCode, ExpiryDate }

    /// <summary>Kind of a sync job; saved as its number in sync_queue.json, so the order is fixed.</summary>
    public enum JobType { PushInfo = 0, BatchPushInfo = 1, UploadPhoto = 2, ClearPhoto = 3, DeleteStudent = 4, Download = 5, UpdateConfig = 6 }

    /// <summary>EXIF orientation (tag 274) values.</summary>
    public enum ImageOrientation { Normal = 1, Rotate180 = 3, Rotate90 = 6, Rotate270 = 8 }
}
