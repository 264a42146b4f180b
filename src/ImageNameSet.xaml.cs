/*
 * Shows the photo-naming dialog: the current template and extension are loaded from the shared
 * ConfigManager.Settings, and a live preview of the resulting file name is kept up to date as
 * staff change them. A preset combo and a free-text template box drive each other: picking a
 * preset writes its template into the box, and a template is matched back to a preset index on
 * load and on return from the advanced view. Every edit funnels into UpdatePhotoShowName, which
 * fills the template's bracket tokens from the main window's first student. Saving writes the
 * trimmed template and suffix index, persists them and makes the main window recompute each
 * student's display name.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace RALNERA
{
    public partial class ImageNameSet : Window
    {
        /// <summary>
        /// Main window that owns the student list used for the preview and refreshed on save.
        /// </summary>
        private readonly MainWindow window;
        /// <summary>
        /// Extension appended to the preview; kept in step with the PhotoSuffix combo by
        /// UpdateSuffixVariable.
        /// </summary>
        private string digiImageNameSuffix = ".jpg";

        // 防死循环锁
        private bool isUpdatingText = false;

        public ImageNameSet(MainWindow window)
        {
            this.window = window;
            // Controls must exist before settings are pushed into them; a failure while loading is
            // only written to the console and leaves the dialog open with its XAML defaults.
            InitializeComponent();
            try
            {
                LoadConfigFromGlobal();
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("初始化失败: " + ex.Message);
            }
        }

        private void LoadConfigFromGlobal()
        {
            ImageSettingsModel cfg = ConfigManager.Settings;

            if (PhotoSuffix != null)
            {
                PhotoSuffix.SelectedIndex = cfg.SuffixIndex;
            }

            // Needed here because setting SelectedIndex fires the selection handler only when the
            // index actually changes.
            UpdateSuffixVariable();

            // 读取并还原历史配置组合（屏蔽文字变更事件，防止初始化时触发预览耗资源）
            isUpdatingText = true;

            // Legacy tokens are rewritten to the current names, e.g. "[学籍号]_A" becomes
            // "[照片名1/学籍号]_A".
            string t1 = cfg.CustomNamingTemplate1;
            // 往前兼容：如果你以前存了老旧的 [自定义照片名1/学籍号] 或 [学籍号] 或者 [身份证号]，自动洗白成对应的新名字
            if (t1 != null)
            {
                t1 = t1.Replace("[自定义照片名1/学籍号]", "[照片名1/学籍号]");
                t1 = t1.Replace("[学籍号]", "[照片名1/学籍号]");
                t1 = t1.Replace("[自定义照片名2/身份证号]", "[照片名2/身份证号]");
                t1 = t1.Replace("[身份证号]", "[照片名2/身份证号]");
            }

            if (string.IsNullOrWhiteSpace(t1))
            {
                // Only used when no template is stored: index 0 and 1 map to single-column
                // presets, 3 to the school/class/name preset, and anything else (including 2)
                // falls back to the first preset.
                int oldFormatIndex = cfg.NameFormatIndex;
                switch (oldFormatIndex)
                {
                    case 0: t1 = "[照片名1/学籍号]"; break;
                    case 1: t1 = "[照片名2/身份证号]"; break;
                    case 3: t1 = "[学校标识码]_[班号]_[姓名]"; break;
                    default: t1 = "[照片名1/学籍号]"; break;
                }
            }

            Template1Input.Text = t1;

            // 定义只有单栏，抹除第二栏防越冲突
            cfg.CustomNamingTemplate2 = "";

            isUpdatingText = false;

            // 自动还原下拉框所指选项
            SyncComboStateFromTemplate(t1);

            UpdatePhotoShowName();
        }

        // 根据模板反推并设定下拉框选项指标
        private void SyncComboStateFromTemplate(string t1)
        {
            if (t1 == "[照片名1/学籍号]")
            {
                PresetCombo.SelectedIndex = 0;
            }
            else if (t1 == "[照片名2/身份证号]")
            {
                PresetCombo.SelectedIndex = 1;
            }
            else if (t1 == "[姓名]+[照片名1/学籍号]")
            {
                PresetCombo.SelectedIndex = 2;
            }
            else if (t1 == "[姓名]+[照片名2/身份证号]")
            {
                PresetCombo.SelectedIndex = 3;
            }
            else if (t1 == "[学校标识码]_[班号]_[姓名]")
            {
                PresetCombo.SelectedIndex = 4;
            }
            else
            {
                PresetCombo.SelectedIndex = 5;   // 自定义模式
            }
        }

        // =============== 顶部基础选项与标签事件 ===============
        private void onBtnAdvance(object sender, RoutedEventArgs e)
        {
            ViewBasic.Visibility = Visibility.Hidden;
            ViewAdvanced.Visibility = Visibility.Visible;

            // 置为自定义
            PresetCombo.SelectedIndex = 5;
        }

        private void onBtnBackBasic(object sender, RoutedEventArgs e)
        {
            ViewAdvanced.Visibility = Visibility.Hidden;
            ViewBasic.Visibility = Visibility.Visible;

            // 返回时重新同步顶部的下拉列表选线
            string t1 = Template1Input.Text.Trim();
            if (t1 == "[照片名1/学籍号]") PresetCombo.SelectedIndex = 0;
            else if (t1 == "[照片名2/身份证号]") PresetCombo.SelectedIndex = 1;
            else if (t1 == "[姓名]+[照片名1/学籍号]") PresetCombo.SelectedIndex = 2;
            else if (t1 == "[姓名]+[照片名2/身份证号]") PresetCombo.SelectedIndex = 3;
            else if (t1 == "[学校标识码]_[班号]_[姓名]") PresetCombo.SelectedIndex = 4;
            else PresetCombo.SelectedIndex = 5;

            UpdatePhotoShowName();
        }

        private void onPresetComboChanged(object sender, SelectionChangedEventArgs e)
        {
            // The null checks keep the handler from failing if it fires before the named controls
            // are assigned.
            if (isUpdatingText || PresetCombo == null || PresetCustomItem == null) return;

            int idx = PresetCombo.SelectedIndex;
            if (idx == 5)
            {
                // 展现自定义编辑框
                PresetCustomItem.Visibility = Visibility.Visible;
                if (HintBorder != null) HintBorder.Visibility = Visibility.Collapsed;
            }
            else
            {
                // 隐藏高级框并压入对应预制公式
                PresetCustomItem.Visibility = Visibility.Collapsed;
                // Array positions must match the ComboBox item order and the switch below; index 5
                // has no entry and keeps the typed template.
                string[] templates = new string[] {
                    "[照片名1/学籍号]",
                    "[照片名2/身份证号]",
                    "[姓名]+[照片名1/学籍号]",
                    "[姓名]+[照片名2/身份证号]",
                    "[学校标识码]_[班号]_[姓名]"
                };

                if (idx >= 0 && idx < templates.Length && Template1Input != null)
                {
                    // Setting Text raises onTemplateChanged, so the preview refreshes before the
                    // explicit call at the end.
                    Template1Input.Text = templates[idx];
                }

                // 依照选项文字附带出相应的命名解释提示语
                if (RuleHintText != null && HintBorder != null)
                {
                    HintBorder.Visibility = Visibility.Visible;
                    switch (idx)
                    {
                        case 0:
                            RuleHintText.Text = "将以 Excel数据模板中【自定义照片名1(或学籍号)】这一列的内容作为最终的照片名字。";
                            break;
                        case 1:
                            RuleHintText.Text = "将以 Excel数据模板中【自定义照片名2(或身份证号)】的内容作为最终的照片名字。";
                            break;
                        case 2:
                            RuleHintText.Text = "将以 Excel数据模板中【姓名】与【自定义照片名1(或学籍号)】这两列的内容用+号组合在一起。例如生成：李某某+G123456";
                            break;
                        case 3:
                            RuleHintText.Text = "将以 Excel数据模板中【姓名】与【自定义照片名2(或身份证号)】这两列的内容用+号组合在一起。例如生成：韩某某+5234242424";
                            break;
                        case 4:
                            RuleHintText.Text = "将以 Excel数据模板中【学校标识码】、【班号】与【姓名】三列文字，并将它们用下划线组合起来。";
                            break;
                    }
                }
            }

            UpdatePhotoShowName();
        }

        private void onSubmit(object sender, RoutedEventArgs e)
        {
            try
            {
                var cfg = ConfigManager.Settings;
                // Settings are modified in place before Save; if anything throws, the error box is
                // shown and the dialog stays open.
                cfg.SuffixIndex = PhotoSuffix.SelectedIndex;

                cfg.CustomNamingTemplate1 = Template1Input.Text.Trim();
                cfg.CustomNamingTemplate2 = ""; // 抛弃了第二栏

                ConfigManager.Save();

                if (window != null)
                {
                    // 当前左侧正显示输出预览图时，先把预览列表刷新成新命名
                    if (window.OutputPhotoView.Visibility == Visibility.Visible)
                    {
                        // Runs before the per-student refresh below.
                        window.menuOutputImage_click();
                    }

                    // 重新计算并缓存所有学生在预览界面的导出名称
                    if (window.students != null)
                    {
                        foreach (Student stu in window.students)
                        {
                            stu.RefreshDisplayNames();
                        }
                    }
                }

                // Refreshes the list so the recomputed display names become visible.
                window.studentListView.Items.Refresh();
                Close();
            }
            catch (Exception ex)
            {
                MsgBox.Show("保存配置失败: " + ex.Message, "错误",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void onCancel(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void onTemplateChanged(object sender, TextChangedEventArgs e)
        {
            UpdatePhotoShowName();
        }

        private void onTagClick_T1(object sender, RoutedEventArgs e)
        {
            InsertTagIntoTextBox(Template1Input, sender);
        }

        private void InsertTagIntoTextBox(TextBox textBox, object sender)
        {
            Button btn = sender as Button;
            if (btn == null) return;

            string tag = btn.Tag as string;
            if (tag == null) return;

            // The tag goes in at the caret, e.g. text "AB" with caret 1 and tag "[姓名]" gives
            // "A[姓名]B", and the caret moves to 5, just after the tag.
            int insertIndex = textBox.CaretIndex;
            if (insertIndex < 0) insertIndex = textBox.Text.Length;

            string currentText = textBox.Text;
            string newText = currentText.Insert(insertIndex, tag);

            // Assigning Text raises onTemplateChanged, which refreshes the preview.
            textBox.Text = newText;

            textBox.Focus();
            textBox.CaretIndex = insertIndex + tag.Length;
        }

        private void onPhotoSuffixSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateSuffixVariable();
            UpdatePhotoShowName();
        }

        private void UpdateSuffixVariable()
        {
            if (PhotoSuffix == null) return;
            // Indexes 0 to 3 match the XAML item order; -1 (no selection) or any other value falls
            // back to ".jpg".
            switch (PhotoSuffix.SelectedIndex)
            {
                case 0: digiImageNameSuffix = ".jpg"; break;
                case 1: digiImageNameSuffix = ".jpeg"; break;
                case 2: digiImageNameSuffix = ".JPG"; break;
                case 3: digiImageNameSuffix = ".JPEG"; break;
                default: digiImageNameSuffix = ".jpg"; break;
            }
        }

        // =============== 核心预览逻辑 ===============
        private void UpdatePhotoShowName()
        {
            if (isUpdatingText) return;

            Student firstStu = GetFirstStudent();
            bool hasStu = firstStu != null;

            // Each blank or missing field is replaced by its column label, so with no students
            // "[姓名]+[照片名1/学籍号]" previews as "姓名+照片名1.jpg".
            string valName = hasStu && !string.IsNullOrWhiteSpace(firstStu.studentName) ? firstStu.studentName : "姓名";
            string valClass = hasStu && !string.IsNullOrWhiteSpace(firstStu.className) ? firstStu.className : "班级";
            string valClassID = hasStu && !string.IsNullOrWhiteSpace(firstStu.classID) ? firstStu.classID : "班号";
            string valSchID = hasStu && !string.IsNullOrWhiteSpace(firstStu.schoolID) ? firstStu.schoolID : "学校标识码";
            string valP1 = hasStu && !string.IsNullOrWhiteSpace(firstStu.photoName) ? firstStu.photoName : "照片名1";
            string valP2 = hasStu && !string.IsNullOrWhiteSpace(firstStu.photoName2) ? firstStu.photoName2 : "照片名2";

            // Plain string replacement: unknown bracket text stays as typed, and the legacy "自定义"
            // tokens still resolve to the same values as the current ones.
            System.Func<string, string> Parse = (t) =>
            {
                if (string.IsNullOrWhiteSpace(t)) return "";
                return t.Replace("[姓名]", valName)
                        .Replace("[班级]", valClass)
                        .Replace("[班号]", valClassID)
                        .Replace("[学校标识码]", valSchID)
                        .Replace("[照片名1/学籍号]", valP1)
                        .Replace("[照片名2/身份证号]", valP2)
                        .Replace("[自定义照片名1/学籍号]", valP1)
                        .Replace("[自定义照片名2/身份证号]", valP2);
            };

            string finalName = Parse(Template1Input?.Text);

            // 追加选定的后缀作为预览提示
            if (!string.IsNullOrWhiteSpace(finalName))
            {
                finalName += digiImageNameSuffix;
            }

            // Only a blank or whitespace template reaches this, since Parse returns "" for it and
            // no suffix is added.
            if (string.IsNullOrWhiteSpace(finalName))
            {
                if (DigitPhotoName != null) DigitPhotoName.Text = "（无可用公式参数）";
                return;
            }

            if (DigitPhotoName != null)
            {
                DigitPhotoName.Text = finalName;
            }
        }

        private Student GetFirstStudent()
        {
            // Any exception while reading the list is swallowed and treated as no student, so the
            // preview falls back to labels.
            try
            {
                if (window?.students != null && window.students.Count > 0)
                {
                    return window.students[0];
                }
            }
            catch { }
            return null;
        }
    }
}
