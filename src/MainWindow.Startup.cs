/*
 * Part of the main window's code-behind: the start-up joins (licence check, last-session
 * recovery), the members that other parts and windows call back into (camera busy state, AI
 * server state, licence identity, recovery extensions, data-masking tool path), the export, print
 * and order views with their menu handlers, the bulk-delete handler, and guide mode's stand-ins for
 * the camera, the phone QR code and the automation state. Guide mode writes its state to a file
 * under GuideRuntime's runtime folder, so a run can be followed from outside the window.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;

namespace RALNERA
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Extensions a recovery file may have, the same set DoExcel saves and reads as a project;
        /// compared without regard to case.
        /// </summary>
        private static readonly HashSet<string> RecoveryFileExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".xlsx",
            ".xls",
            ".vxp"
        };

        /// <summary>
        /// The message SetCameraBusy put on the loading mask, or null when the mask is not the
        /// camera's; hiding only clears a mask still showing that message, so an import that took
        /// the mask over in the meantime keeps it.
        /// </summary>
        private string _cameraBusyMessage = null;

        /// <summary>
        /// Loads the licence and syncs it with the server off the UI thread. The result is known
        /// once exportLicenseCheckTask completes; ImageOutput awaits it before showing the quota.
        /// </summary>
        private void StartLicenseCheck()
        {
            exportLicenseCheckTask = Task.Run(async () =>
            {
                await licenseManager.InitializeAsync();
                await licenseManager.SyncAndGetQuotaAsync();
                UpdateUserIdentity();
                Dispatcher.BeginInvoke(new Action(UpdateWechatMenuVisibility));
                return licenseManager.IsOnline;
            });
        }

        /// <summary>
        /// Reopens the last session at start: a pending session snapshot first, then the configured
        /// workbook (checkIsRecoveryData sets the recovery flags itself), then the saved project and
        /// its backups. With nothing to recover the window goes to the empty import screen, and a
        /// failed recovery says so.
        /// </summary>
        private void RecoverLastSessionOnStartup()
        {
            string recoveryFilePath = null;
            string sessionFailureMessage = null;
            string batchFailureMessage = null;
            bool fromResolvedFile = HasPendingSessionRecovery()
                && TryResolveSessionRecoveryFile(out recoveryFilePath, out sessionFailureMessage);
            if (!fromResolvedFile && !checkIsRecoveryData())
            {
                fromResolvedFile = TryResolveRecoveryFile(out recoveryFilePath, out batchFailureMessage);
                if (!fromResolvedFile)
                {
                    ResetToImportHomeState(false);
                    string failureMessage = sessionFailureMessage ?? batchFailureMessage;
                    if (!string.IsNullOrWhiteSpace(failureMessage))
                    {
                        MsgBox.Show(failureMessage, "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                    return;
                }
            }

            if (fromResolvedFile)
            {
                _currentRecoverySourcePath = recoveryFilePath;
                _isAutoSessionRecovery = true;
                isRecovery = true;
                ButtonImportData.IsEnabled = false;
            }

            // The same worker as a project load; excelProcess reads _currentRecoverySourcePath.
            _isImportRecoveryBusy = true;
            backgroundWorker = new BackgroundWorker();
            backgroundWorker.WorkerReportsProgress = true;
            backgroundWorker.WorkerSupportsCancellation = true;
            backgroundWorker.DoWork += new DoWorkEventHandler(ExcelProcessForDoWork);
            backgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(updateExcelUI);
            backgroundWorker.ProgressChanged += new ProgressChangedEventHandler(WBProgressChanged);
            backgroundWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Shows or hides the loading mask while VideoShow opens or switches a camera.
        /// </summary>
        public void SetCameraBusy(bool busy, string message = null)
        {
            if (busy)
            {
                _cameraBusyMessage = string.IsNullOrWhiteSpace(message) ? "正在初始化摄像头..." : message;
                if (LoadingText != null)
                {
                    LoadingText.Text = _cameraBusyMessage;
                }
                Loading.Visibility = Visibility.Visible;
                return;
            }

            if (_cameraBusyMessage != null && (LoadingText == null || LoadingText.Text == _cameraBusyMessage))
            {
                Loading.Visibility = Visibility.Collapsed;
            }
            _cameraBusyMessage = null;
        }

        /// <summary>
        /// Asks the AI server whether it is online. No student data is sent, so no consent is
        /// needed here; uploads ask for it themselves.
        /// </summary>
        public async Task<bool> RefreshAiServerStateAsync()
        {
            try
            {
                isAIServerOnline = await new NetWork().IsAIserverOnlineAsync();
            }
            catch
            {
                isAIServerOnline = false;
            }
            return isAIServerOnline;
        }

        /// <summary>
        /// Shows the licence identity and quota in the title and the invoice menu for identity 3
        /// and up. Called from worker threads too, so it always goes through the dispatcher.
        /// </summary>
        public void UpdateUserIdentity()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                string identityName = licenseManager.GetDisplayInfo(ProfileInfoType.IdentityName);
                string quota = licenseManager.GetDisplayInfo(ProfileInfoType.Quota);
                int identityType = licenseManager._currentProfile.IdentityType;
                Title = $"学籍拍照助手 | {identityName} | 剩余额度：{quota}" + (identityType >= 2 ? "" : " 张");
                AplayBillMenu.Visibility = identityType >= 3 ? Visibility.Visible : Visibility.Collapsed;
            }));
        }

        /// <summary>
        /// Full path of the bundled data-masking page beside the program, or "" when it is absent.
        /// </summary>
        private string GetDataMaskingToolPath()
        {
            string toolPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Tools", "学生数据脱敏工具.html");
            return File.Exists(toolPath) ? toolPath : "";
        }

        /// <summary>
        /// 导出电子照片：重建导出界面。Also called to refresh an open export view after the naming or
        /// size settings change.
        /// </summary>
        public void menuOutputImage_click()
        {
            if (students == null || students.Count == 0)
            {
                MsgBox.Show("请导入学生信息后再导出照片", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            imageOutput = new ImageOutput(this, videoShow);
            ImageOutputResult.Content = imageOutput;
            ImageOutputResult.Visibility = Visibility.Visible;
            OutputPhotoView.Visibility = Visibility.Visible;
            MainView.Visibility = Visibility.Visible;
            PrintPhotoView.Visibility = Visibility.Hidden;
            OrdersView.Visibility = Visibility.Hidden;
        }

        private void onMenuOutputImageClick(object sender, RoutedEventArgs e)
        {
            menuOutputImage_click();
        }

        /// <summary>
        /// 打开照片输出文件夹
        /// </summary>
        public void menuOutputPhotoFolder(object sender, RoutedEventArgs e)
        {
            openOutputImgDir(savePhotosFolder);
        }

        /// <summary>
        /// 冲印纸质照片. The camera refresh pauses while the print page is open; its back button
        /// resumes it.
        /// </summary>
        public void onMenuOutputPaperImage(object sender, RoutedEventArgs e)
        {
            SuspendCaptureForAuxiliaryView();
            PrintPhotoContent.Content = new PaperPhoto(this);
            PrintPhotoView.Visibility = Visibility.Visible;
            MainView.Visibility = Visibility.Hidden;
            OutputPhotoView.Visibility = Visibility.Hidden;
            OrdersView.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// 我的订单. The orders' back button only switches views, so a camera refresh paused by
        /// the print page is resumed here.
        /// </summary>
        public void onMyOrder(object sender, RoutedEventArgs e)
        {
            OrdersView.Content = new Orders(this);
            OrdersView.Visibility = Visibility.Visible;
            MainView.Visibility = Visibility.Hidden;
            OutputPhotoView.Visibility = Visibility.Hidden;
            PrintPhotoView.Visibility = Visibility.Hidden;
            ResumeCaptureAfterAuxiliaryView();
        }

        /// <summary>
        /// 申请发票: the licence window opened on its invoice form.
        /// </summary>
        private void onAplayBillMenuClick(object sender, RoutedEventArgs e)
        {
            Active activeWindow = new Active(this) { Owner = this };
            activeWindow.aplayBill();
            activeWindow.ShowDialog();
        }

        /// <summary>
        /// 批量删除：选择范围，再确认一次，然后执行所选的删除。
        /// </summary>
        private async void onBulkDeleteClick(object sender, RoutedEventArgs e)
        {
            string action = ShowBulkDeleteDialog(HasSpecificClassFilter());
            if (action == null)
            {
                return;
            }

            List<MsgButton> btns = new List<MsgButton>
            {
                new MsgButton("取消", false),
                new MsgButton("确认删除", true, BtnStyle.Danger)
            };
            object result = MsgBox.ShowCustom(GetBulkDeleteConfirmMessage(action), "高风险操作", MsgIcon.Warning, btns);
            if (!(result is bool confirmed && confirmed))
            {
                return;
            }

            try
            {
                switch (action)
                {
                    case BulkDeleteCurrentClassData:
                        await DeleteCurrentClassDataAndPhotosAsync();
                        break;
                    case BulkDeleteCurrentClassPhotos:
                        await DeleteCurrentClassPhotosAsync();
                        break;
                    case BulkDeleteAllData:
                        await DeleteAllProjectDataAndPhotosAsync();
                        break;
                    case BulkDeleteAllPhotos:
                        await DeleteAllProjectPhotosAsync();
                        break;
                }
            }
            catch (Exception ex)
            {
                Loading.Visibility = Visibility.Hidden;
                LogReporter.ReportHandled("BulkDelete_Exception", "批量删除时发生未预期异常。", ex);
                MsgBox.Show("删除处理过程出错：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Guide mode only: writes the state ("Ready:…;k=v" or "Error:…") to a file in GuideRuntime's
        /// runtime folder, replacing the previous one. Write failures are ignored.
        /// </summary>
        public void SetGuideAutomationState(string state)
        {
            if (!GuideRuntime.IsGuideMode)
            {
                return;
            }

            try
            {
                string statePath = GuideRuntime.GetRuntimePath("guide-automation-state.txt");
                Directory.CreateDirectory(Path.GetDirectoryName(statePath));
                File.WriteAllText(statePath, state ?? "", Encoding.UTF8);
            }
            catch (Exception ex)
            {
                Console.WriteLine("写入教程状态失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Guide mode: shows the selected student's demo camera shot, or the first student's when
        /// none is selected.
        /// </summary>
        public void ShowGuideCapturePreview()
        {
            Student previewStudent = student ?? (students != null && students.Count > 0 ? students[0] : null);
            int index = previewStudent != null && students != null ? Math.Max(0, students.IndexOf(previewStudent)) : 0;
            ShowGuideCapturePreview(previewStudent, index);
        }

        /// <summary>
        /// Guide mode: puts the demo camera shot for the index into both capture layers in place of
        /// live video.
        /// </summary>
        public void ShowGuideCapturePreview(Student previewStudent, int index)
        {
            if (!GuideRuntime.IsGuideMode)
            {
                return;
            }

            BitmapImage preview = LoadGuideImage(GuideRuntime.GetDemoRawPhotoPathForStudentIndex(Math.Max(0, index)));
            if (preview == null)
            {
                SetGuideAutomationState("Error:CapturePreview;Reason=NoDemoPhoto");
                return;
            }

            ImageVideoBottomLayer.Source = preview;
            ImageVideoTopLayer.Source = preview;
        }

        /// <summary>
        /// Guide mode: shows the demo QR code in both phone panels; no sync is started.
        /// </summary>
        private void ShowGuideMobileCollectionPreview(string projectId)
        {
            BitmapImage qrImage = LoadGuideImage(GuideRuntime.DemoMobileQrPath);
            if (qrImage != null)
            {
                PhoneQrCode.Source = qrImage;
                PhoneQrCode404.Source = qrImage;
            }
            Set404MobileCollectionState(true);
        }

        /// <summary>
        /// Guide mode's capture: the student's demo photo, cut to the current photo size, is saved
        /// to the photo path, and then the capture goes on as a camera capture does.
        /// </summary>
        private void TakeGuidePhoto()
        {
            currentIndex = getCurrentList().SelectedIndex;
            if (currentIndex < 0 || student == null)
            {
                SetGuideAutomationState("Error:GuideCapture;Reason=NoStudentSelected");
                MsgBox.Show("提示，请在右侧学生列表栏，选择要拍照的学生。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string oldPhotoPath = student.studentState && File.Exists(student.photoPath)
                ? student.photoPath
                : null;
            string oldPhotoMd5 = crypto.getFileMd5Hash(oldPhotoPath);
            string photoAdress = fo.getPictureAdress(student, crypto);
            if (!SaveGuideStudentPhoto(currentIndex, photoAdress))
            {
                SetGuideAutomationState("Error:GuideCapture;Reason=NoDemoPhoto");
                return;
            }

            student.studentState = true;
            student.photoPath = photoAdress;
            updatePhotoShow(student, photoAdress, oldPhotoMd5);
            MarkCurrentDataChanged();
            SetGuideAutomationState("Ready:GuidePhotoTaken;Student=" + student.studentName);
        }

        /// <summary>
        /// Guide mode: rewrites every photographed student's demo photo at the current photo size.
        /// </summary>
        public void RefreshGuideStudentPhotosForCurrentSpec()
        {
            if (!GuideRuntime.IsGuideMode || students == null)
            {
                return;
            }

            int refreshedCount = 0;
            for (int i = 0; i < students.Count; i++)
            {
                Student item = students[i];
                if (item == null || !item.studentState)
                {
                    continue;
                }

                string photoAdress = fo.getPictureAdress(item, crypto);
                if (SaveGuideStudentPhoto(i, photoAdress))
                {
                    item.photoPath = photoAdress;
                    refreshedCount++;
                }
            }

            if (student != null)
            {
                updateThumbnailImageSoruce(student);
            }
            SetGuideAutomationState("Ready:GuidePhotosRefreshed;Count=" + refreshedCount);
        }

        /// <summary>
        /// Cuts the demo photo for the index to the photoWidth:photoHeight ratio around its centre
        /// (307:378 when the size cannot be read) and saves it like a capture. False when the demo
        /// photo is missing.
        /// </summary>
        private bool SaveGuideStudentPhoto(int index, string photoAdress)
        {
            string demoPhotoPath = GuideRuntime.GetDemoPhotoPathForStudentIndex(Math.Max(0, index), false);
            if (string.IsNullOrWhiteSpace(demoPhotoPath) || !File.Exists(demoPhotoPath))
            {
                return false;
            }

            double specWidth = 307;
            double specHeight = 378;
            try
            {
                specWidth = double.Parse(fo.getDataFromConfig("photoWidth"));
                specHeight = double.Parse(fo.getDataFromConfig("photoHeight"));
            }
            catch { }
            if (specWidth <= 0 || specHeight <= 0)
            {
                specWidth = 307;
                specHeight = 378;
            }

            using (Bitmap source = new Bitmap(demoPhotoPath))
            {
                double ratio = specWidth / specHeight;
                int cropWidth = source.Width;
                int cropHeight = (int)Math.Round(cropWidth / ratio);
                if (cropHeight > source.Height)
                {
                    cropHeight = source.Height;
                    cropWidth = Math.Max(1, (int)Math.Round(cropHeight * ratio));
                }

                Rectangle cropRect = new Rectangle((source.Width - cropWidth) / 2, (source.Height - cropHeight) / 2, cropWidth, cropHeight);
                using (Bitmap cropped = source.Clone(cropRect, source.PixelFormat))
                using (Bitmap compressed = fo.compressImage(cropped, 1600, 1600))
                {
                    fo.savePicture(photoAdress, compressed);
                }
            }
            return true;
        }

        /// <summary>
        /// Reads the file fully and freezes the image, so the file is not kept open; null when it is
        /// missing or unreadable.
        /// </summary>
        private static BitmapImage LoadGuideImage(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return null;
            }

            try
            {
                BitmapImage image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                image.UriSource = new Uri(path, UriKind.Absolute);
                image.EndInit();
                image.Freeze();
                return image;
            }
            catch
            {
                return null;
            }
        }
    }
}
