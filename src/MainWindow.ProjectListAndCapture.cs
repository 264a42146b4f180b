/*
 * Opens and loads .vxp projects, filters the student list, and takes student photos.
 * onOpenProjectClick can first save the current list through DoExcel, then hands the chosen file
 * to LoadProjectFromPath, which resets session-recovery state and config keys before a
 * BackgroundWorker reads the file. The class, status and search handlers store their values in
 * currentClassFilter, currentStatusFilter and currentSearchText, and StudentFilter reads those
 * fields each time RefreshListView refreshes the view. A capture runs from takePhoto to
 * takePhotoProcess to updatePhotoShow: the camera preview pauses, videoShow writes the file, and
 * then the timed preview, thumbnail, background mobile push and first-photo cache reset follow.
 * The Enter, Space and arrow-key shortcuts lead into these same methods.
 */
using CSCore;
using CSCore.SoundOut;
using FlashCap;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace RALNERA
{
    public partial class MainWindow
    {
        /// <summary>
        /// A current list with students leads to a Cancel, Discard or Save choice; Discard falls
        /// through to the open dialog without saving, and every early return leaves the loaded
        /// project as it was.
        /// </summary>
        private void onOpenProjectClick(object sender, RoutedEventArgs e)
        {
            if (students != null && students.Count > 0)
            {
                var buttons = new List<MsgButton>
                {
                    new MsgButton("取消", "Cancel"),
                    new MsgButton("不保存", "Discard"),
                    new MsgButton("保存为项目", "Save", BtnStyle.Primary)
                };
                // ShowCustom returns the chosen button's tag as an object, so closing the dialog
                // without choosing gives null, which the next check treats the same as Cancel.
                var result = MsgBox.ShowCustom(
                    "打开新项目将清空当前列表。\n为防止丢失，请保存该项目文件(.vxp)。",
                    "数据安全提示",
                    MsgIcon.Warning,
                    buttons,
                    MessageBoxStyle.Classic) as string;

                if (result == "Cancel" || result == null) return;

                if (result == "Save")
                {
                    try
                    {
                        bool saveSuccess = false;
                        // excelFileAdress holds the path the current list came from; an existing
                        // .vxp there gets a silent in-place save, and anything else goes through
                        // Save As.
                        string currentPath = GetProjectConfigValue("excelFileAdress");
                        
                        // 优先尝试静默保存到原路径（如果是 .vxp 项目）
                        if (!string.IsNullOrEmpty(currentPath) && currentPath.EndsWith(".vxp", StringComparison.OrdinalIgnoreCase) && System.IO.File.Exists(currentPath))
                        {
                            // 显示加载动画
                            this.Loading.Visibility = Visibility.Visible;
                            
                            // The in-place save passes the window rather than a path, unlike the
                            // Save As branch, which passes the chosen file name and projectID.
                            DoExcel doExcel = new DoExcel();
                            saveSuccess = doExcel.saveAllStudentData(students, this);
                            
                            // 隐藏加载动画
                            this.Loading.Visibility = Visibility.Collapsed;
                        }
                        else
                        {
                            // 如果是原始数据表或无有效路径，则弹窗另存
                            string defaultName = string.Format("采集项目_{0:yyyyMMdd_HHmm}.vxp", DateTime.Now);
                            // A raw source such as class3.xlsx suggests class3.vxp; with no source
                            // path, the timestamped default name is kept.
                            if (!string.IsNullOrEmpty(currentPath))
                            {
                                defaultName = Path.GetFileNameWithoutExtension(currentPath) + ".vxp";
                            }

                            SaveFileDialog sfd = new SaveFileDialog
                            {
                                Filter = "采集项目文件 (*.vxp)|*.vxp",
                                FileName = defaultName,
                                Title = "请先将当前数据保存为项目"
                            };
                            // Cancelling Save As aborts the whole open, so dismissing the dialog
                            // never discards the current list.
                            if (sfd.ShowDialog() == true)
                            {
                                this.Loading.Visibility = Visibility.Visible;
                                DoExcel doExcel = new DoExcel();
                                saveSuccess = doExcel.saveDataToPath(students, sfd.FileName, projectID);
                                if (saveSuccess)
                                {
                                    // excelFileAdress points at the new .vxp only after a
                                    // successful save, so a failed save keeps the old source path.
                                    SaveProjectConfigValue("excelFileAdress", sfd.FileName);
                                }
                                this.Loading.Visibility = Visibility.Collapsed;
                            }
                            else return; // 用户取消另存为
                        }

                        // The session snapshot is written before the force-open question, so the
                        // current list can still be recovered if the user answers Yes.
                        if (!saveSuccess)
                        {
                            PersistCurrentSessionSnapshot();
                            var forceResult = MsgBox.Show("保存失败！是否强行打开新项目？", "警告", MessageBoxButton.YesNo, MessageBoxImage.Error);
                            if (forceResult != MessageBoxResult.Yes) return;
                        }
                    }
                    catch (Exception saveEx)
                    {
                        // Hides the overlay in case the exception came from inside a save,
                        // snapshots the session, and cancels the open entirely.
                        this.Loading.Visibility = Visibility.Collapsed;
                        PersistCurrentSessionSnapshot();
                        LogReporter.ReportHandled("OpenProject_Exception", "打开项目前保存当前项目时发生未预期异常。", saveEx);
                        MsgBox.Show("保存过程中发生错误：" + saveEx.Message, "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }
                }
            }

            // Only .vxp files can be picked, starting on the desktop; cancelling changes nothing.
            OpenFileDialog openFileDialog = new OpenFileDialog
            {
                Filter = "学籍拍照助手项目文件 (*.vxp)|*.vxp",
                Title = "打开已有项目",
                Multiselect = false,
                // 优先定位到桌面
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
            };

            if (openFileDialog.ShowDialog() == true)
            {
                LoadProjectFromPath(openFileDialog.FileName);
            }
        }
        /// <summary>
        /// Called by the open dialog and public for other callers; a path that does not exist is
        /// ignored without any message.
        /// </summary>
        public void LoadProjectFromPath(string filePath)
        {
            if (File.Exists(filePath))
            {
                // Session recovery is switched off before loading: the snapshot timer stops,
                // auto-recovery and its source path are cleared, and recovery metadata is removed,
                // so the previous session's recovery state does not carry into the opened project.
                _isLaunchedFromFile = true;
                _sessionSnapshotTimer?.Stop();
                _isAutoSessionRecovery = false;
                _currentRecoverySourcePath = "";
                ClearSessionRecoveryMetadata(true);
                // students is null until a new list is assigned, so getStudents returns null and
                // onOpenProjectClick skips its save prompt while loading.
                students = null;

                // 先设置各项配置
                string adress = filePath;
                // All keys are written in one batch: the new path replaces excelFileAdress, and
                // the last-save batch id and backup paths are blanked so they no longer refer to
                // the previous project.
                SaveProjectConfigValues(new Dictionary<string, string>
                {
                    ["excelFileAdress"] = adress,
                    ["LastProjectSaveBatchId"] = "",
                    ["LastProjectPrimaryPath"] = "",
                    ["LastProjectAppDataBackupPath"] = "",
                    ["LastProjectRootBackupPath"] = ""
                });

                // Both flags are set before RunWorkerAsync, so they already hold when
                // ExcelProcessForDoWork starts.
                isRecovery = true;
                _isImportRecoveryBusy = true;
                // A fresh worker is built on every load, and its handlers are attached before it
                // starts; WBProgressChanged gets progress reports and updateExcelUI runs when the
                // work completes.
                backgroundWorker = new BackgroundWorker();
                backgroundWorker.WorkerReportsProgress = true;
                backgroundWorker.WorkerSupportsCancellation = true;
                backgroundWorker.DoWork += new DoWorkEventHandler(ExcelProcessForDoWork);
                backgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(updateExcelUI);
                backgroundWorker.ProgressChanged += new ProgressChangedEventHandler(WBProgressChanged);
                backgroundWorker.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Drops rows whose first three columns join to an empty string. For example, a row of
        /// null, "" and "" is removed, while a row holding only a class name is kept.
        /// </summary>
        private DataTable filerBlanklines(DataTable dt)
        {
            try
            {
                if (dt != null)
                {
                    string checkTemp = "";
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        DataRow dataRow = dt.Rows[i];
                        // Only columns 0 to 2 are read; a table with fewer columns throws here,
                        // and the catch returns the table with the rows removed so far.
                        for (int j = 0; j < 3; j++)
                        {
                            checkTemp += dataRow[j]?.ToString();
                        }
                        // After a blank row checkTemp is already empty, so resetting it only in
                        // this branch still starts each row from an empty string.
                        if (!checkTemp.Equals(""))
                        {
                            checkTemp = "";
                        }
                        else
                        {
                            dt.Rows.Remove(dataRow);
                            // Stepping i back re-examines the row that shifted into the removed
                            // row's index.
                            i--;
                        }
                    }
                }
            }
            catch
            {

            }

            return dt;
        }
        /// <summary>
        /// Makes the selected item the current student and index, then updates the tips, voice,
        /// thumbnail and, in guide mode, the guide preview; a cleared selection keeps the previous
        /// student.
        /// </summary>
        private void studentSelectChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                ListView listView = sender as ListView;
                if (listView == null)
                {
                    return;
                }

                var selectedStudent = listView.SelectedItem as Student;
                if (selectedStudent == null)
                {
                    return; // 忽略空选中
                }

                student = selectedStudent;
                // SelectedIndex counts the visible, filtered items, so currentIndex is a position
                // in the view and not in students.
                currentIndex = listView.SelectedIndex;
                UpdateHomeTipsText();
                speakVoice(false);

                updateThumbnailImageSoruce(selectedStudent);
                if (GuideRuntime.IsGuideMode)
                {
                    ShowGuideCapturePreview(selectedStudent, currentIndex);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Trimming and lower-casing once here lets StudentFilter compare against each lower-cased
        /// name; every keystroke refilters the list.
        /// </summary>
        private void OnSearchTextChanged(object sender, TextChangedEventArgs e)
        {
            currentSearchText = FindText.Text.Trim().ToLower();
            RefreshListView();
        }

        /// <summary>
        /// Clearing the text raises TextChanged, which empties the search and refreshes the list
        /// before the panel is hidden.
        /// </summary>
        private void onCloseSearch(object sender, MouseButtonEventArgs e)
        {
            FindText.Text = "";
            SearchPanel.Visibility = Visibility.Collapsed;
        }

        private void onFindIconClick(object sender, RoutedEventArgs e)
        {
            SearchPanel.Visibility = Visibility.Visible;
            FindText.Focus();
        }
        /// <summary>
        /// The combo holds mixed items: the fixed first entry is a ComboBoxItem and class names are
        /// plain strings, so both types are checked.
        /// </summary>
        private void OnClassFilterChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBoxItem selected = ClassFilterBox.SelectedItem as ComboBoxItem;
            if (selected != null)
            {
                currentClassFilter = selected.Content.ToString();
            }
            else
            {
                // 如果是字符串类型（因为我们动态添加了 string）
                string str = ClassFilterBox.SelectedItem as string;
                if (str != null)
                {
                    currentClassFilter = str;
                }
            }
            RefreshListView();
            UpdateBatchUpdateCurrentClassButton();
        }

        /// <summary>
        /// Each radio button's Content is the filter value; the event from the button that lost its
        /// check is ignored.
        /// </summary>
        private void OnStatusFilterChanged(object sender, RoutedEventArgs e)
        {
            RadioButton rb = sender as RadioButton;
            if (rb != null && rb.IsChecked == true)
            {
                currentStatusFilter = rb.Content.ToString();
                RefreshListView();
            }
        }
        /// <summary>
        /// Predicate for the list's view; a student must pass the class, status and search tests.
        /// With class 三班, status 未拍照 and search "li", a student in 三班 without a photo whose name or
        /// photo name contains li in any case is shown.
        /// </summary>
        private bool StudentFilter(object item)
        {
            var student = item as Student;
            if (student == null) return false;

            // 1. 班级筛选
            bool matchClass = currentClassFilter == "全部班级" || student.className == currentClassFilter;

            // 2. 状态筛选
            bool matchStatus = true;
            // Any other status value, including 全部学生, leaves matchStatus true.
            if (currentStatusFilter == "已拍照")
                matchStatus = student.studentState == true;
            else if (currentStatusFilter == "未拍照")
                matchStatus = student.studentState == false;
            // 全部学生 -> 不过滤

            // 3. 关键词搜索（姓名或照片名）
            bool matchSearch = true;
            if (!string.IsNullOrEmpty(currentSearchText))
            {
                matchSearch = (student.studentName != null && student.studentName.ToLower().Contains(currentSearchText)) ||
                              (student.photoName != null && student.photoName.ToLower().Contains(currentSearchText));
            }

            return matchClass && matchStatus && matchSearch;
        }

        /// <summary>
        /// The class appears only when a specific class is chosen, and the status falls back to
        /// 全部学生 when empty; for example, 三班 with 已拍照 gives "三班 · 已拍照".
        /// </summary>
        private string GetStatsFilterLabel()
        {
            var filters = new System.Collections.Generic.List<string>();
            if (!string.IsNullOrWhiteSpace(currentClassFilter) && currentClassFilter != "全部班级")
            {
                filters.Add(currentClassFilter);
            }

            filters.Add(string.IsNullOrWhiteSpace(currentStatusFilter) ? "全部学生" : currentStatusFilter);
            return string.Join(" · ", filters);
        }

        /// <summary>
        /// Reapplies StudentFilter to the default view of the bound collection and writes the
        /// visible and total counts; the null checks cover calls made before these controls exist.
        /// </summary>
        private void RefreshListView()
        {
            if (studentListView == null || StatsBarText == null)
            {
                return;
            }

            if (studentListView.ItemsSource != null)
            {
                ICollectionView view = CollectionViewSource.GetDefaultView(studentListView.ItemsSource);
                if (view == null)
                {
                    return;
                }

                view.Filter = StudentFilter;
                view.Refresh();

                // Enumerating the view counts only items that pass the filter, while the total
                // comes from students, giving text such as 12 / 45.
                int filteredCount = view.Cast<object>().Count();
                int totalCount = students?.Count ?? 0;
                string filterLabel = GetStatsFilterLabel();
                StatsBarText.Text = $"当前筛选：{filterLabel} · {filteredCount} / {totalCount} 人";
            }
            else
            {
                // With nothing bound, a fixed zero summary is shown.
                StatsBarText.Text = "当前筛选：全部学生 · 0 / 0 人";
            }
        }
        /// <summary>
        /// Rebuilds the class list from the current students and reselects a class if it still
        /// exists; otherwise the filter falls back to all classes.
        /// </summary>
        private void PopulateClassComboBox(string preferredClassFilter = null)
        {
            // preferredClassFilter takes precedence over the current filter, and if both are blank
            // the filter becomes all classes.
            string classFilterToApply = string.IsNullOrWhiteSpace(preferredClassFilter) ? currentClassFilter : preferredClassFilter;
            if (string.IsNullOrWhiteSpace(classFilterToApply))
            {
                classFilterToApply = "全部班级";
            }

            // The handler is detached while items are cleared and reselected so the rebuild does
            // not refilter on each change; it is reattached at the end.
            ClassFilterBox.SelectionChanged -= OnClassFilterChanged;
            ClassFilterBox.Items.Clear();

            // 插入固定选项
            ClassFilterBox.Items.Add(new ComboBoxItem { Content = "全部班级" });

            List<string> classNames = new List<string>();
            if (students != null && students.Count > 0)
            {
                // 提取去重后的班级
                classNames = students.Select(s => s.className)
                                     .Where(c => !string.IsNullOrWhiteSpace(c))
                                     .Distinct()
                                     .ToList();
                foreach (var cls in classNames)
                {
                    ClassFilterBox.Items.Add(cls);
                }
            }

            // Selecting by string works because class names were added as strings; a class no
            // longer in the data resets the filter to the first entry.
            if (classFilterToApply != "全部班级" && classNames.Contains(classFilterToApply))
            {
                ClassFilterBox.SelectedItem = classFilterToApply;
                currentClassFilter = classFilterToApply;
            }
            else
            {
                ClassFilterBox.SelectedIndex = 0; // 默认选中全部班级
                currentClassFilter = "全部班级";
            }
            ClassFilterBox.SelectionChanged += OnClassFilterChanged;
            UpdateBatchUpdateCurrentClassButton();
        }
        /// <summary>
        /// Counts students whose studentState is true; the list must not be null.
        /// </summary>
        public int getHavePhotoedNumber(List<Student> students)
        {
            int count = 0;
            for (int i = 0; i < students.Count; i++)
            {
                if (students[i].studentState)
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// ToList returns a new list, so adding or removing items in the result does not change
        /// students; null means no list is loaded.
        /// </summary>
        public List<Student> getStudents()
        {
            return students != null ? students.ToList() : null;
        }

        public ListView getCurrentList()
        {
            return studentListView;
        }

        /// <summary>
        /// Binds students if needed, then rebuilds the class filter, reapplies filters, recounts
        /// photographed students and clears the current student when nothing is selected; students
        /// must not be null, since Count is called on it.
        /// </summary>
        public void updateSourceList()
        {
            if (studentListView.ItemsSource != students)
            {
                studentListView.ItemsSource = students;
            }
            PopulateClassComboBox();
            RefreshListView();
            studentListView.Focus();
            havePhotoedStudentNumbers = students.Count(s => s.studentState == true);
            // Redraws the rows so changed photo states appear even when the bound collection is
            // the same object.
            studentListView.Items.Refresh();
            if (studentListView.SelectedItem == null)
            {
                student = null;
                UpdateHomeTipsText();
            }

            TryShowShortcutGuideIfNeeded();
        }
        /// <summary>
        /// A selected row is required. The camera preview is paused during the confirm dialog and
        /// the capture, and resumed on both the cancel path and the normal path.
        /// </summary>
        private void takePhoto()
        {
            currentIndex = getCurrentList().SelectedIndex;
            if (currentIndex < 0)
            {
                MsgBox.Show("提示，请在右侧学生列表栏，选择要拍照的学生。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else
            {
                videoShow.PausePreview();
                // The existing-photo check uses the current student field, and re-taking a photo
                // needs confirmation.
                if (student != null && student.studentState)
                {
                    MessageBoxResult a = MsgBox.Show("提示，该生照片已存在。是否重新拍照？", "提示", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
                    if (a == MessageBoxResult.Cancel)
                    {
                        videoShow.ResumePreview();
                        return;
                    }
                }

                takePhotoProcess();
                videoShow.ResumePreview();
            }
        }
        /// <summary>
        /// Captures for the current student; on success it marks them photographed, stores the path
        /// and starts the follow-up work, and any exception in these steps ends in a warning box.
        /// </summary>
        public void takePhotoProcess()
        {
            if (student != null)
            {
                // The old photo is hashed before the new one is written, since the capture may
                // overwrite it at the same path; a first photo gives an empty hash.
                string oldPhotoPath = student.studentState && File.Exists(student.photoPath)
                    ? student.photoPath
                    : null;
                string oldPhotoMd5 = crypto.getFileMd5Hash(oldPhotoPath);
                try
                {
                    // The target path is derived from the student and crypto; when
                    // videoShow.takePhoto returns false, nothing in this method changes.
                    string photoAdress = fo.getPictureAdress(student, crypto);
                    if (videoShow.takePhoto(student, photoAdress, fo, crypto))
                    {
                        student.studentState = true;
                        student.photoPath = photoAdress;
                        updatePhotoShow(student, photoAdress, oldPhotoMd5);
                        MarkCurrentDataChanged();
                    }
                }
                catch
                {
                    MsgBox.Show("异常,请检查画面是否正常。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }
        private void updatePhotoShow(Student updatedStudent, string photoAdress, string oldPhotoMd5 = "")
        {
            currentPhotoedStudent = updatedStudent;
            // Resetting the counter and load flag makes showImage load this photo on its next
            // call; showImage stops timer once the counter reaches 1.
            pictrueShowTime = 0;
            _isTimedPhotoPreviewLoaded = false;
            timer.Start();
            if (soundShow != null && soundShow.soundOut != null)
            {
                soundShow.playButtonClickCameraSound();
            }

            //  更新对象状态 & UI 刷新
            Student targetStudent = updatedStudent;
            // State and path are set here too, so the thumbnail is correct even for a student the
            // caller has not updated.
            if (targetStudent != null)
            {
                // 确保对象状态已更新
                targetStudent.studentState = true;
                targetStudent.photoPath = photoAdress;

                // 刷新缩略图显示
                updateThumbnailImageSoruce(targetStudent);
            }

            // Runs only with an authorized sync manager, on a Task that capture does not wait for.
            if (HasAuthorizedMobileSyncManager() && targetStudent != null)
            {
                // 使用局部变量防止闭包捕获异常
                var studentToSync = targetStudent;
                var currentSync = _syncManager;
                var capturedProjectId = projectID;
                Task.Run(async () =>
                {
                    try
                    {
                        // Rechecked inside the task because the project or sync manager may have
                        // changed since capture; on a mismatch the push is dropped.
                        if (!CanUseMobileCollectionForProject(capturedProjectId) || !IsCurrentSyncContext(currentSync, capturedProjectId))
                        {
                            return;
                        }

                        // A first photo sends an empty hash; otherwise the MD5 the caller took of the
                        // old photo before it was overwritten is sent with the push.
                        await currentSync.PushStudentPhoto(studentToSync, oldPhotoMd5 ?? "");
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("后台推送照片失败: " + ex.Message);
                        LogReporter.ReportHandled("SyncService_Exception", "后台推送学生照片时发生未预期异常。", ex);
                    }
                });
            }

            try
            {
                Thread featureExtractionThread = new Thread(() =>
                {
                    return;
                });
                featureExtractionThread.Start();
            }
            catch
            {
                isAIServerOnline = false;
            }

            //  缓存更新（只在首张照片时触发）
            try
            {
                // The preview cache and hash file are rebuilt on the UI thread only when this
                // capture is the first photographed student's picture.
                if (photoAdress == fo.getFirstPhotoedStudentAdress(students.ToList()))
                {
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        fo.clearPreviewCache();
                        try
                        {
                            string hashPath = Path.Combine(
                                AppDomain.CurrentDomain.SetupInformation.ApplicationBase,
                                "photos", new Crypto().getCurrentYear(), "cach", "preview.hash");
                            // The hash text is the photo path plus its last write time in ticks,
                            // like path_<ticks>, so rewriting the same file changes the value.
                            string firstFileTicks = photoAdress + "_" + System.IO.File.GetLastWriteTime(photoAdress).Ticks.ToString();
                            string hashDir = Path.GetDirectoryName(hashPath);
                            if (!System.IO.Directory.Exists(hashDir))
                                System.IO.Directory.CreateDirectory(hashDir);
                            // WriteAllText replaces any earlier hash; failures in this block are
                            // ignored.
                            System.IO.File.WriteAllText(hashPath, firstFileTicks);
                        }
                        catch { }
                    }));
                }
            }
            catch { }

            //  预览图裁切标记更新
            try
            {
                // isHavePreviewCliped is cleared only when this capture is the first photographed
                // student's picture.
                var firstStudentWithPhoto = students?.FirstOrDefault(s => s.studentState);
                if (firstStudentWithPhoto != null && photoAdress == fo.getPictureAdress(firstStudentWithPhoto, crypto))
                {
                    isHavePreviewCliped = false;
                }
            }
            catch { }
        }
        /// <summary>
        /// In guide mode, capture goes to the guide flow; otherwise the camera object is created
        /// and its initialisation started on first use before capturing.
        /// </summary>
        private void onTakePhoto(object sender, RoutedEventArgs e)
        {
            if (GuideRuntime.IsGuideMode)
            {
                TakeGuidePhoto();
                return;
            }

            if (videoShow == null)
            {
                videoShow = new VideoShow(this);
                videoShow.InitUsbCameraAsync();
            }
            takePhoto();
        }
        /// <summary>
        /// Each tick adds 0.1 to pictrueShowTime. While it is below 1, the preview is loaded once
        /// and the added-photo overlay hidden; at 1 or more, the preview is cleared, timer stops
        /// and the space-key tip comes back.
        /// </summary>
        private void showImage(object sender, EventArgs e)
        {
            pictrueShowTime += 0.1;
            if (pictrueShowTime < 1)
            {
                if (!_isTimedPhotoPreviewLoaded && currentPhotoedStudent != null)
                {
                    showImagePreview(currentPhotoedStudent);
                    _isTimedPhotoPreviewLoaded = true;
                }
                AddedPhotoPreview.Visibility = Visibility.Hidden;
            }
            else
            {
                pictrueShowTime = 0;
                _isTimedPhotoPreviewLoaded = false;
                currentPhotoedStudent = null;
                ImagePreview.Source = null;
                PreviewContener.Visibility = Visibility.Hidden;
                timer.Stop();
                Tips.Visibility = Visibility.Visible;
                TipsContent.Text = " 提示：按住【空格键】预览已拍照片，  释放【空格键】返回照片采集器";
            }

        }
        /// <summary>
        /// Forwards each drag step of the crop box to videoShow, creating the camera object on
        /// first use.
        /// </summary>
        private void thumbPhotoBoard_DragDelta(object sender, DragDeltaEventArgs e)
        {
            if (videoShow == null)
            {
                videoShow = new VideoShow(this);
                videoShow.InitUsbCameraAsync();
            }
            videoShow.thumbPhotoBoard_DragDelta(sender, e);
        }

        /// <summary>
        /// Records the crop box's starting margin and size and picks move or resize from where the
        /// mouse grabbed it; a missing camera object or a box with no size yet is ignored.
        /// </summary>
        private void thumbPhotoBoard_DragStarted(object sender, DragStartedEventArgs e)
        {
            if (ThumbPhotoBoard == null) return;
            if (videoShow == null) return;
            if (ThumbPhotoBoard.ActualWidth <= 0 || ThumbPhotoBoard.ActualHeight <= 0) return;

            try
            {
                videoShow.thumbX = ThumbPhotoBoard.Margin.Left;
                videoShow.thumbY = ThumbPhotoBoard.Margin.Top;
                videoShow.thumbWidth = ThumbPhotoBoard.ActualWidth;
                videoShow.thumbHeight = ThumbPhotoBoard.ActualHeight;

                VideoShow.CaptureBoxDragMode dragMode = GetCaptureBoxDragMode(Mouse.GetPosition(ThumbPhotoBoard), ThumbPhotoBoard.ActualWidth, ThumbPhotoBoard.ActualHeight);
                ThumbPhotoBoard.Cursor = GetCursorForCaptureBoxDragMode(dragMode);

                videoShow.BeginThumbPhotoBoardDrag(dragMode, new Rect(videoShow.thumbX, videoShow.thumbY, videoShow.thumbWidth, videoShow.thumbHeight));

                if (dragMode == VideoShow.CaptureBoxDragMode.Move)
                {
                    _isMoveMode = true;
                }
                else
                {
                    _isMoveMode = false;
                    // A resize keeps the starting ratio: a 300 by 400 box gives _lockedRatio 0.75
                    // and portrait mode, and the height check avoids dividing by zero.
                    if (videoShow.thumbHeight > 0)
                    {
                        _lockedRatio = videoShow.thumbWidth / videoShow.thumbHeight;
                        _isPortraitMode = videoShow.thumbHeight > videoShow.thumbWidth;
                    }
                }
            }
            catch {}
        }
        /// <summary>
        /// Shows a small thumbnail of the student's photo, or the first character of the name when
        /// there is no photo, the file is missing or loading fails.
        /// </summary>
        public void updateThumbnailImageSoruce(Student student)
        {
            if (student == null)
            {
                return;
            }

            if (student.studentState)
            {
                // 【已拍照】：加载真实照片
                try
                {
                    // In guide mode an existing stored photoPath is used as it is; otherwise the
                    // address is derived the same way as at capture.
                    string incomingAdress = GuideRuntime.IsGuideMode && !string.IsNullOrWhiteSpace(student.photoPath) && File.Exists(student.photoPath)
                        ? student.photoPath
                        : fo.getPictureAdress(student, crypto);

                    if (File.Exists(incomingAdress))
                    {
                        BitmapImage bit = new BitmapImage();
                        bit.BeginInit();
                        // OnLoad reads the file completely during EndInit, so the file is not left
                        // open when the next capture overwrites it.
                        bit.CacheOption = BitmapCacheOption.OnLoad;
                        bit.CreateOptions = BitmapCreateOptions.IgnoreImageCache; // 防止显示旧缓存
                        bit.UriSource = new Uri(incomingAdress, UriKind.Absolute);
                        bit.DecodePixelWidth = 240; //  优化 1：只解码 240px 宽，内存占用极小
                        bit.EndInit();
                        bit.Freeze(); //  优化 2：冻结跨线程对象

                        IconPreview.Source = bit;
                        IconPreview.Visibility = Visibility.Visible;
                        PreviewSurnameText.Visibility = Visibility.Collapsed; // 确保隐藏文字
                    }
                    else
                    {
                        // 找不到文件，降级显示姓氏
                        ShowSurnameText(student);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("加载缩略图失败: " + ex.Message);
                    ShowSurnameText(student);
                }
            }
            else
            {
                // 【未拍照】：显示姓氏文字
                ShowSurnameText(student);
            }
        }
        private void ShowSurnameText(Student student)
        {
            // 清空图片
            IconPreview.Source = null;
            IconPreview.Visibility = Visibility.Collapsed;

            // 获取姓氏逻辑
            string surname = "";
            if (!string.IsNullOrEmpty(student.studentName))
            {
                    // Takes the first UTF-16 unit of the name as the displayed surname; a null or
                    // empty name shows ?.
                    surname = student.studentName.Substring(0, 1);
            }
            else
            {
                surname = "?"; // 缺省值
            }

            PreviewSurnameText.Text = surname;
            PreviewSurnameText.Visibility = Visibility.Visible;
        }
        /// <summary>
        /// Decodes the photo at 1.5 times the container's longer side; for example, a 400 by 500
        /// container decodes to 750 pixels high, and setImagePraviewSize then fits it.
        /// </summary>
        public void showImagePreview(Student student)
        {
            if (student != null && student.studentState)
            {
                string photoAdress = fo.getPictureAdress(student, crypto);
                if (!File.Exists(photoAdress))
                {
                    return;
                }

                try
                {
                    BitmapImage bmp = new BitmapImage();
                    bmp.BeginInit();
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                    bmp.UriSource = new Uri(photoAdress, UriKind.Absolute);
                    if (ImagePreviewContener.Width >= ImagePreviewContener.Height)
                    {
                        bmp.DecodePixelWidth = Math.Max(1, (int)(ImagePreviewContener.Width * 1.5));
                    }
                    else
                    {
                        bmp.DecodePixelHeight = Math.Max(1, (int)(ImagePreviewContener.Height * 1.5));
                    }

                    bmp.EndInit();
                    bmp.Freeze();

                    ImagePreview.Source = bmp;
                    setImagePraviewSize(bmp.PixelWidth, bmp.PixelHeight);
                    PreviewContener.Visibility = Visibility.Visible;
                    SideBarTools.Visibility = Visibility.Hidden;
                    TipsContent.Text = "【班级】" + student.className + "， 【姓名】" + student.studentName + "， 【照片名称】" + student.DisplayNameMain;
                    Tips.Visibility = Visibility.Visible;
                    TipsContent.TextAlignment = TextAlignment.Left;
                }
                catch (Exception exception)
                {
                    Console.WriteLine("加载预览出错: " + exception.Message);
                }

                // The info panel is filled even if the bitmap failed to load; a visible 404 notice
                // is hidden and ignore404 is set.
                setImagePreviewInfo(student);
                if (Error_404.Visibility == Visibility.Visible)
                {
                    Error_404.Visibility = Visibility.Hidden;
                    ThumbPhotoBoard.Visibility = Visibility.Visible;
                    ignore404 = true;
                }
            }
        }

        /// <summary>
        /// Fills the info panel from the student and config, and strips the configured suffix from
        /// the display name; for example, 001_a with suffix _a shows 001.
        /// </summary>
        private void setImagePreviewInfo(Student student)
        {
            PreviewClassName.Text = student.className;
            PreviewName.Text = student.studentName;
            string displayPhotoName = student.DisplayNameMain;
            string currentSuffix = fo.getPhotoSuffix();
            if (!string.IsNullOrEmpty(currentSuffix) && displayPhotoName.EndsWith(currentSuffix))
            {
                displayPhotoName = displayPhotoName.Substring(0, displayPhotoName.Length - currentSuffix.Length);
            }

            PreviewPhotoName1.Text = displayPhotoName;
            PreviewPhotoResolution.Text = fo.getImageResolutionSetFromConfigfile().ToString();
            PreviewPhotoMaxSize.Text = getPhotoMaxCompressSizeTextInfo();
            // SizeUnit 0 shows whole pixel sizes; any other value shows millimetres with two
            // decimals. currentWidth and currentHeight must parse as numbers, or double.Parse
            // throws.
            if (fo.getDataFromConfig("SizeUnit") == "0")
            {
                PreviewPhotoWidthHeight.Text = double.Parse(fo.getDataFromConfig("currentWidth")).ToString() + " * " + double.Parse(fo.getDataFromConfig("currentHeight")).ToString() + " 像素";
            }
            else
            {
                PreviewPhotoWidthHeight.Text = double.Parse(fo.getDataFromConfig("currentWidth")).ToString("#0.00") + " * " + double.Parse(fo.getDataFromConfig("currentHeight")).ToString("#0.00") + " 毫米";
            }
        }

        public void setImagePraviewSize(System.Drawing.Bitmap bitmap)
        {
            setImagePraviewSize(bitmap.Width, bitmap.Height);
        }

        /// <summary>
        /// Fits the image to 80 percent of the container along its longer side and centres it. A
        /// 600 by 800 image in a 500 by 500 container gets height 400, width 300, and margins of
        /// 100 and 50.
        /// </summary>
        public void setImagePraviewSize(double width, double height)
        {
            double ratio = width / height;
            if (width > height)
            {
                width = ImagePreviewContener.Width * 0.8;
                height = width / ratio;
            }
            else
            {
                height = ImagePreviewContener.Height * 0.8;
                width = height * ratio;
            }

            ImagePreview.Width = width;
            ImagePreview.Height = height;
            double marginX = (ImagePreviewContener.Width - width) / 2;
            double marginY = (ImagePreviewContener.Height - height) / 2;
            ImagePreview.Margin = new Thickness(marginX, marginY, marginX, marginY);
        }
        /// <summary>
        /// Builds a JSON file from the students and sends it. isFromOrder uses sendJsontoServer and
        /// skips the consent check; otherwise sendJsontoStoreServer runs only with consent. crypto
        /// must be a Crypto for the casts, and a null or empty list returns true without sending.
        /// </summary>
        public bool uploadJsonFile(object crypto, ObservableCollection<Student> students, bool isFromOrder = false)
        {
            bool isOK = false;

            if (!isFromOrder && !HasAiNetworkConsent())
            {
                return false;
            }

            try
            {
                // If reading the OS name fails, os keeps its previous value for the JSON.
                os = new Microsoft.VisualBasic.Devices.ComputerInfo().OSFullName;
            }
            catch { }

            if (students != null && students.ToList().Count > 0)
            {
                string jsonStr = fo.getJsonString(students.ToList(), (Crypto)crypto, licenseManager.GetDisplayInfo(ProfileInfoType.IdentityName), os);
                string jsonFilePath = fo.getJsonFilePath(jsonStr, (Crypto)crypto, students.ToList());
                netWork = new NetWork(this, (Crypto)crypto);
                if (isFromOrder)
                {
                    isOK = netWork.sendJsontoServer(jsonFilePath);
                }
                else
                {
                    isOK = netWork.sendJsontoStoreServer(jsonFilePath);
                }

                return isOK;
            }

            return true;
        }
        /// <summary>
        /// Nothing runs while the shortcut guide is shown, and list shortcuts stop while a TextBox
        /// has focus, so typing in the search box is not taken as commands.
        /// </summary>
        private void Shortcut(object sender, KeyEventArgs e)
        {
            if (ShortcutGuideOverlay.Visibility == Visibility.Visible)
            {
                return;
            }

            if (GuideRuntime.IsGuideMode && TryHandleGuideDiagnosticShortcut(e))
            {
                return;
            }

#if DEBUG
            if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control &&
                (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift &&
                e.Key == Key.P)
            {
                RequestConflictResolutionAsync("预览学生", "LOCAL123456", "SERVER654321");
                e.Handled = true;
                return;
            }
#endif

            if (!CanUseHomeListShortcuts())
            {
                return;
            }

            if (Keyboard.FocusedElement is TextBox)
            {
                return;
            }

            // Up and Down move the selection by one, except while the class drop-down is open and
            // owns those keys.
            if (e.Key == Key.Up || e.Key == Key.Down)
            {
                if (ClassFilterBox != null && ClassFilterBox.IsDropDownOpen)
                {
                    return;
                }

                int delta = e.Key == Key.Down ? 1 : -1;
                FocusStudentListIfNeeded();
                MoveStudentSelection(delta);
                e.Handled = true;
                return;
            }

            // Enter captures the current student, creating the camera object on first use.
            if (e.Key == Key.Return)
            {
                if (videoShow == null)
                {
                    videoShow = new VideoShow(this);
                    videoShow.InitUsbCameraAsync();
                }

                takePhoto();
                e.Handled = true;
                return;
            }

            // Space opens the stored photo preview for a photographed student unless it is already
            // showing, and hides the capture controls; the key is marked handled even when nothing
            // is shown.
            if (e.Key == Key.Space && student != null)
            {
                if (videoShow == null)
                {
                    videoShow = new VideoShow(this);
                    videoShow.InitUsbCameraAsync();
                }

                try
                {
                    if (student.studentState && PreviewContener.Visibility != Visibility.Visible)
                    {
                        showImagePreview(student);
                        IconClosePreview.Visibility = Visibility.Visible;
                        takePhotoContent.Visibility = Visibility.Hidden;
                        SideBarTools.Visibility = Visibility.Hidden;
                    }
                }
                catch { }

                e.Handled = true;
            }
        }
    }
}
