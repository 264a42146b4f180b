/*
 * Works out where a student's photo lives, keeping a main copy under the program folder and a
 * backup copy under the user's roaming application data. GetPhotoPath checks the new main folder,
 * then the new backup, then four older locations. A file found in an older location is moved into
 * the new layout under the new name with a .vph extension. DeleteAllCopies removes files at the
 * same set of locations, so both lists need the same entries. File errors are swallowed, so
 * callers always get a path but no failure signal.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace RALNERA
{
    public class PhotoPathManager
    {
        // 基础路径
        private readonly string _appBase = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
        private readonly string _appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EduCam");

        // 新版存储目录
        public string NewMainDir => Path.Combine(_appBase, "photos");
        public string NewBakDir => Path.Combine(_appData, "photos");

        private string GetCurrentYear() => new Crypto().getCurrentYear(); // 你的加密类方法

        /// <summary>
        /// 获取目标照片路径 (主库) - 核心逻辑：优先新版 -> 找旧版迁移 -> 自动备份
        /// </summary>
        public string GetPhotoPath(string newNameUUID, string oldNameLegacy, string oldoldNameLegacy)
        {
            // 1. 确定目标文件名 (统一为 .vph)
            string fileName = newNameUUID + ".vph";
            // Both targets share one file name, so with UUID abc the main copy is photos\abc.vph
            // under the program folder and the backup is photos\abc.vph under the roaming folder.
            string targetMainPath = Path.Combine(NewMainDir, fileName);
            string targetBakPath = Path.Combine(NewBakDir, fileName);

            // 2. 确保目录存在
            if (!Directory.Exists(NewMainDir)) Directory.CreateDirectory(NewMainDir);
            // The folders are created on every call, so the copies and moves below always have a
            // destination folder.
            if (!Directory.Exists(NewBakDir)) Directory.CreateDirectory(NewBakDir);

            // 3. 【场景 A】新库已有文件 -> 秒进
            if (File.Exists(targetMainPath))
            {
                // 顺手检查备份，没备份就补上
                if (!File.Exists(targetBakPath)) TryCopy(targetMainPath, targetBakPath);
                return targetMainPath;
            }

            // 4. 【场景 B】仅有新备份 -> 拉来续命
            if (File.Exists(targetBakPath))
            {
                // TryCopy hides failures, so the backup path is returned if the copy did not
                // happen.
                TryCopy(targetBakPath, targetMainPath);
                return File.Exists(targetMainPath) ? targetMainPath : targetBakPath;
            }

            // 5. 【场景 C】去找旧家底 (开始寻宝之旅)
            
            // 定义搜寻清单 (旧名现在是 JPG)
            string oldFileName = oldNameLegacy + ".vph";
            // A legacy .jpg is moved under the .vph name with its bytes unchanged.
            string legacyFileName = oldNameLegacy + ".jpg";
            string oldOldFileName = oldoldNameLegacy + ".jpg";
            // The year folder for these lookups comes from Crypto, while the oldest layout uses
            // the system clock's year, so the two can name different folders.
            string year = GetCurrentYear();

            var searchList = new List<string>
            {
                // 1. 旧新版主库
                Path.Combine(_appBase, "photos", year, oldFileName),
                // 2. 旧新版备库
                Path.Combine(_appData, "photos", year, oldFileName),
                // 3. 旧版主库 (image 目录，扩展名是 jpg)
                Path.Combine(_appBase, "image", year, legacyFileName),
            };
            // 4. 旧旧主库 (按系统当前年份)
            searchList.Add(Path.Combine(_appBase, "image", DateTime.Now.Year.ToString(), oldOldFileName));
            
            // The first path that exists wins, so the list order decides which old copy is
            // migrated. For old name x, photos\<year>\x.vph under the program folder is tried
            // before image\<year>\x.jpg.
            foreach (var path in searchList)
            {
                if (File.Exists(path))
                {
                    // 找到了！执行迁移 (移动主文件 + 复制到备份区) 并更名为 .vph
                    return MigrateFile(path, targetMainPath, targetBakPath);
                }
            }

            // 6. 【场景 D】啥都没有 -> 返回目标路径
            return targetMainPath;
        }

        /// <summary>
        /// 获取备份路径 (用于删除逻辑等)
        /// </summary>
        public string GetBakPathOnly(string newNameUUID)
        {
            // Only builds the path. It does not check that the file exists or create the folder.
            return Path.Combine(NewBakDir, newNameUUID + ".vph");
        }

        /// <summary>
        /// 删除所有可能存在的副本 (封存/删除学生前调用)
        /// </summary>
        public void DeleteAllCopies(string newNameUUID, string oldNameLegacy, string oldoldNameLegacy)
        {
            // Builds the new name and the three legacy names exactly as GetPhotoPath does. Missing
            // files are skipped and delete errors are ignored.
            string newFileName = newNameUUID + ".vph";
            string oldFileName = oldNameLegacy + ".vph";
            string legacyFileName = oldNameLegacy + ".jpg";
            string oldOldFileName = oldoldNameLegacy + ".jpg";
            string year = GetCurrentYear();

            var deleteList = new List<string>
            {
                Path.Combine(NewMainDir, newFileName),        // 新主库
                Path.Combine(NewBakDir, newFileName),         // 新备库
                Path.Combine(_appBase, "photos", year, oldFileName), // 旧新版主库残留
                Path.Combine(_appData, "photos", year, oldFileName), // 旧新版备库残留
                Path.Combine(_appBase, "image", year, legacyFileName), // 旧版库
            };
            deleteList.Add(Path.Combine(_appBase, "image", DateTime.Now.Year.ToString(), oldOldFileName)); // 旧旧库

            foreach (var path in deleteList)
            {
                TryDelete(path);
            }
        }

        // ---------- 私有辅助方法 ----------

        // 迁移逻辑：源 -> 目标(并更名) -> 备份
        private string MigrateFile(string sourcePath, string destMainPath, string destBakPath)
        {
            try
            {
                // 迁移逻辑：移动 -> 改名 -> 复制
                File.Move(sourcePath, destMainPath);
                // The move renames the file into the main folder. The backup is then copied from
                // that new location and overwrites any existing backup.
                File.Copy(destMainPath, destBakPath, true);
                return destMainPath;
            }
            catch
            {
                // On any exception from the move or the copy, the path where the file now lies
                // is returned.
                return File.Exists(sourcePath) ? sourcePath : destMainPath;
            }
        }

        /// <summary>
        /// Overwrites the destination and discards any error.
        /// </summary>
        private void TryCopy(string src, string dest)
        {
            try { File.Copy(src, dest, true); } catch { }
        }

        private void TryDelete(string path)
        {
            if (File.Exists(path))
            {
                try { File.Delete(path); } catch { }
            }
        }
    }
}
