/*
 * Builds the in-memory student list for the guided tutorial, one Student per row numbered from 1.
 * CreateStudents takes the row count and default class name from GuideRuntime when guide mode
 * supplies them, and otherwise from keywords in the scenario id. It then asks BuildClassPlan for
 * one class name per row. Every other field is computed from the row number alone, so repeated
 * calls with the same settings give the same IDs, GUIDs and ID card strings.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

namespace RALNERA
{
    public static class GuideDemoDataProvider
    {
        private static readonly string[] DemoNames =
        {
            "张宇轩", "李浩然", "王雨桐", "赵子涵",
            "刘一诺", "陈思源", "杨佳怡", "黄俊杰"
        };

        public static ObservableCollection<Student> CreateStudents(string scenarioId, string demoPhotoPath, int? countOverride = null, bool markPhotoed = true)
        {
            // An explicit override wins even when it is 0; a guide scenario count is used only if
            // it is positive, otherwise the scenario id decides.
            int count = countOverride ?? (GuideRuntime.IsGuideMode && GuideRuntime.ScenarioStudentCount > 0
                ? GuideRuntime.ScenarioStudentCount
                : ResolveStudentCount(scenarioId));
            string className = GuideRuntime.IsGuideMode && !string.IsNullOrWhiteSpace(GuideRuntime.ScenarioClassName)
                ? GuideRuntime.ScenarioClassName
                : ResolveClassName(scenarioId);
            var list = new ObservableCollection<Student>();
            // If the demo photo file is missing, every row stays unphotographed even when
            // markPhotoed is true.
            bool hasPhoto = markPhotoed && File.Exists(demoPhotoPath);
            var classPlan = BuildClassPlan(className, count);

            for (int i = 1; i <= count; i++)
            {
                // Row 5 gives serial "005", student ID "2026005" and, without the G rule, photo
                // name "XS2026005"; past 999 rows the serial simply grows wider.
                string serial = i.ToString("D3");
                // Names cycle through the table, so row 9 gets the first name again.
                string stuName = DemoNames[(i - 1) % DemoNames.Length];
                string rowClassName = classPlan.Count >= i ? classPlan[i - 1] : className;
                string idCard = CreateDemoIdCard(i);
                string photoName = ShouldUseGIdPhotoName() ? $"G{idCard}" : $"XS2026{serial}";
                list.Add(new Student
                {
                    UUID = CreateStableGuid(i),
                    studentID = $"2026{serial}",
                    className = rowClassName,
                    studentName = stuName,
                    photoName = photoName,
                    photoName2 = idCard,
                    schoolID = string.IsNullOrWhiteSpace(GuideRuntime.ScenarioProvince) ? "GUIDE-SCHOOL" : "GUIDE-" + GuideRuntime.ScenarioProvince,
                    classID = "GUIDE-" + rowClassName,
                    studentState = hasPhoto,
                    photoPath = hasPhoto ? demoPhotoPath : "",
                    photoCropLocation = new double[] { 0, 0, 0, 0, 1 }
                });
            }
            return list;
        }

        /// <summary>
        /// Outside guide mode this is always false; null scenario names and ids count as empty.
        /// </summary>
        private static bool ShouldUseGIdPhotoName()
        {
            string scenarioName = GuideRuntime.IsGuideMode ? GuideRuntime.ScenarioName ?? "" : "";
            string scenarioId = GuideRuntime.IsGuideMode ? GuideRuntime.ScenarioId ?? "" : "";
            return scenarioName.IndexOf("G身份证号", StringComparison.OrdinalIgnoreCase) >= 0
                || scenarioId.IndexOf("g-id", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// With distribution "A:3;B:2" and 6 rows, the plan is A, A, A, B, B and then the fallback.
        /// Entries without a colon, or with a count that is not a positive integer, are skipped,
        /// and the result is cut to exactly totalCount.
        /// </summary>
        private static List<string> BuildClassPlan(string fallbackClassName, int totalCount)
        {
            string distribution = GuideRuntime.IsGuideMode ? GuideRuntime.ScenarioClassDistribution : "";
            var classes = new List<string>();
            if (!string.IsNullOrWhiteSpace(distribution))
            {
                var parts = distribution.Split(new[] { ',', '，', ';', '；' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var part in parts)
                {
                    // Splitting at the first colon only keeps any further colons in the count
                    // text, which then fails to parse.
                    var pair = part.Split(new[] { ':', '：' }, 2);
                    if (pair.Length != 2) continue;
                    string className = pair[0].Trim();
                    int count;
                    if (!int.TryParse(pair[1].Trim(), out count) || count <= 0) continue;
                    for (int i = 0; i < count; i++) classes.Add(className);
                }
            }
            while (classes.Count < totalCount) classes.Add(string.IsNullOrWhiteSpace(fallbackClassName) ? "演示班" : fallbackClassName);
            return classes.Take(totalCount).ToList();
        }

        private static string CreateDemoIdCard(int index)
        {
            // Row 1 yields month 2 and day 2, giving "6101022015" + "02" + "02" + "0001"; the day
            // always stays within 1 to 27.
            int seq = Math.Max(1, index);
            int month = (seq % 12) + 1;
            int day = (seq % 27) + 1;
            return $"6101022015{month:D2}{day:D2}{seq:D4}";
        }

        private static int ResolveStudentCount(string scenarioId)
        {
            string id = scenarioId ?? "";
            // The checks run in order, so an id containing both "20" and "10" gets 20, and any
            // excel-import id gives an empty list.
            if (id.IndexOf("excel-import", StringComparison.OrdinalIgnoreCase) >= 0) return 0;
            if (id.IndexOf("20", StringComparison.OrdinalIgnoreCase) >= 0) return 20;
            if (id.IndexOf("10", StringComparison.OrdinalIgnoreCase) >= 0) return 10;
            return 8;
        }

        private static string ResolveClassName(string scenarioId)
        {
            string id = (scenarioId ?? "").ToLowerInvariant();
            // The first match wins, and matching is done on the lower-cased id.
            if (id.Contains("shandong")) return "Shandong Demo Class";
            if (id.Contains("shanxi")) return "Shanxi Demo Class";
            if (id.Contains("one-inch")) return "One Inch Demo Class";
            if (id.Contains("student-red")) return "Student Photo Demo Class";
            return "Guide Demo Class";
        }

        private static string CreateStableGuid(int index)
        {
            // Row 3 gives 00000000-0000-4000-8000-000000000003; all indexes below 1 map to the row
            // 1 value.
            int seq = Math.Max(1, index);
            return $"00000000-0000-4000-8000-{seq:D12}";
        }
    }
}
