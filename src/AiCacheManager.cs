/*
 * Keeps AI results on disk in one folder under the application base, with one file per photo and
 * parameter set, so that processed images survive restarts. A key combines the caller's hash, the
 * photo's last-write time in seconds and the crop, clear, matting and size settings. GetCachePath
 * turns that key into a .cvph path and, when that file is missing, moves a matching older .png
 * into its place. HasCache, SaveCache and LoadCacheBitmap all go through GetCachePath, so any of
 * them can trigger that move.
 */
using System;
using System.Drawing;
using System.IO;

namespace RALNERA
{
    /// <summary>
    /// AI 抠图统一缓存管理器
    /// 以照片 MD5 + 文件时间指纹 + AI参数 为 Key，将结果持久化到与 exe 同目录的 photos/ai_cache/ 下
    /// 程序关闭后历史缓存也不丢失（磁盘持久化）
    /// </summary>
    public static class AiCacheManager
    {
        /// <summary>AI 缓存目录（与 exe 同级的 photos/ai_cache/）</summary>
        private static string GetCacheDir()
        {
            // The folder is created on demand by every call, so callers never have to prepare it.
            string baseDir = Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "photos", "ai_cache");
            if (!Directory.Exists(baseDir))
                Directory.CreateDirectory(baseDir);
            return baseDir;
        }

        /// <summary>
        /// 提取照片文件的最后修改时间（精确到秒）作为指纹
        /// </summary>
        private static string GetPhotoFingerprint(string sourcePhotoPath)
        {
            try
            {
                // Ticks divided by ticks-per-second gives whole seconds since year 1, so rewriting
                // the file within the same second keeps the same key; a missing file or a read
                // error gives "0".
                if (!string.IsNullOrEmpty(sourcePhotoPath) && File.Exists(sourcePhotoPath))
                {
                    // 取精确到秒的时间戳，确保人像内容变化时缓存能自动失效
                    long ticks = File.GetLastWriteTimeUtc(sourcePhotoPath).Ticks / TimeSpan.TicksPerSecond;
                    return ticks.ToString();
                }
            }
            catch { }
            return "0";
        }

        /// <summary>
        /// 生成缓存 Key（基于照片 + AI参数 + 清晰度增强 + 裁切状态 + 去背开关）
        /// </summary>
        public static string GetCacheKey(string photoMd5, string sourcePhotoPath, bool isCrop, bool isClear, int w, int h, bool isMatting)
        {
            string fp = GetPhotoFingerprint(sourcePhotoPath);
            // For example, hash ab12, fingerprint 63850000000, crop on, clear off, matting on and
            // 307 by 378 give ab12_63850000000_crop1_clear0_mat1_307x378.
            return $"{photoMd5}_{fp}_crop{(isCrop ? "1" : "0")}_clear{(isClear ? "1" : "0")}_mat{(isMatting ? "1" : "0")}_{w}x{h}";
        }

        /// <summary>
        /// 生成旧版缓存键（用于平滑迁移旧版缓存文件）
        /// </summary>
        private static string GetLegacyCacheKey(string photoMd5, string sourcePhotoPath, bool isCrop, bool isClear, int w, int h, string legacyDir = null)
        {
            string fp = GetPhotoFingerprint(sourcePhotoPath);
            // This is the same key as GetCacheKey without the _mat segment, so a legacy file
            // matches whatever isMatting is.
            return $"{photoMd5}_{fp}_crop{(isCrop ? "1" : "0")}_clear{(isClear ? "1" : "0")}_{w}x{h}";
        }

        /// <summary>
        /// 获取缓存文件完整路径
        /// </summary>
        public static string GetCachePath(string photoMd5, string sourcePhotoPath, bool isCrop, bool isClear, int w, int h, bool isMatting)
        {
            string dir = GetCacheDir();

            // 统一缓存格式
            string cacheFile = Path.Combine(dir, GetCacheKey(photoMd5, sourcePhotoPath, isCrop, isClear, w, h, isMatting) + ".cvph");
            if (!File.Exists(cacheFile))
            {
                // 尝试一次性将旧版缓存文件平滑迁移到新的 .cvph 文件
                try
                {
                    var crypto = new Crypto();
                    string oldSavePath = Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "photos", crypto.getCurrentYear(), "ai_cache");
                    // Both the current folder and the per-year folder are searched; the first
                    // match found is moved and the search stops.
                    string[] legacyDirs = { dir, oldSavePath };

                    foreach (var ld in legacyDirs)
                    {
                        if (!Directory.Exists(ld)) continue;

                        // 1. 尝试以完整的传统旧格式查找 PNG 缓存（兼容老版本存有 image.png 后缀的情况）
                        string legacyPngFile = Path.Combine(ld, GetLegacyCacheKey(photoMd5, sourcePhotoPath, isCrop, isClear, w, h, null) + ".png");
                        if (File.Exists(legacyPngFile))
                        {
                            // File.Move renames the file to the .cvph name, so the .png no longer
                            // exists afterwards.
                            File.Move(legacyPngFile, cacheFile);
                            break;
                        }

                        // 2. 尝试以新的 Key 结构加上 .png 后缀查找（兼容去背开关 _mat 标记修补过渡版本）
                        string newPngFile = Path.Combine(ld, GetCacheKey(photoMd5, sourcePhotoPath, isCrop, isClear, w, h, isMatting) + ".png");
                        if (File.Exists(newPngFile))
                        {
                            File.Move(newPngFile, cacheFile);
                            break;
                        }
                    }
                }
                catch { }
            }
            // Any error during the move is ignored, and the .cvph path is returned whether or not
            // that file exists.
            return cacheFile;
        }

        /// <summary>
        /// 检查是否已有缓存
        /// </summary>
        public static bool HasCache(string photoMd5, string sourcePhotoPath, bool isCrop, bool isClear, int w, int h, bool isMatting)
        {
            return File.Exists(GetCachePath(photoMd5, sourcePhotoPath, isCrop, isClear, w, h, isMatting));
        }

        /// <summary>
        /// 将 AI 返回的图片字节流直接保存为缓存文件
        /// </summary>
        public static void SaveCache(string photoMd5, string sourcePhotoPath, bool isCrop, bool isClear, int w, int h, bool isMatting, byte[] imageData)
        {
            try
            {
                string cachePath = GetCachePath(photoMd5, sourcePhotoPath, isCrop, isClear, w, h, isMatting);
                // Overwrites any file already at the path; a failure is only logged, so the caller
                // gets no signal.
                File.WriteAllBytes(cachePath, imageData);
            }
            catch (Exception e)
            {
                Console.WriteLine("AI缓存保存失败: " + e.Message);
            }
        }

        /// <summary>
        /// 从缓存加载图片（直接来自 AI 返回的原始字节）
        /// </summary>
        public static Bitmap LoadCacheBitmap(string photoMd5, string sourcePhotoPath, bool isCrop, bool isClear, int w, int h, bool isMatting)
        {
            try
            {
                string cachePath = GetCachePath(photoMd5, sourcePhotoPath, isCrop, isClear, w, h, isMatting);
                if (!File.Exists(cachePath)) return null;

                byte[] data = File.ReadAllBytes(cachePath);
                // The stream is left open because a GDI+ Bitmap built from a stream needs that
                // stream for its whole lifetime; a missing or undecodable file returns null.
                MemoryStream ms = new MemoryStream(data);
                return new Bitmap(ms);
            }
            catch
            {
                return null;
            }
        }
    }
}
