/*
 * Keeps the program's licence type and usage quota on the client. A LicenseManager holds one
 * LocalLicenseProfile in memory, loads it from three encrypted copies (a file beside the
 * executable, a hidden file under the roaming application-data folder and a registry value) and
 * writes all three back after each change. Server answers arrive as ServerLicenseData through
 * NetWork; SyncWithServerAsync merges them into the profile and may post a quota deduction back to
 * the server. Public methods that need the profile load it lazily when it is still null, and a
 * static SemaphoreSlim serialises every cache read and write in the process.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.IO;
using Newtonsoft.Json;
using System.Net;
using System.Net.Http;
using RALNERA;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;
using System.Threading; // [新增] 锁机制

namespace RALNERA 
{
    /// <summary>
    /// Plain public fields with no behaviour; LicenseManager neither reads nor writes this type.
    /// </summary>
    public class Json
    {
        public string serverCode;    // 返回验证码
        public string regDate;       // 激活日期
        public string validDate;     // 到期日期
        public string lastLoginDate; // 最后验证日期
        public int isActived;      // 激活状态
    }

    /// <summary>
    /// 本地配置文件模型
    /// </summary>
    public class LocalLicenseProfile
    {
        /// <summary>
        /// The one- and two-letter JSON names are the on-disk format inside the encrypted caches;
        /// renaming one makes older caches deserialize with that property's default value.
        /// </summary>
        [JsonProperty("s")] // SN码，用于水印和校验
        public string SnCode { get; set; }

        [JsonProperty("t")] // 身份类型: 0=免费, 1=日卡, 2=永久, 3=机构
        public int IdentityType { get; set; }

        [JsonProperty("q")] // 剩余次数
        public int RemainingQuota { get; set; }

        [JsonProperty("a")] // AI鉴角度蒙版次数
        public int AiQuota { get; set; }

        /// <summary>
        /// Set to the server's AiQuota on a normal sync and to 0 on every day-pass downgrade that
        /// goes through SyncWithServerAsync.
        /// </summary>
        [JsonProperty("as")] // 上次与服务器同步的AI剩余次数
        public int LastSyncedAiQuota { get; set; }

        /// <summary>
        /// LoadLocalCacheAsync orders cached copies by this value as text, so ordering is only
        /// chronological while every copy uses the same zero-padded year-month-day form.
        /// </summary>
        [JsonProperty("d")] // 本地日期 (用于跨天判断)
        public string DateStr { get; set; }

        [JsonProperty("e")] // 到期时间 (yyyy-MM-dd HH:mm:ss)
        public string ExpireTime { get; set; }

        [JsonProperty("w")] // 是否已绑定微信
        public bool WxBound { get; set; }

        [JsonProperty("n")] // 微信昵称
        public string WxNickname { get; set; }

        /// <summary>
        /// Used by LoadLocalCacheAsync when no cached copy matches this machine's SN; SnCode is
        /// left null here and filled in by that caller.
        /// </summary>
        public static LocalLicenseProfile Default() => new LocalLicenseProfile
        {
            IdentityType = 0, // 游客（免费版）
            RemainingQuota = 50,
            AiQuota = 50,
            LastSyncedAiQuota = 50,
            DateStr = "2000-01-01" // 强制刷新
        };
    }

    /// <summary>
    /// 服务器返回的 JSON 模型
    /// </summary>
    public class ServerLicenseData
    {
        /// <summary>
        /// Property names match the server's keys exactly; the three date values stay strings and
        /// are parsed with DateTime.TryParse only inside SyncWithServerAsync, so an unparseable
        /// date simply skips that check.
        /// </summary>
        [JsonProperty("IdentityType")] public int IdentityType { get; set; }
        [JsonProperty("DailyLimit")] public int DailyLimit { get; set; }
        [JsonProperty("AiQuota")] public int AiQuota { get; set; }
        [JsonProperty("ServerDate")] public string ServerDate { get; set; }
        [JsonProperty("ExpireTime")] public string ExpireTime { get; set; }
        [JsonProperty("CurrentTime")] public string CurrentTime { get; set; }
        
        // 绑定相关
        [JsonProperty("WxBound")] public int WxBound { get; set; } // 0:未绑定, 1:已绑定
        [JsonProperty("WxNickname")] public string WxNickname { get; set; }
    }
    
    public class LicenseManager
    {
        /// <summary>
        /// HKEY_CURRENT_USER subkey and value name holding the third encrypted copy of the profile;
        /// WriteReg creates the subkey when it is absent.
        /// </summary>
        private const string REG_PATH = @"Software\AXXssist\Interface";
        private const string REG_KEY = "WindowPosition";
        /// <summary>
        /// Null until the first load; each public method either loads it on demand or, like
        /// CheckAiQuota, returns a fallback while it is null.
        /// </summary>
        public LocalLicenseProfile _currentProfile;

        /// <summary>
        /// Both paths are recomputed on every access and receive the same ciphertext as the
        /// registry value.
        /// </summary>
        private string Path_Root => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SysImage", "pdfSXX.ico");
        private string Path_AppData => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SysHardwareProfile", "System", "hardware_config.bin");
        /// <summary>
        /// Set by each server round trip; GetDisplayInfo uses it to cap what a free profile shows
        /// while offline.
        /// </summary>
        public bool IsOnline { get; private set; }=false;

        /// <summary>
        /// getSNCode feeds both the cache encryption key and the filter that rejects copies from
        /// another machine.
        /// </summary>
        private Crypto _crypto = new Crypto();
        private NetWork _network = new NetWork();

        public LicenseManager() { }

        /// <summary>
        /// Loads the cache once, then re-checks day-pass expiry against the local clock only; no
        /// network call is made here.
        /// </summary>
        public async System.Threading.Tasks.Task InitializeAsync()
        {
            if (_currentProfile == null)
            {
                _currentProfile = await LoadLocalCacheAsync();
            }
            // ★ 启动时检测：days=1 的日卡可能已经过期，需要判断一次
            await CheckAndDowngradeExpiredDayPassAsync();
        }

        /// <summary>
        /// 检查日卡是否过期，如果过期则立刻降级为免费版
        /// </summary>
        private async System.Threading.Tasks.Task CheckAndDowngradeExpiredDayPassAsync()
        {
            // Acts only on a day pass (type 1) with a parseable ExpireTime that is already behind
            // the local clock; for example RemainingQuota 40 becomes 25 while 10 stays 10, AI
            // quota drops to 0 and the type becomes free.
            if (_currentProfile == null) return;
            if (_currentProfile.IdentityType != 1) return; // 只处理日卡
            if (string.IsNullOrEmpty(_currentProfile.ExpireTime)) return;

            if (DateTime.TryParse(_currentProfile.ExpireTime, out DateTime expireTime))
            {
                if (DateTime.Now > expireTime)
                {
                    Console.WriteLine($"★ 日卡已过期({_currentProfile.ExpireTime}), 立即降级");
                    _currentProfile.IdentityType = 0;
                    if (_currentProfile.RemainingQuota > 25) _currentProfile.RemainingQuota = 25;
                    _currentProfile.AiQuota = 0;
                    await SaveToLocalCacheAsync(_currentProfile);
                }
            }
        }

        /// <summary>
        /// 同步版本：在初始化/构造时确保日卡状态正确（不依赖网络）
        /// </summary>
        private void CheckAndDowngradeExpiredDayPass()
        {
            // Same rules as the async check, for callers that cannot await.
            if (_currentProfile == null) return;
            if (_currentProfile.IdentityType != 1) return;
            if (string.IsNullOrEmpty(_currentProfile.ExpireTime)) return;

            if (DateTime.TryParse(_currentProfile.ExpireTime, out DateTime expireTime))
            {
                if (DateTime.Now > expireTime)
                {
                    Console.WriteLine($"★ 日卡已过期({_currentProfile.ExpireTime}), 同步降级");
                    _currentProfile.IdentityType = 0;
                    if (_currentProfile.RemainingQuota > 25) _currentProfile.RemainingQuota = 25;
                    _currentProfile.AiQuota = 0;
                    // Not awaited, so the caller continues while the write waits on _ioLock;
                    // SaveToLocalCacheAsync swallows its own write errors.
                    SaveToLocalCacheAsync(_currentProfile); // fire and forget
                }
            }
        }

        /// <summary>
        /// Runs on the thread pool because GetLicenseInfoFromServer is synchronous; the server is
        /// queried first, then the profile is loaded and expiry re-checked, and the fetched data is
        /// passed into SyncWithServerAsync so it does not fetch a second time.
        /// </summary>
        public async System.Threading.Tasks.Task<int> SyncAndGetQuotaAsync()
        {
            return await System.Threading.Tasks.Task.Run(async () =>
            {
                // 1. 尝试联网同步
                var serverData = _network.GetLicenseInfoFromServer();
                // A null response is treated as offline and leaves the profile as loaded.
                IsOnline = serverData != null;

                if (_currentProfile == null)
                {
                    _currentProfile = await LoadLocalCacheAsync();
                }

                // 1.5 每次调用时重检日卡过期
                await CheckAndDowngradeExpiredDayPassAsync();

                if (IsOnline)
                {
                    // forceUpdate false means the local remaining count is only capped, not reset,
                    // unless the licence type changed.
                    await SyncWithServerAsync(false, serverData);
                }

                // ★ 高级版(2/3)返回 int.MaxValue 表示不限张数
                if (_currentProfile.IdentityType >= 2) return int.MaxValue;
                else return _currentProfile.RemainingQuota;
            });
        }

        /// <summary>
        /// Local only: nothing is posted here, the gap is reported on the next SyncWithServerAsync
        /// when the server limit exceeds the local count. A count of zero or less is ignored, and
        /// the result is clamped at 0, so remaining 3 minus 5 gives 0.
        /// </summary>
        public async System.Threading.Tasks.Task DecreaseQuotaAsync(int count)
        {
            if (_currentProfile == null)
            {
                _currentProfile = await LoadLocalCacheAsync();
            }

            // 高级版 (IdentityType 2/3) 不扣任何配额
            if (_currentProfile.IdentityType >= 2) return;

            if (count > 0)
            {
                _currentProfile.RemainingQuota -= count;
                if (_currentProfile.RemainingQuota < 0) _currentProfile.RemainingQuota = 0;
                await SaveToLocalCacheAsync(_currentProfile);
            }
        }

        public int CheckAiQuota()
        {
            if (_currentProfile == null) return 0;
            // Free and day-pass profiles have no separate AI allowance; their general remaining
            // count doubles as it. Returns 0 without loading when the profile is not yet in
            // memory.
            if (_currentProfile.IdentityType <= 1) return _currentProfile.RemainingQuota; // 客户端免费/日卡次数覆盖AI体验次数
            return _currentProfile.AiQuota;
        }

        public async System.Threading.Tasks.Task DecreaseAiQuotaAsync(int count)
        {
            if (_currentProfile == null)
            {
                _currentProfile = await LoadLocalCacheAsync();
            }

            // Types 0 and 1 return here because CheckAiQuota reports their general quota, which
            // DecreaseQuotaAsync already handles.
            if (_currentProfile.IdentityType <= 1) return;
            if (count <= 0) return;

            _currentProfile.AiQuota -= count;
            if (_currentProfile.AiQuota < 0) _currentProfile.AiQuota = 0;
            await SaveToLocalCacheAsync(_currentProfile);

            // 异步上传减量到服务器（不阻塞本地操作）
            string snCode = _crypto.getSNCode();
            // Copied into locals so the background task uses the values from this call.
            int toDeduct = count;
            // Fire and forget: the local count is already reduced and saved, and any upload
            // failure is swallowed without retry.
            _ = System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    using (var wc = new System.Net.WebClient())
                    {
                        var coll = new System.Collections.Specialized.NameValueCollection();
                        coll.Add("sn_code", snCode);
                        coll.Add("count", toDeduct.ToString());
                        wc.UploadValues(new Uri(NetWork.baseServer + "/info/decrease_ai_quota.php"), "POST", coll);
                    }
                }
                catch { }
            });
        }

        /// <summary>
        /// Comes straight from Crypto, not from the cached profile.
        /// </summary>
        public string GetSnCodeV3() => _crypto.getSNCode();

        /// <summary>
        /// Synchronous entry point; if nothing is loaded it blocks on the load, run through
        /// Task.Run so the awaits inside do not need the caller's synchronization context, then
        /// applies the synchronous expiry check.
        /// </summary>
        public string GetDisplayInfo(ProfileInfoType infoType = ProfileInfoType.IdentityName)
        {
            if (_currentProfile == null)
            {
                // 临时兜底
                _currentProfile = System.Threading.Tasks.Task.Run(async () => await LoadLocalCacheAsync()).GetAwaiter().GetResult();
                // ★ 同步检查日卡过期
                CheckAndDowngradeExpiredDayPass();
            }

            // Unknown types keep the free-edition label; type 4 has its own label but still counts
            // as unlimited below because it is 2 or higher.
            string identityName = "免费版";
            switch (_currentProfile.IdentityType)
            {
                case 0: identityName = "免费版"; break;
                case 1: identityName = "专业版(1天)"; break;
                case 2: identityName = "专业版(永久)"; break;
                case 3: identityName = "公务版(永久)"; break;
                case 4: identityName = "专业版"; break;
            }

            long displayQuota = _currentProfile.RemainingQuota;
            bool isInfinite = _currentProfile.IdentityType >= 2;
            // An offline free profile shows at most 1: remaining 30 displays "1" offline and "30"
            // online, and 0 still displays "0". RealQuota always returns the stored count.
            if (_currentProfile.IdentityType == 0 && IsOnline == false)
            {
                if (_currentProfile.RemainingQuota > 1)
                {
                    displayQuota = 1;
                }
            }
            switch (infoType)
            {
                case ProfileInfoType.IdentityName:
                    return identityName;

                case ProfileInfoType.Quota:
                    if (isInfinite) return "无限张";
                    return displayQuota.ToString();
                case ProfileInfoType.RealQuota:
                    return _currentProfile.RemainingQuota.ToString();
                case ProfileInfoType.SnCode:
                    return _currentProfile.SnCode ?? "无SN信息";

                case ProfileInfoType.ExpiryDate:
                    return _currentProfile.ExpireTime ?? "-";

                default:
                    return identityName;
            }
        }

        /// <summary>
        /// Expects _currentProfile to be loaded; a null profile throws on first access and the
        /// catch records that as offline. Any exception can leave the profile partly updated in
        /// memory without being saved.
        /// </summary>
        public async System.Threading.Tasks.Task SyncWithServerAsync(bool forceUpdate, ServerLicenseData serverData = null)
        {
            try
            {
                if (serverData == null)
                {
                    serverData = _network.GetLicenseInfoFromServer();
                }

                if (serverData == null) { IsOnline = false; return; }
                IsOnline = true;

                // ★ 客户端侧日卡过期检测（双保险）
                if (_currentProfile.IdentityType == 1 && serverData.IdentityType != 1)
                {
                    // 服务器已经把日卡切回免费了，客户端同步降级
                    _currentProfile.IdentityType = serverData.IdentityType;
                    _currentProfile.RemainingQuota = serverData.DailyLimit;
                    _currentProfile.AiQuota = 0;
                    _currentProfile.LastSyncedAiQuota = 0;
                    _currentProfile.DateStr = serverData.ServerDate;
                    _currentProfile.ExpireTime = serverData.ExpireTime;
                    _currentProfile.SnCode = new Crypto().getSNCode();
                    await SaveToLocalCacheAsync(_currentProfile);
                    Console.WriteLine($"★ 日卡已过期，强制降级为 type={serverData.IdentityType}");
                    return;
                }

                // ★ 额外检测：如果本地身份=1 且服务器返回的也是一个过去的 ExpireTime
                if (_currentProfile.IdentityType == 1 && serverData.IdentityType == 1
                    && DateTime.TryParse(serverData.ExpireTime, out var serverDayExp)
                    && DateTime.TryParse(serverData.CurrentTime, out var serverNow)
                    && serverNow > serverDayExp)
                {
                    // 服务器也承认过期，强制降级
                    _currentProfile.IdentityType = 0;
                    _currentProfile.RemainingQuota = Math.Min(_currentProfile.RemainingQuota, 25);
                    _currentProfile.AiQuota = 0;
                    _currentProfile.LastSyncedAiQuota = 0;
                    _currentProfile.DateStr = serverData.ServerDate;
                    _currentProfile.ExpireTime = serverData.ExpireTime;
                    _currentProfile.SnCode = new Crypto().getSNCode();
                    await SaveToLocalCacheAsync(_currentProfile);
                    Console.WriteLine("★ 客户端侧检测日卡过期，强制降级");
                    return;
                }

                // From here on the server's type always replaces the local one.
                var oldType = _currentProfile.IdentityType;
                _currentProfile.IdentityType = serverData.IdentityType;

                // A forced sync or a type change resets the count to the full server limit;
                // otherwise the smaller of the local and server values is kept.
                if (forceUpdate || oldType != serverData.IdentityType)
                {
                    _currentProfile.RemainingQuota = serverData.DailyLimit;
                }
                else
                {
                    var localRemain = _currentProfile.RemainingQuota;
                    _currentProfile.RemainingQuota = Math.Min(localRemain, serverData.DailyLimit);
                    if (localRemain < serverData.DailyLimit)
                    {
                        // ★ 扣除配额量 = 缺口本身（服务器返回的 DailyLimit - 本地 localRemain）
                        int deficit = serverData.DailyLimit - localRemain;
                        string snCode = _crypto.getSNCode();
                        // Fire-and-forget POST with errors swallowed, so an unsent deduction is
                        // not retried by this code.
                        _ = System.Threading.Tasks.Task.Run(() =>
                        {
                            try
                            {
                                using (var wc = new System.Net.WebClient())
                                {
                                    var coll = new System.Collections.Specialized.NameValueCollection();
                                    coll.Add("sn_code", snCode);
                                    coll.Add("count", deficit.ToString());
                                    wc.UploadValues(new Uri(NetWork.baseServer + "/info/decrease_quota.php"), "POST", coll);
                                }
                            }
                            catch { }
                        });
                    }
                }

                // Unlike the general count, the AI count is taken from the server unchanged.
                _currentProfile.AiQuota = serverData.AiQuota;
                _currentProfile.LastSyncedAiQuota = serverData.AiQuota; // 记录上次同步的值为服务器的真实值
                _currentProfile.DateStr = serverData.ServerDate;
                _currentProfile.ExpireTime = serverData.ExpireTime;
                // Re-read from Crypto on every sync so LoadLocalCacheAsync's SN filter accepts the
                // saved copy.
                _currentProfile.SnCode = new Crypto().getSNCode();
                _currentProfile.WxBound = serverData.WxBound == 1;
                _currentProfile.WxNickname = serverData.WxNickname ?? "";

                await SaveToLocalCacheAsync(_currentProfile);
            }
            catch (Exception)
            {
                IsOnline = false;
            }
          
        }

        /// <summary>
        /// The semaphore is not reentrant, so neither this method nor LoadLocalCacheAsync may call
        /// the other while holding it.
        /// </summary>
        private async System.Threading.Tasks.Task SaveToLocalCacheAsync(LocalLicenseProfile profile)
        {
            // ★ 锁住！每次读/写/解密都不能被别的线程撞破
            await _ioLock.WaitAsync();
            try
            {
                // Serialisation, encryption and the three writes run off the caller's thread; each
                // write helper catches its own errors, so one failed target does not stop the
                // others.
                await System.Threading.Tasks.Task.Run(() =>
                {
                    try
                    {
                        string json = JsonConvert.SerializeObject(profile);
                        string key = _crypto.getSNCode() + "vx";
                        string enc = _crypto.AESEncrypt(json, key);

                        // 写文件
                        WriteFile(Path_Root, enc, false);
                        WriteFile(Path_AppData, enc, true);
                        WriteReg(enc);
                    }
                    catch { }
                });
            }
            finally
            {
                // Released in finally so a faulted write never leaves later loads and saves
                // blocked.
                _ioLock.Release();
            }
        }

        /// <summary>
        /// ★ 加锁读取：三处缓存取最可信的一份
        /// </summary>
        private async System.Threading.Tasks.Task<LocalLicenseProfile> LoadLocalCacheAsync()
        {
            // ★ 锁住后再读
            await _ioLock.WaitAsync();
            try
            {
                return await System.Threading.Tasks.Task.Run(() =>
                {
                    // The same key construction as in SaveToLocalCacheAsync; a different SN makes
                    // every copy fail to decrypt or fail the SN filter.
                    string key = _crypto.getSNCode() + "vx";

                    // 只采用 SN 码与本机匹配的缓存
                    var cachePaths = new List<LocalLicenseProfile>
                    {
                        Parse(ReadFile(Path_Root), key),
                        Parse(ReadFile(Path_AppData), key),
                        Parse(ReadReg(), key)
                    }.Where(p => p != null && p.SnCode == _crypto.getSNCode()).ToList();

                    // Empty, undecryptable, unparseable or other-machine copies are all dropped
                    // before this point, so zero survivors means a fresh free profile.
                    if (cachePaths.Count == 0)
                    {
                        // 所有缓存均无效 → 使用默认免费版
                        var profile = LocalLicenseProfile.Default();
                        profile.SnCode = _crypto.getSNCode();
                        return profile;
                    }

                    // The newest DateStr wins; among copies with the same date the lowest
                    // remaining count wins, so copies with quotas 40 and 15 on one date yield 15.
                    return cachePaths.OrderByDescending(p => p.DateStr).ThenBy(p => p.RemainingQuota).First();
                });
            }
            finally
            {
                _ioLock.Release();
            }
        }

        /// <summary>
        /// Creates the directory when needed; every error is swallowed, leaving the save to rely on
        /// the other copies.
        /// </summary>
        private void WriteFile(string path, string content, bool hidden)
        {
            try
            {
                var dir = Path.GetDirectoryName(path);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(path, content);
                if (hidden)
                {
                    var fi = new FileInfo(path);
                    fi.Attributes = FileAttributes.Hidden | FileAttributes.System;
                }
            }
            catch { }
        }

        /// <summary>
        /// CreateSubKey opens the subkey if it exists and creates it otherwise.
        /// </summary>
        private void WriteReg(string content)
        {
            try
            {
                using (RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(REG_PATH))
                {
                    key?.SetValue(REG_KEY, content);
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns an empty string for a missing or unreadable file, which Parse treats as no copy.
        /// </summary>
        private string ReadFile(string path)
        {
            try { return File.Exists(path) ? File.ReadAllText(path) : ""; } catch { return ""; }
        }
        /// <summary>
        /// Gives null when the subkey or value is missing and an empty string on an exception;
        /// Parse rejects both.
        /// </summary>
        private string ReadReg()
        {
            try
            {
                using (RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(REG_PATH))
                {
                    return key?.GetValue(REG_KEY)?.ToString();
                }
            }
            catch { return ""; }
        }

        /// <summary>
        /// Decrypts then deserializes; a wrong key, corrupt text or bad JSON all end as null.
        /// </summary>
        private LocalLicenseProfile Parse(string txt, string key)
        {
            if (string.IsNullOrEmpty(txt)) return null;
            try { return JsonConvert.DeserializeObject<LocalLicenseProfile>(_crypto.AESDEncrypt(txt, key)); } catch { return null; }
        }

        // ★ 全局单例锁：保证进程内所有对缓存文件的读写串行化
        private static readonly SemaphoreSlim _ioLock = new SemaphoreSlim(1, 1);
    }
}
