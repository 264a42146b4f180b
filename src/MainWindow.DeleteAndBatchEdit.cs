/*
 * Deletes student photos and records at three scopes (one student, the class picked in the class
 * filter, or the whole project), and round-trips an Excel template for batch-editing student
 * details. Each delete follows the same order: gather the targets and their photo paths on the UI
 * thread, delete the files and rewrite the project spreadsheet, clear the AI preview state if its
 * source file was deleted, refresh the list and mark the data changed, and then mirror the change
 * through the sync manager when one is authorized. The batch-edit import validates the chosen file
 * against a snapshot of the students on a background task. It then applies the matched rows by
 * normalized UUID, saves, refreshes and resyncs. The methods share and replace window state:
 * students, projectID, currentClassFilter, firstPhotoAdress and the preview flags.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Ookii.Dialogs.Wpf;
using QRCoder;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Speech.Synthesis;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;



namespace RALNERA
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Clears the AI preview state only when firstPhotoAdress equals one of the deleted paths,
        /// ignoring case; blank entries are skipped. It does nothing when there is no preview path
        /// or the list is null. Example: with preview "D:\A\1.JPG", a deleted path "d:\a\1.jpg"
        /// matches and resets the state, while "D:\A\2.jpg" leaves it alone.
        /// </summary>
        private void ResetAiPreviewIfDeletedPaths(IEnumerable<string> deletedPaths)
        {
            if (string.IsNullOrWhiteSpace(firstPhotoAdress) || deletedPaths == null)
            {
                return;
            }

            bool shouldReset = deletedPaths.Any(path =>
                !string.IsNullOrWhiteSpace(path) &&
                string.Equals(path, firstPhotoAdress, StringComparison.OrdinalIgnoreCase));
            if (!shouldReset)
            {
                return;
            }

            try
            {
                // All three fields are cleared together, so a later preview read finds neither a
                // running flag nor a clipped result that points at the removed file.
                isAiPreviewRuning = false;
                isHavePreviewCliped = false;
                firstPhotoAdress = "";
            }
            catch
            {
                // 删除收尾阶段不因为预览状态复位失败而中断主流程。
            }
        }

        /// <summary>
        /// Removes every student in the current class filter, both their records and their photo
        /// files. The project spreadsheet is rewritten with only the students that remain.
        /// </summary>
        private async Task DeleteCurrentClassDataAndPhotosAsync()
        {
            List<Student> targetStudents = GetStudentsInCurrentClass();
            if (targetStudents.Count == 0)
            {
                MsgBox.Show("当前班级没有学生可删除。", "提示", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }

            // projectID is copied before the background task, so the save goes to the project that
            // was current when the delete started.
            string currentProjectId = projectID;
            // Membership is tested by UUID. Any other student that shares a UUID with a target is
            // therefore also left out of remainingStudents.
            HashSet<string> targetStudentUuids = new HashSet<string>(
                targetStudents.Select(s => s.UUID));
            // The paths are gathered with the window's crypto before any file is removed, so they
            // can be compared with the preview address after the deletion.
            List<string> deletedPhotoPaths = CollectStudentPhotoPaths(targetStudents, crypto);

            List<Student> remainingStudents = students
                .Where(s => !targetStudentUuids.Contains(s.UUID))
                .ToList();

            Loading.Visibility = Visibility.Visible;
            try
            {
                await Task.Run(() =>
                {
                    // The background work builds its own Crypto instead of using the window's
                    // instance from another thread.
                    Crypto backgroundCrypto = new Crypto();
                    foreach (Student item in targetStudents)
                    {
                        // Photo files are deleted only for students whose studentState says they
                        // have been photographed.
                        if (item.studentState)
                        {
                            fo.deleteStudentPhoto(item, backgroundCrypto);
                        }
                    }

                    // The remaining students get studentID renumbered by position. Example: after
                    // 3 of 8 students are removed, the other 5 get "0" to "4" in their existing
                    // order.
                    for (int i = 0; i < remainingStudents.Count; i++)
                    {
                        remainingStudents[i].studentID = i.ToString();
                    }

                    // This save uses the overload that takes the captured project ID rather than
                    // the window.
                    new DoExcel().saveAllStudentData(
                        new ObservableCollection<Student>(remainingStudents),
                        currentProjectId);
                });

                // This code runs back on the UI thread after the await, so it can touch window
                // state and controls.
                ResetAiPreviewIfDeletedPaths(deletedPhotoPaths);

                // The selection is checked against the removed students before the list source is
                // replaced with the remaining ones.
                ClearCurrentSelectionIfNeeded(targetStudents);
                students = new ObservableCollection<Student>(remainingStudents);
                studentListView.ItemsSource = students;
                updateSourceList();
                MarkCurrentDataChanged();

                // Server deletes run only after the local delete and save have finished, one
                // awaited call per student. If a call throws, the later deletions and the
                // completion message are skipped, but the finally block still hides the overlay.
                SyncManager syncManager = GetAuthorizedMobileSyncManager();
                if (syncManager != null)
                {
                    foreach (Student item in targetStudents)
                    {
                        await syncManager.DeleteStudent(item);
                    }
                }

                MsgBox.Show("本班学生和照片已删除。", "完成", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
            finally
            {
                Loading.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Deletes the photo files of the students in the current class who have photos, and keeps
        /// their records. It returns early when the class is empty or has no photos.
        /// </summary>
        private async Task DeleteCurrentClassPhotosAsync()
        {
            List<Student> targetStudents = GetStudentsInCurrentClass();
            if (targetStudents.Count == 0)
            {
                MsgBox.Show("当前班级没有学生。", "提示", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }

            List<Student> photoStudents = GetStudentsWithPhotos(targetStudents);
            if (photoStudents.Count == 0)
            {
                MsgBox.Show("当前班级没有照片可删除。", "提示", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }

            string currentProjectId = projectID;
            List<string> deletedPhotoPaths = CollectStudentPhotoPaths(photoStudents, crypto);
            // studentState is cleared on the UI thread before the snapshot is built, so the
            // spreadsheet written below already records these students as unphotographed.
            foreach (Student item in photoStudents)
            {
                item.studentState = false;
            }

            // The snapshot holds the whole project, not only this class, in a separate list. The
            // background save therefore does not enumerate the live collection the UI is bound to.
            ObservableCollection<Student> excelStudentsSnapshot =
                new ObservableCollection<Student>(students.ToList());

            Loading.Visibility = Visibility.Visible;
            try
            {
                await Task.Run(() =>
                {
                    Crypto backgroundCrypto = new Crypto();
                    foreach (Student item in photoStudents)
                    {
                        fo.deleteStudentPhoto(item, backgroundCrypto);
                    }

                    new DoExcel().saveAllStudentData(excelStudentsSnapshot, currentProjectId);
                });

                ResetAiPreviewIfDeletedPaths(deletedPhotoPaths);

                updateSourceList();
                MarkCurrentDataChanged();

                SyncManager syncManager = GetAuthorizedMobileSyncManager();
                if (syncManager != null)
                {
                    foreach (Student item in photoStudents)
                    {
                        // Only the server photo is cleared for each student whose photo was
                        // removed. The records stay, unlike in the whole-class delete.
                        await syncManager.ClearServerPhoto(item);
                    }
                }

                MsgBox.Show("本班照片已删除。", "完成", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
            finally
            {
                Loading.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Deletes every photo in the project and keeps all the records. This path does its file
        /// work on the UI thread through delStudentPhoto, which checks the preview path for each
        /// student itself, so no separate preview reset follows.
        /// </summary>
        private async Task DeleteAllProjectPhotosAsync()
        {
            List<Student> photoStudents = GetStudentsWithPhotos(students);
            if (photoStudents.Count == 0)
            {
                MsgBox.Show("当前项目没有照片可删除。", "提示", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }

            Loading.Visibility = Visibility.Visible;
            try
            {
                foreach (Student item in photoStudents)
                {
                    item.studentState = false;
                    delStudentPhoto(item, crypto);
                }

                // This save passes the window instead of a project ID, and it writes the live
                // students collection.
                new DoExcel().saveAllStudentData(students, this);
                updateSourceList();
                MarkCurrentDataChanged();

                SyncManager syncManager = GetAuthorizedMobileSyncManager();
                if (syncManager != null)
                {
                    foreach (Student item in photoStudents)
                    {
                        await syncManager.ClearServerPhoto(item);
                    }
                }

                MsgBox.Show("全部照片已删除。", "完成", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
            finally
            {
                Loading.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Resets the whole project: it clears the cloud copy, deletes every photo, empties the
        /// list, clears the recovery metadata and issues a new project ID. Unlike the other scopes,
        /// it has no early return when the project is empty.
        /// </summary>
        private async Task DeleteAllProjectDataAndPhotosAsync()
        {
            Loading.Visibility = Visibility.Visible;
            Crypto tempCrypto = new Crypto();

            Task deleteTask = Task.Run(async () =>
            {
                // A failure to clear the cloud project is swallowed, so the local photo deletion
                // and the reset still go ahead.
                SyncManager syncManager = GetAuthorizedMobileSyncManager();
                if (syncManager != null)
                {
                    try
                    {
                        await syncManager.ClearCloudProjectData();
                    }
                    catch
                    {
                    }
                }

                // The loop works on a copy, so it does not enumerate the bound collection
                // directly.
                List<Student> studentsSnapshot = students.ToList();
                foreach (var s in studentsSnapshot)
                {
                    fo.deleteStudentPhoto(s, tempCrypto);
                    // Each per-student server delete also requires
                    // CanUseMobileCollectionForProject for projectID. At this point projectID is
                    // still the old ID, because the new one is created only after the task ends.
                    if (syncManager != null && CanUseMobileCollectionForProject(projectID))
                    {
                        await syncManager.DeleteStudent(s);
                    }
                }
            });
            try
            {
                await deleteTask;
            }
            catch
            {
                // The failure is raised again once the window has been reset below.
            }

            // The preview is reset without checking any paths, because every photo in the project
            // has just been deleted.
            isAiPreviewRuning = false;
            isHavePreviewCliped = false;
            firstPhotoAdress = "";

            Loading.Visibility = Visibility.Hidden;

            // The window goes back to its empty-project layout: the import hint and QR code are
            // shown and the student list is hidden.
            AboutImportExcel.Visibility = Visibility.Visible;
            AdQrcode.Visibility = Visibility.Visible;
            studentListView.Visibility = Visibility.Hidden;
            students = new ObservableCollection<Student>();
            studentListView.ItemsSource = students;
            havePhotoedStudentNumbers = 0;
            // Both kinds of recovery metadata are cleared, and the recovery flags are reset below,
            // so the emptied project is not treated as a recovery source.
            ClearRecoveryBatchMetadata(true);
            ClearSessionRecoveryMetadata(true);

            // The new ID is created only after all file and cloud calls have used the old one. The
            // phone QR code is then shown for the new ID.
            projectID = crypto.createProjectID();
            ShowPhoneQrCode(projectID);
            isRecovery = false;
            _currentRecoverySourcePath = "";
            _isAutoSessionRecovery = false;

            ButtonImportData.IsEnabled = true;
            // The class combo box and the list view are rebuilt from the now empty collection.
            PopulateClassComboBox();
            RefreshListView();
            MarkCurrentDataChanged();
            await deleteTask;
            MsgBox.Show("当前项目全部学生和照片已删除。", "完成", MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }


        /// <summary>
        /// Handler for a list-row button. The row's DataContext is the student. It acts only when
        /// that student has a photo and the dialog returns the boolean true; cancelling, or any
        /// other result, does nothing.
        /// </summary>
        private async void clearStudentPhoto(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;
            if (button == null)
            {
                return;
            }

            Student student = button.DataContext as Student;
            if (student == null)
            {
                return;
            }

            if (student.studentState)
            {
                List<MsgButton> btns = new List<MsgButton> {
                    new MsgButton("取消", false),
                    new MsgButton("确认删除", true, BtnStyle.Danger)
                };
                object result = MsgBox.ShowCustom(
                    $"确定要删除【{student.studentName}】的照片吗？ 不可恢复！",
                    "删除该生照片",
                    MsgIcon.Warning,
                    btns);

                if (result is bool boolResult && boolResult)
                {
                    if (File.Exists(student.photoPath))
                    {
                        string imgMD5 = crypto.getFileMd5Hash(student.photoPath);
                    }

                    // The state is cleared before the file is deleted and the list refreshed, so
                    // the row no longer shows a photo.
                    student.studentState = false;
                    delStudentPhoto(student, crypto);
                    updateSourceList();

                    // The server copy is cleared only after the local delete has run.
                    SyncManager syncManager = GetAuthorizedMobileSyncManager();
                    if (syncManager != null)
                    {
                        await syncManager.ClearServerPhoto(student);
                    }
                }
            }
        }


       
        /// <summary>
        /// Works out the student's current and backup photo paths, deletes the photo, and then
        /// clears the preview state if either path was the previewed file. The comparison ignores
        /// case, so paths that differ only in letter case still count as a match.
        /// </summary>
        private void delStudentPhoto(Student student, Crypto crypto)
        {
            string currentPhotoPath = fo.getPictureAdress(student, crypto);
            string backupPhotoPath = fo.getBakPictureAdress(student, crypto);
            fo.deleteStudentPhoto(student, crypto);

            // Without a preview address there is nothing to invalidate, so only the file deletion
            // happens.
            if (string.IsNullOrEmpty(firstPhotoAdress))
            {
                return;
            }

            bool matchesPreviewPath = false;
            if (string.Equals(currentPhotoPath, firstPhotoAdress, StringComparison.OrdinalIgnoreCase))
            {
                matchesPreviewPath = true;
            }

            if (string.Equals(backupPhotoPath, firstPhotoAdress, StringComparison.OrdinalIgnoreCase))
            {
                matchesPreviewPath = true;
            }

            if (matchesPreviewPath)
            {
                try
                {
                    // 预览路径不是“路径不存在”，而是“当前预览图已失效”。
                    // 这里统一清空，确保后续重拍/预览读取不会再触碰已删除文件。
                    isAiPreviewRuning = false;
                    isHavePreviewCliped = false;
                    firstPhotoAdress = "";
                }
                catch
                {
                    // 预览状态清理失败时，不应影响删除本身的结果返回。
                }
            }
        }

        /// <summary>
        /// True when the class filter is not blank and, after trimming and ignoring case, is not
        /// "全部班级". Example: " 三年级1班 " gives true and " 全部班级 " gives false.
        /// </summary>
        private bool HasSpecificClassFilter()
        {
            return !string.IsNullOrWhiteSpace(currentClassFilter)
                && !string.Equals(currentClassFilter.Trim(), "全部班级", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Shows the current-class export button, labelled with the class name, only when a
        /// specific class is filtered; otherwise it collapses the button and restores the default
        /// label. It returns without change when the button field is null.
        /// </summary>
        private void UpdateBatchUpdateCurrentClassButton()
        {
            if (BatchUpdateCurrentClassButton == null)
            {
                return;
            }

            if (HasSpecificClassFilter())
            {
                string selectedClassName = currentClassFilter.Trim();
                BatchUpdateCurrentClassButton.Visibility = Visibility.Visible;
                BatchUpdateCurrentClassButton.ToolTip = $"导出【{selectedClassName}】批量修改专用模板";
                if (BatchUpdateCurrentClassButtonText != null)
                {
                    BatchUpdateCurrentClassButtonText.Text = $"导出{selectedClassName}专用模板";
                }
            }
            else
            {
                BatchUpdateCurrentClassButton.Visibility = Visibility.Collapsed;
                BatchUpdateCurrentClassButton.ToolTip = null;
                if (BatchUpdateCurrentClassButtonText != null)
                {
                    BatchUpdateCurrentClassButtonText.Text = "导出班级专用模板";
                }
            }
        }

        /// <summary>
        /// Opens the batch-edit overlay. It needs at least one student and a project ID, because
        /// the exported template is built for the current project ID.
        /// </summary>
        private void onBatchUpdateStudentsClick(object sender, RoutedEventArgs e)
        {
            if (students == null || students.Count == 0)
            {
                MsgBox.Show("请先导入学生信息后再批量修改。", "提示", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }

            if (string.IsNullOrWhiteSpace(projectID))
            {
                MsgBox.Show("当前项目ID为空，不能生成批量修改专用模板。请先保存或重新导入当前项目。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The current-class button is refreshed each time the overlay opens, so it reflects
            // the filter in force at that moment.
            UpdateBatchUpdateCurrentClassButton();
            if (BatchUpdateTemplateStatus != null)
            {
                BatchUpdateTemplateStatus.Text = "";
            }

            BatchUpdateOverlay.Visibility = Visibility.Visible;
            // The blur radius of 15 is undone by closeBatchUpdateOverlay, which sets it back to 0.
            MainBlurEffect.Radius = 15;
            if (GuideRuntime.IsGuideMode)
            {
                SetGuideAutomationState("Ready:BatchUpdateDialog;Scenario=" + GuideRuntime.ScenarioId);
            }
            
        }

        private void onCancelBatchUpdate(object sender, RoutedEventArgs e)
        {
            closeBatchUpdateOverlay();
        }

        private async void onExportBatchUpdateTemplateAll(object sender, RoutedEventArgs e)
        {
            await ExportBatchUpdateTemplateAsync(false);
        }

        private async void onExportBatchUpdateTemplateCurrentClass(object sender, RoutedEventArgs e)
        {
            await ExportBatchUpdateTemplateAsync(true);
        }

        /// <summary>
        /// Exports a batch-edit template for either the current class or all students. In guide
        /// mode the save path is resolved without a dialog, and the success is reported as an
        /// automation state instead of a message box.
        /// </summary>
        private async Task ExportBatchUpdateTemplateAsync(bool currentClassOnly)
        {
            if (students == null || students.Count == 0)
            {
                MsgBox.Show("当前项目没有学生数据。", "提示", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }

            if (string.IsNullOrWhiteSpace(projectID))
            {
                MsgBox.Show("当前项目ID为空，不能生成批量修改专用模板。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            List<Student> templateStudents;
            string templateScopeName;
            if (currentClassOnly)
            {
                // A current-class export needs a concrete class. Both a blank filter and the
                // all-classes entry are refused.
                if (string.IsNullOrWhiteSpace(currentClassFilter) || currentClassFilter == "全部班级")
                {
                    MsgBox.Show("请先在班级筛选中选择一个具体班级。", "提示", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    return;
                }

                templateStudents = GetStudentsInCurrentClass();
                templateScopeName = currentClassFilter;
            }
            else
            {
                // Null entries are dropped, so the template covers only real students.
                templateStudents = students.Where(s => s != null).ToList();
                templateScopeName = "全部学生";
            }

            if (templateStudents.Count == 0)
            {
                MsgBox.Show("当前范围没有可导出的学生。", "提示", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }

            string safeProjectId = BuildSafeFileNamePart(projectID);
            string safeScopeName = BuildSafeFileNamePart(templateScopeName);
            // Example: projectID "P01" with scope "3/1" gives "P01_3_1_批量修改专用模板_" followed by the
            // local yyyyMMdd_HHmm stamp and ".xlsx". The "/" becomes "_" through
            // BuildSafeFileNamePart.
            string defaultFileName = $"{safeProjectId}_{safeScopeName}_批量修改专用模板_{DateTime.Now:yyyyMMdd_HHmm}.xlsx";

            string targetPath;
            if (GuideRuntime.IsGuideMode)
            {
                targetPath = GuideRuntime.ResolveGuideSaveFile("batch-update-template", defaultFileName);
            }
            else
            {
                SaveFileDialog sfd = new SaveFileDialog
                {
                    Filter = "Excel 文件 (*.xlsx)|*.xlsx",
                    DefaultExt = ".xlsx",
                    FileName = defaultFileName,
                    Title = "保存批量修改专用模板",
                    InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
                };

                // Cancelling the dialog returns before any work is done, and the overlay stays
                // open.
                if (sfd.ShowDialog() != true)
                {
                    return;
                }

                targetPath = sfd.FileName;
            }

            try
            {
                Loading.Visibility = Visibility.Visible;
                // The export runs on a background task. projectID is read when the task runs, and
                // the Student objects in the list are the same ones the UI shows.
                await Task.Run(() =>
                {
                    new DoExcel().exportBatchUpdateTemplate(templateStudents, targetPath, projectID);
                });

                if (BatchUpdateTemplateStatus != null)
                {
                    BatchUpdateTemplateStatus.Text = $"已生成专用模板：{targetPath}";
                }

                if (GuideRuntime.IsGuideMode)
                {
                    SetGuideAutomationState("Ready:BatchUpdateTemplateExported;Path=" + targetPath);
                }
                else
                {
                    MsgBox.Show(
                        "批量修改专用模板已生成。\n\n" +
                        "它不是普通导入数据模板。请只修改学生信息列，保留工作表名称和UUID列不变。",
                        "完成",
                        MessageBoxButton.OK,
                        MessageBoxImage.Asterisk);
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and shown. The overlay stays open, so the user can try
                // again.
                LogReporter.ReportHandled(
                    "BatchUpdateTemplate_Exception",
                    "生成批量修改专用模板时发生未预期异常。",
                    ex);
                MsgBox.Show("生成批量修改专用模板失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                Loading.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Imports an edited batch-edit template. It validates the whole file first and changes
        /// nothing unless validation succeeds. It then overwrites the matched students' fields,
        /// saves the project, refreshes the views and syncs all students.
        /// </summary>
        private async void onImportBatchUpdateTemplate(object sender, RoutedEventArgs e)
        {
            if (students == null || students.Count == 0)
            {
                MsgBox.Show("当前项目没有学生数据。", "提示", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }

            if (string.IsNullOrWhiteSpace(projectID))
            {
                MsgBox.Show("当前项目ID为空，不能执行批量修改。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            OpenFileDialog ofd = new OpenFileDialog
            {
                Filter = "Excel 文件 (*.xls;*.xlsx)|*.xls;*.xlsx",
                Title = "选择已修改的批量修改专用模板",
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
            };

            // The guide file is resolved on every call but used only in guide mode, where it must
            // exist.
            string guideFilePath = GuideRuntime.ResolveGuideOpenFile("batch-update");
            if (GuideRuntime.IsGuideMode)
            {
                if (string.IsNullOrWhiteSpace(guideFilePath) || !System.IO.File.Exists(guideFilePath))
                {
                    MsgBox.Show("Guide batch update file is not ready: " + guideFilePath, "Guide Mode", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    return;
                }
            }
            else if (ofd.ShowDialog() != true)
            {
                return;
            }

            // Guide mode skips the confirmation by treating the answer as Yes.
            MessageBoxResult confirm = GuideRuntime.IsGuideMode
                ? MessageBoxResult.Yes
                : MsgBox.Show(
                "请确认选择的是从本窗口导出的批量修改专用模板，不是普通导入数据模板。\n\n" +
                "软件将根据UUID覆盖当前项目中对应学生的信息字段；不会新增、删除学生，" +
                "也不会改变已有照片和UUID的关联。\n是否继续？",
                "确认批量修改",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (confirm != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                Loading.Visibility = Visibility.Visible;
                string filePath = GuideRuntime.IsGuideMode ? guideFilePath : ofd.FileName;
                // Validation receives a null-free copy of the list and a fresh FileOperate, so the
                // background task does not use the bound collection or the window's fo.
                List<Student> snapshot = students.Where(s => s != null).ToList();
                BatchStudentUpdateResult validation = await Task.Run(() =>
                {
                    BatchStudentUpdateService service = new BatchStudentUpdateService();
                    return service.ValidateFile(filePath, projectID, snapshot, new FileOperate());
                });

                // A null or failed result aborts before any student is touched. The error text
                // comes from BuildBatchUpdateErrorMessage.
                if (validation == null || !validation.IsSuccess)
                {
                    MsgBox.Show(
                        BuildBatchUpdateErrorMessage(validation),
                        "批量修改未执行",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // Updates are applied on the UI thread. The save then runs on a background task
                // over the whole collection. A failed save only warns, because the in-memory
                // changes are kept.
                int appliedCount = ApplyBatchStudentUpdates(validation.Updates);
                bool saved = await Task.Run(() => new DoExcel().saveAllStudentData(students, this));
                if (!saved)
                {
                    MsgBox.Show(
                        "学生信息已更新到当前界面，但保存项目文件失败。请立即手动保存项目。",
                        "保存失败",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }

                PopulateClassComboBox();
                RefreshListView();
                studentListView.Items.Refresh();
                // The photographed count is recomputed, because applying the updates re-reads each
                // matched student's photo state.
                havePhotoedStudentNumbers = students.Count(s => s.studentState);
                // student here is the window's current student, not a local variable. Its tips
                // text and thumbnail are refreshed because its fields may have changed.
                if (student != null)
                {
                    UpdateHomeTipsText();
                    updateThumbnailImageSoruce(student);
                }

                MarkCurrentDataChanged();
                // Syncing is skipped in guide mode. Otherwise the sync manager receives a copy of
                // the full student list.
                SyncManager syncManager = GuideRuntime.IsGuideMode ? null : GetAuthorizedMobileSyncManager();
                if (syncManager != null)
                {
                    await syncManager.SyncAllSmartAsync(students.ToList());
                }

                // The overlay closes only on success. After a validation failure or an exception
                // it stays open.
                closeBatchUpdateOverlay();
                if (GuideRuntime.IsGuideMode)
                {
                    SetGuideAutomationState("Ready:BatchUpdateImported;Count=" + appliedCount.ToString());
                }
                else
                {
                    MsgBox.Show($"批量修改完成，成功更新 {appliedCount} 名学生。", "完成", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }
            }
            catch (Exception ex)
            {
                LogReporter.ReportHandled(
                    "BatchUpdateImport_Exception",
                    "导入批量修改专用模板时发生未预期异常。",
                    ex);
                MsgBox.Show("批量修改失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                Loading.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Overwrites the info fields of each current student whose normalized UUID matches an
        /// update, and returns how many updates were applied. Students with a blank UUID are never
        /// matched, and updates for unknown UUIDs are skipped. If two updates share a UUID, the
        /// later one wins and both are counted. ToDictionary throws when two current students
        /// normalize to the same UUID; the caller's catch then reports the failure.
        /// </summary>
        private int ApplyBatchStudentUpdates(IEnumerable<BatchStudentUpdateItem> updates)
        {
            if (updates == null || students == null)
            {
                return 0;
            }

            Dictionary<string, Student> currentStudents = students
                .Where(s => s != null && !string.IsNullOrWhiteSpace(s.UUID))
                .ToDictionary(s => NormalizeStudentUuid(s.UUID), StringComparer.OrdinalIgnoreCase);
            int appliedCount = 0;

            foreach (BatchStudentUpdateItem update in updates)
            {
                if (update == null)
                {
                    continue;
                }

                string normalizedUuid = NormalizeStudentUuid(update.UUID);
                if (!currentStudents.TryGetValue(normalizedUuid, out Student student))
                {
                    continue;
                }

                student.className = update.ClassName;
                student.studentName = update.StudentName;
                student.photoName = update.PhotoName;
                student.photoName2 = update.PhotoName2;
                student.schoolID = update.SchoolID;
                student.classID = update.ClassID;
                // The path and photo state are worked out again from the updated student, so they
                // match the file that the new fields resolve to.
                student.photoPath = fo.getPictureAdress(student, crypto);
                student.studentState = fo.getPictureState(student, crypto);
                // The display names are rebuilt after the fields change, so the list shows the new
                // values.
                student.RefreshDisplayNames();
                appliedCount++;
            }

            return appliedCount;
        }

        /// <summary>
        /// Builds the text shown when validation fails. A null result gives a generic message, and
        /// a result with no errors and no updates says there is nothing to update. Otherwise it
        /// lists at most 8 errors: for example, with 11 errors it shows 8 lines and then a note
        /// about the 3 not shown. A row number of zero or less is labelled as the file instead of a
        /// row.
        /// </summary>
        private string BuildBatchUpdateErrorMessage(BatchStudentUpdateResult result)
        {
            if (result == null)
            {
                return "批量修改专用模板校验失败。";
            }

            if (result.Errors.Count == 0 && result.Updates.Count == 0)
            {
                return "专用模板中没有可更新的数据。";
            }

            List<string> lines = new List<string>
            {
                $"专用模板校验未通过，共发现 {result.Errors.Count} 个问题："
            };

            foreach (BatchStudentUpdateError error in result.Errors.Take(8))
            {
                string rowText = error.RowNumber > 0 ? $"第 {error.RowNumber} 行" : "文件";
                string studentText = string.IsNullOrWhiteSpace(error.StudentName) ? "" : $"（{error.StudentName}）";
                lines.Add($"{rowText}{studentText}：{error.Reason}");
            }

            if (result.Errors.Count > 8)
            {
                lines.Add($"还有 {result.Errors.Count - 8} 个问题未显示，请先修正前面的错误后再导入。");
            }

            return string.Join("\n", lines);
        }

        /// <summary>
        /// Trims the input and treats null as empty. Anything that parses as a GUID is returned in
        /// its standard lower-case hyphenated form, so braced, upper-case or hyphen-less spellings
        /// of the same GUID give the same key. Other text is returned trimmed but otherwise
        /// unchanged.
        /// </summary>
        private string NormalizeStudentUuid(string uuid)
        {
            string value = (uuid ?? "").Trim();
            if (Guid.TryParse(value, out Guid guid))
            {
                return guid.ToString();
            }
            return value;
        }

        /// <summary>
        /// A blank value becomes "未命名". Each character that is invalid in a file name becomes "_";
        /// for example, "3/1班" becomes "3_1班".
        /// </summary>
        private string BuildSafeFileNamePart(string value)
        {
            string result = string.IsNullOrWhiteSpace(value) ? "未命名" : value.Trim();
            foreach (char invalidChar in Path.GetInvalidFileNameChars())
            {
                result = result.Replace(invalidChar, '_');
            }
            return result;
        }

        /// <summary>
        /// Hides the batch overlay and removes the background blur. It is the counterpart of
        /// onBatchUpdateStudentsClick.
        /// </summary>
        private void closeBatchUpdateOverlay()
        {
            BatchUpdateOverlay.Visibility = Visibility.Collapsed;
            MainBlurEffect.Radius = 0;
        }

        /// <summary>
        /// Loads the row's student into the edit fields and shows the edit overlay. editingStudent
        /// records which student the filled-in fields belong to.
        /// </summary>
        private void onEditStudentClick(object sender, RoutedEventArgs e)
        {
            try
            {
                Button button = sender as Button;
                if (button == null)
                {
                    return;
                }

                Student targetStudent = button.DataContext as Student;
                if (targetStudent == null)
                {
                    return;
                }

                editingStudent = targetStudent;
                EditTxtClass.Text = targetStudent.className;
                EditTxtName.Text = targetStudent.studentName;
                EditTxtPhotoName.Text = targetStudent.photoName;
                EditTxtPhotoName2.Text = targetStudent.photoName2;
                EditTxtSchoolID.Text = targetStudent.schoolID;
                EditTxtClassID.Text = targetStudent.classID;
                StudentEditOverlay.Visibility = Visibility.Visible;
                MainBlurEffect.Radius = 15;
            }
            catch (Exception ex)
            {
                MsgBox.Show("无法打开编辑框：" + ex.Message, "提示", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
        }

        /// <summary>
        /// Deletes one student's record, and their photo if they have one, after confirmation. It
        /// then renumbers the students that follow, saves, syncs the deletion and clears the
        /// current selection if it pointed at that student.
        /// </summary>
        private async void onDelStudentClick(object sender, RoutedEventArgs e)
        {
            try
            {
                Button button = sender as Button;
                if (button == null)
                {
                    return;
                }

                Student targetStudent = button.DataContext as Student;
                if (targetStudent == null)
                {
                    return;
                }

                List<MsgButton> btns = new List<MsgButton> {
                    new MsgButton("取消", false),
                    new MsgButton("确认删除", true, BtnStyle.Danger)
                };
                object result = MsgBox.ShowCustom(
                    $"确定要彻底删除学生【{targetStudent.studentName}】吗？",
                    "高风险操作",
                    MsgIcon.Warning,
                    btns);

                if (result is bool && (bool)result)
                {
                    Loading.Visibility = Visibility.Visible;
                    // The index is taken before removal, so only the students after it are
                    // renumbered. Example: removing index 2 of 6 gives the next three students "2"
                    // to "4", and the earlier ones keep their IDs.
                    int targetIndex = students.IndexOf(targetStudent);
                    if (targetStudent.studentState)
                    {
                        delStudentPhoto(targetStudent, crypto);
                    }

                    students.Remove(targetStudent);
                    for (int i = targetIndex; i < students.Count; i++)
                    {
                        students[i].studentID = i.ToString();
                    }

                    // The list is saved and refreshed before the server delete, so the local
                    // removal stands even if the sync call throws.
                    new DoExcel().saveAllStudentData(students, this);
                    updateSourceList();
                    {
                        SyncManager syncManager = GetAuthorizedMobileSyncManager();
                        if (syncManager != null)
                        {
                            await syncManager.DeleteStudent(targetStudent);
                        }
                    }

                    // If the deleted student was the current one, the reference is dropped and the
                    // tips panel is hidden.
                    if (student == targetStudent)
                    {
                        student = null;
                        Tips.Visibility = Visibility.Hidden;
                    }

                    Loading.Visibility = Visibility.Hidden;
                    MsgBox.Show("删除成功!", "完成", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    MarkCurrentDataChanged();
                }
            }
            catch (Exception ex)
            {
                // An exception anywhere in the handler, including the sync call, hides the loading
                // overlay here and shows the error.
                Loading.Visibility = Visibility.Hidden;
                MsgBox.Show("删除处理过程出错：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
