/*
 * Derives machine-binding codes from hardware identifiers read through WMI. It also provides MD5
 * hex hashing, AES string encryption, file hashing and a label built from a student list. The
 * three SN schemes share one shape: gather identifiers, concatenate them, MD5 the text and keep
 * the first 16 hex digits uppercased. V3 falls back to a GUID kept in the current user's registry,
 * and V2 falls back to V1 when its input is too short. The WMI, registry and AES helpers catch
 * their own exceptions and return an empty string instead, so callers see empty values rather than
 * failures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using Microsoft.Win32; // 注册表操作命名空间

namespace RALNERA
{
    public class Crypto
    {
        /// <summary>
        /// Public entry point that resolves to the V3 scheme; older codes stay reachable through
        /// getSNCode_V2 and GetAllSnCodes for comparison with values issued earlier.
        /// </summary>
        public string getSNCode()
        {
            return getSNCode_V3();
        }

        /// <summary>
        /// 获取机器码 (V3 版本)
        /// </summary>
        private string getSNCode_V3()
        {
            // 1. 组合硬件指纹
            string diskId = GetPhysicalDiskId();
            // Both lookups return an empty string on any failure, and IsValidHardwareId rejects
            // that, so a failed query simply leaves its part out.
            string uuid = GetSystemUUID();

            string rawCode = "";

            // 检查硬件可信度
            if (IsValidHardwareId(diskId)) rawCode += "DISK:" + diskId + "|";
            // Each accepted ID is tagged and ended with '|', so a disk serial and a UUID of the
            // same text still produce different raw codes.
            if (IsValidHardwareId(uuid)) rawCode += "UUID:" + uuid + "|";

            // 2. 兜底方案
            if (rawCode.Length < 10)
            {
                // An accepted ID has at least 4 characters, so each tagged entry is at least 10
                // ("DISK:" + 4 + "|"); this fallback is therefore reached only when both IDs were
                // rejected, and the code then stays stable only while the registry value survives.
                rawCode = "SOFT:" + GetOrSetSoftFingerprint();
            }

            // 3. MD5 加密
            string md5Str = getMd5Hash(rawCode);

            // 取前16位作为机器码
            return md5Str.Substring(0, 16).ToUpper();
        }

        /// <summary>
        /// 获取机器码 (V2 版本)
        /// </summary>
        /// <returns></returns>
        public string getSNCode_V2()
        {
            // A null ProcessorId becomes an empty segment in the interpolated string below.
            string cpuId = GetCpuId();
            string diskId = GetPhysicalDiskId();
            string biosUuid = GetBiosUuid();

            // With all three lookups empty this is "--" (length 2), which fails the length test
            // and routes to V1.
            string rawCode = $"{cpuId}-{diskId}-{biosUuid}";

            // 判定ID：如果硬件信息太短或无效，回退到 V1
            if (rawCode.Length < 10 || rawCode.Contains("To be filled"))
            {
                // The "To be filled" test is case-sensitive and matches the raw BIOS placeholder
                // text; V1 also returns 16 uppercase hex digits, so the caller cannot tell which
                // scheme produced the result.
                return getSNCode_V1();
            }

            string md5Str = getMd5Hash(rawCode);

            // 取16位作为主机码 (V1是16位，保持兼容)
            return md5Str.Substring(0, 16).ToUpper();
        }

        // 辅助方法：获取具体的CPU ID
        private string GetCpuId()
        {
            try
            {
                using (var searcher = new System.Management.ManagementObjectSearcher("Select ProcessorId From Win32_Processor"))
                {
                    using (var items = searcher.Get())
                    {
                        foreach (System.Management.ManagementObject item in items)
                        {
                            using (item)
                            {
                                // Returns the first processor's ProcessorId only; a null property
                                // makes the whole ?. chain yield null rather than an empty string.
                                return item["ProcessorId"]?.ToString().Trim();
                            }
                        }
                    }
                }
            }
            catch { }
            // Reached when WMI lists no processor or throws; V2 then treats this segment as empty.
            return "";
        }

        // 辅助方法：获取具体的BIOS UUID
        private string GetBiosUuid()
        {
            try
            {
                using (var searcher = new System.Management.ManagementObjectSearcher("Select SerialNumber From Win32_BIOS"))
                {
                    using (var items = searcher.Get())
                    {
                        foreach (System.Management.ManagementObject item in items)
                        {
                            using (item)
                            {
                                // Reads the BIOS SerialNumber property of the first result,
                                // trimmed; a null property yields null.
                                return item["SerialNumber"]?.ToString().Trim();
                            }
                        }
                    }
                }
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Hashes the WMI UUID, or the host name when the UUID is empty. Example: an empty UUID and
        /// host "HOST" give preRawCode "HOST", since appending the empty uuid changes nothing, and
        /// then the first 16 hex digits of its MD5.
        /// </summary>
        private string getSNCode_V1()
        {
            // 1. 获取机器名
            string computerName = getComputerName();

            // 2. 获取UUID
            string uuid = getComputerUUID_V1();

            // 如果UUID获取不到，就用机器名补足；如果都没有，用盐值补足
            string preRawCode = uuid == "" ? computerName + uuid : uuid;

            if (preRawCode == "")
            {
                // 盐值用于填充空缺
                preRawCode = "hellodemo2021";
            }

            // 3. MD5 加密
            string md5Str = getMd5Hash(preRawCode);

            // 取前16位作为机器码
            return md5Str.Substring(0, 16).ToUpper();
        }

        /// <summary>
        /// 封装 Windows Management Instrumentation (WMI)
        /// 获取UUID (注意：部分主板会获取不到，可能出现为空的情况)
        /// </summary>
        /// <returns></returns>
        private string getComputerUUID_V1()
        {
            string diskCode = "";
            try
            {
                using (var searcher = new System.Management.ManagementObjectSearcher(new System.Management.SelectQuery("select * from Win32_ComputerSystemProduct")))
                {
                    using (var moc = searcher.Get())
                    {
                        foreach (System.Management.ManagementObject mo in moc)
                        {
                            using (mo)
                            {
                                // Unlike GetSystemUUID, the value is not trimmed and the loop does
                                // not stop at the first object, so the last product's UUID wins; a
                                // null UUID throws inside the try and leaves whatever was already
                                // assigned.
                                diskCode = mo["UUID"].ToString();
                            }
                        }
                    }
                }
            }
            catch { }
            return diskCode;
        }

        /**
* 字符串 MD5 加码 生成32位md5码
*/
        /// <summary>
        /// 加码 生成32位md5码
        /// </summary>
        /// <param name="input">加密字符串</param>
        /// <returns>加密结果</returns>
        public string getMd5Hash(string input)
        {
            if (input == null)
            {
                // Null input returns a constant string of zeros instead of a digest.
                return "0000000000000000000000000000000";
            }

            using (MD5 md5Hash = MD5.Create())
            {
                // Hashes the UTF-8 bytes, so the same text gives the same digest whatever the
                // system code page.
                byte[] data = md5Hash.ComputeHash(Encoding.UTF8.GetBytes(input));
                StringBuilder sBuilder = new StringBuilder();
                for (int i = 0; i < data.Length; i++)
                {
                    // "x2" writes each of the 16 digest bytes as two lowercase hex digits, giving
                    // 32 characters that callers slice or uppercase.
                    sBuilder.Append(data[i].ToString("x2"));
                }
                return sBuilder.ToString();
            }
        }

        /// <summary>
        /// AES加密
        /// </summary>
        /// <param name="encryptStr"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        public string AESEncrypt(string encryptStr, string key)
        {
            try
            {
                // The key text is replaced by its 32-character MD5 hex string, whose UTF-8 form is
                // exactly 32 bytes, so every non-null key string yields a 256-bit AES key.
                key = getMd5Hash(key);
                byte[] Key = Encoding.UTF8.GetBytes(key);
                byte[] toEncryptArray = Encoding.UTF8.GetBytes(encryptStr);

                using (RijndaelManaged rDel = new RijndaelManaged())
                {
                    rDel.Key = Key;
                    // ECB takes no IV, which is why none is set; AESDEncrypt must use the same
                    // mode, padding and key derivation to reverse this.
                    rDel.Mode = CipherMode.ECB;
                    rDel.Padding = PaddingMode.PKCS7;

                    using (ICryptoTransform cTransform = rDel.CreateEncryptor())
                    {
                        byte[] resultArray = cTransform.TransformFinalBlock(toEncryptArray, 0, toEncryptArray.Length);
                        // Base64 lets the ciphertext travel as text, and AESDEncrypt expects
                        // exactly this form.
                        return Convert.ToBase64String(resultArray, 0, resultArray.Length);
                    }
                }
            }
            catch
            {
                // Any failure, such as null plaintext, returns empty; even empty plaintext
                // encrypts to one padded 16-byte block, so an empty result always means failure.
                return "";
            }
        }

        /// <summary>
        /// AES解密
        /// </summary>
        /// <param name="encryptStr"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        public string AESDEncrypt(string encryptStr, string key)
        {
            try
            {
                // Same MD5-based key derivation as AESEncrypt, so both sides only need the same
                // key string.
                key = getMd5Hash(key);
                byte[] Key = Encoding.UTF8.GetBytes(key);
                // Text that is not valid Base64 throws here and is reported as an empty string.
                byte[] toEncryptArray = Convert.FromBase64String(encryptStr);

                using (RijndaelManaged rDel = new RijndaelManaged())
                {
                    rDel.Key = Key;
                    rDel.Mode = CipherMode.ECB;
                    rDel.Padding = PaddingMode.PKCS7;

                    using (ICryptoTransform cTransform = rDel.CreateDecryptor())
                    {
                        // A wrong key typically surfaces as a PKCS7 padding error here, which the
                        // catch turns into an empty result.
                        byte[] resultArray = cTransform.TransformFinalBlock(toEncryptArray, 0, toEncryptArray.Length);
                        return Encoding.UTF8.GetString(resultArray);
                    }
                }
            }
            catch
            {
                return "";
            }
        }

        public string getFileMd5Hash(string filePath)
        {
            // A missing file returns empty at once instead of using up retries.
            if (string.IsNullOrEmpty(filePath) || !System.IO.File.Exists(filePath))
            {
                return "";
            }

            // Up to three attempts; only IOException, such as a sharing violation, is retried
            // after 100 ms, so the worst case waits about 300 ms before returning empty.
            int retries = 3;
            while (retries > 0)
            {
                try
                {
                    using (MD5 md5Hash = MD5.Create())
                    {
                        // 使用 FileStream，并设置 FileShare.ReadWrite 允许其他进程同时访问
                        using (var stream = new System.IO.FileStream(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
                        {
                            // Hashing the stream reads the file in chunks, so a large file is not
                            // loaded into memory at once; the hex formatting matches getMd5Hash.
                            byte[] data = md5Hash.ComputeHash(stream);
                            StringBuilder sBuilder = new StringBuilder();
                            for (int i = 0; i < data.Length; i++)
                            {
                                sBuilder.Append(data[i].ToString("x2"));
                            }
                            return sBuilder.ToString();
                        }
                    }
                }
                catch (System.IO.IOException)
                {
                    // 文件被锁，等待后重试
                    System.Threading.Thread.Sleep(100);
                    retries--;
                }
                catch
                {
                    // Any other error, such as denied access, stops retrying immediately.
                    break;
                }
            }
            return "";
        }

        /// <summary>
        /// 获取所有可能的机器码（用于兼容性验证）
        /// </summary>
        /// <returns></returns>
        public SnCodeCollection GetAllSnCodes()
        {
            // Runs all three schemes on each call, each with its own WMI queries, and V3 may
            // create the registry fingerprint as a side effect.
            return new SnCodeCollection
            {
                V3 = this.getSNCode_V3(),
                V2 = this.getSNCode_V2(),
                V1 = this.getSNCode_V1()
            };
        }

        /// <summary>
        /// Holds one code per scheme, each a 16-character uppercase hex string.
        /// </summary>
        public class SnCodeCollection
        {
            public string V3 { get; set; }
            public string V2 { get; set; }
            public string V1 { get; set; }
        }

        /// <summary>
        /// 返回项目ID
        /// </summary>
        /// <returns></returns>
        public string createProjectID()
        {
            try
            {
                // 使用机器码和GUID生成唯一ID
                // 格式: SN + GUID简化版
                string sn = getSNCode();
                // Because a fresh GUID is mixed in, each call returns a different ID; the machine
                // code only adds per-machine variation.
                string guid = Guid.NewGuid().ToString("N");
                // Keeps hex characters 8 through 23 of the 32-character digest: 16 lowercase hex
                // digits.
                return getMd5Hash(sn + "-" + guid).Substring(8, 16);
            }
            catch
            {
                // 备选方案
                return getMd5Hash(Guid.NewGuid().ToString()).Substring(8, 16);
            }
        }

        /// <summary>
        /// 获取电脑名机器码
        /// </summary>
        /// <param name="students"></param>
        /// <param name="isDigital"></param>
        /// <returns></returns>
        public string getMachineCode(List<Student> students, bool isDigital)
        {
            // 数码图库(isDigital=true) -> 计算已拍照人数
            // 其他(isDigital=false: 纸质图库/归档变单/识别图库) -> 计算全班名单总人数
            var computerName = getComputerName();
            if (computerName.Length < 1)
                computerName = "UFO";

            // Digital galleries count only students whose studentState is true, while other modes
            // count the whole list, so the middle field means different things per mode.
            int studentNumbers = isDigital ? 
                this.getHavePhotoedStudentsNumnber(students) : 
                this.getAllStudentNumbers(students);

            var allStudentNames = getAllStudentNames(students, isDigital);
            allStudentNames = getMd5Hash(allStudentNames);
            // Only the last 6 hex digits of the names digest are kept. Example: host "LAB", 25
            // students and a digest ending "a1b2c3" give "LAB-0025-A1B2C3" after uppercasing.
            allStudentNames = allStudentNames.Substring(allStudentNames.Length - 6, 6);
            // "#0000" pads to at least four digits, while counts above 9999 print longer, e.g.
            // 12345.
            return (computerName + "-" + studentNumbers.ToString("#0000") + "-" + allStudentNames).ToUpper();
        }

        /// <summary>
        /// 获取电脑名
        /// </summary>
        /// <returns></returns>
        public string getComputerName()
        {
            // Uses the DNS host name; an empty result is reported as "NoName".
            var computerName = System.Net.Dns.GetHostName();
            if (computerName.Length <= 0)
                return "NoName";
            else
                return computerName;
        }

        /// <summary>
        /// 返回当前学年
        /// </summary>
        /// <returns></returns>
        public string getCurrentYear()
        {
            // The school year turns in August: before August, year Y reports "(Y-1)-Y", and from
            // August on it reports "Y-(Y+1)".
            if (DateTime.Now.Month < 8)
                return (DateTime.Now.Year - 1).ToString() + "-" + DateTime.Now.Year.ToString();
            else
                return DateTime.Now.Year.ToString() + "-" + (DateTime.Now.Year + 1).ToString();
        }

        /// <summary>
        /// 获取已拍照人数
        /// </summary>
        /// <returns></returns>
        private int getHavePhotoedStudentsNumnber(List<Student> students)
        {
            int studentNumbers = 0;
            if (students != null)
            {
                foreach (var student in students)
                {
                    // A student counts as photographed when studentState is true; a null list
                    // counts as zero.
                    if (student.studentState)
                        studentNumbers++;
                }
            }
            return studentNumbers;
        }

        /// <summary>
        /// 获取总人数
        /// </summary>
        /// <param name="students"></param>
        /// <returns></returns>
        private int getAllStudentNumbers(List<Student> students)
        {
            // A null list counts as zero, matching getHavePhotoedStudentsNumnber.
            return students?.Count ?? 0;
        }

        /// <summary>
        /// 学生姓名的名字，汇总
        /// </summary>
        /// <returns></returns>
        private string getAllStudentNames(List<Student> students, bool isDigital)
        {
            // Starts with a single space, so an empty or null list still produces a non-empty
            // string to hash.
            string namesString = " ";
            if (students != null)
            {
                foreach (var item in students)
                {
                    // Only include students with photos in the name string when generating the machine code for digital gallery
                    if (isDigital && !item.studentState)
                        continue;

                    // Only the last character of each non-empty name is appended, in list order,
                    // so reordering the list or changing a name's last character changes the
                    // machine code.
                    if (item.studentName.Length > 0)
                        namesString += item.studentName.Substring(item.studentName.Length - 1, 1); // 使用名字的最后一个字
                }
            }
            return namesString;
        }

        #region 注册码

        /// <summary>
        /// 获取物理磁盘 ID (用于绑定机器)
        /// </summary>
        /// <returns></returns>
        private string GetPhysicalDiskId()
        {
            try
            {
                // 查询固定硬盘，排除 USB 设备
                string query = "SELECT SerialNumber FROM Win32_DiskDrive WHERE MediaType = 'Fixed hard disk media' AND InterfaceType != 'USB'";
                // The WQL filter keeps fixed hard disks whose interface is not USB, so plugging in
                // a USB disk does not change the ID.
                using (var searcher = new System.Management.ManagementObjectSearcher(query))
                {
                    using (var drives = searcher.Get())
                    {
                        // 将多个硬盘 ID 排序后取第一个，确保结果顺序稳定
                        List<string> serialNumbers = new List<string>();
                        foreach (System.Management.ManagementObject drive in drives)
                        {
                            using (drive)
                            {
                                // Serials are trimmed, and blank ones are skipped before sorting.
                                string serial = drive["SerialNumber"]?.ToString().Trim();
                                if (!string.IsNullOrEmpty(serial))
                                    serialNumbers.Add(serial);
                            }
                        }

                        if (serialNumbers.Count > 0)
                        {
                            serialNumbers.Sort();
                            // Sorting makes the choice independent of the order in which WMI lists
                            // drives; adding a disk whose serial sorts first does change the
                            // result.
                            return serialNumbers[0];
                        }
                    }
                }
            }
            catch { }
            return "";
        }

        /// <summary>
        /// 获取系统 UUID (用于绑定机器)
        /// </summary>
        /// <returns></returns>
        private string GetSystemUUID()
        {
            try
            {
                // Win32_ComputerSystemProduct 中的 UUID
                using (var searcher = new System.Management.ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct"))
                {
                    using (var items = searcher.Get())
                    {
                        foreach (System.Management.ManagementObject item in items)
                        {
                            using (item)
                            {
                                // Returns the trimmed UUID of the first product object; a missing
                                // property yields null, which IsValidHardwareId rejects.
                                return item["UUID"]?.ToString().Trim();
                            }
                        }
                    }
                }
            }
            catch { }
            return "";
        }

        /// <summary>
        /// 辅助方法：硬件 ID 校验 (剔除无效占位值)
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        private bool IsValidHardwareId(string id)
        {
            if (string.IsNullOrEmpty(id)) return false;
            // Uppercasing and stripping spaces, dashes and dots lets one keyword list match many
            // spellings. Example: "To be filled by O.E.M." becomes "TOBEFILLEDBYOEM" and is
            // rejected, and a UUID of FFFFFFFF-FFFF-... contains "FFFFFFFF" and is rejected.
            string upper = id.ToUpper().Replace(" ", "").Replace("-", "").Replace(".", "");
            // Fewer than four significant characters is treated as unusable.
            if (upper.Length < 4) return false;
            
            // 常见的占位符或无效数值
            string[] invalidKeywords = { "TOBEFILLEDBYOEM", "DEFAULTSTRING", "FFFFFFFF", "00000000", "12345678", "UNKNOWN", "NONE" };
            
            foreach (var keyword in invalidKeywords)
            {
                // This is a substring match, so an ID that merely contains one of these runs, such
                // as "00000000", is rejected too.
                if (upper.Contains(keyword)) return false;
            }
            
            return true;
        }

        /// <summary>
        /// 作为 Fallback：获取或设置注册表软件指纹
        /// </summary>
        /// <returns></returns>
        private string GetOrSetSoftFingerprint()
        {
            // The value lives under the current user's hive, so another Windows user on the same
            // machine gets a different fingerprint, and a different V3 code whenever this fallback
            // is used.
            string subKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\AXXssist_Key";
            string softKey = "";

            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(subKeyPath))
                {
                    // A missing key or value leaves softKey null or empty, and both cases fall
                    // through to generating a new one.
                    softKey = key?.GetValue("SystemKey")?.ToString();
                }
            }
            catch { }

            if (!string.IsNullOrEmpty(softKey)) return softKey;

            // A new GUID as 32 uppercase hex digits without dashes.
            softKey = Guid.NewGuid().ToString("N").ToUpper();
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(subKeyPath))
                {
                    // If this write fails the exception is ignored and the new GUID is still
                    // returned, so the next call would generate a different one.
                    key.SetValue("SystemKey", softKey);
                }
            }
            catch { }

            return softKey;
        }

        #endregion
    }
}
