/*
 * Handles the main window's photo-capture workflow: the voice toggle, a large preview of a
 * photographed student, loading a local photo into a crop preview, zooming the live camera view,
 * the guarded shutdown, spreadsheet exports, starting a new project and the helpers behind bulk
 * deletion. A local photo goes from a file dialog (or a guide-mode fixture) through
 * fo.compressImage into a frozen BitmapImage. getAddPhotoPreviewLocation then fits that image into
 * its container, and InitializeCropRect centres a crop border in _cropRect at ThumbPhotoBoard's
 * aspect ratio. The shared students collection feeds the exports, the bulk-delete helpers and the
 * save paths. Closing and new-project use the same save rule: save in place to an existing
 * configured .vxp, otherwise ask for a path.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Collections.ObjectModel;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Drawing;
using System.Drawing.Imaging;
using Newtonsoft.Json;
using NPOI.HSSF.UserModel;
using System.Drawing.Drawing2D;
using NPOI.XSSF.UserModel;
using System.Windows.Shapes;
using QRCoder;
using System.Linq;
using Ookii.Dialogs.Wpf;
using CSCore;
using CSCore.Codecs;
using CSCore.SoundOut;
using System.Collections;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;

namespace RALNERA
{
    public partial class MainWindow : System.Windows.Window, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector
    {
        #region 打开照相机串口逻辑

        /// <summary>
        /// Turning voice off needs confirmation, but turning it on takes effect at once. The flag
        /// flips only when the dialog result is boolean true, which is the value given to the
        /// "确认关闭" button, so cancelling or closing the dialog keeps voice on.
        /// </summary>
        private void onToggleVoiceClick(object sender, RoutedEventArgs e)
        {
            // The sender's tooltip is updated, so any sender that is not a Button is ignored and
            // the flag stays unchanged.
            Button btn = sender as Button;
            if (btn == null) return;
            if (isVoiceON)
            {
                List<MsgButton> btns = new List<MsgButton>
                {
                    new MsgButton("保持开启", false),
                    new MsgButton("确认关闭", true, BtnStyle.Primary)
                };
                object res = MsgBox.ShowCustom("确定要关闭语音播报吗？", "关闭语音", MsgIcon.Info, btns);
                if (res is bool b && b)
                {
                    isVoiceON = !isVoiceON;
                    // If the icon resource cannot be found, the icon keeps its old geometry, but
                    // the flag and tooltip still switch.
                    var geom = this.TryFindResource("IconVoiceOff") as Geometry;
                    if (geom != null)
                        IconVoicePath.Data = geom;
                    btn.ToolTip = "语音播报已关闭，点击开启";
                }
            }
            else
            {
                isVoiceON = !isVoiceON;
                var geom = this.TryFindResource("IconVoiceOn") as Geometry;
                if (geom != null)
                    IconVoicePath.Data = geom;
                btn.ToolTip = "语音播报已开启，点击关闭";
            }
        }

        /// <summary>
        /// Any single left click selects the student in the list. Only a student whose studentState
        /// is true opens the preview, which hides the capture area and sidebar until
        /// onIconClosePreviewMouseDown restores them.
        /// </summary>
        private void onAvatarClick(object sender, MouseButtonEventArgs e) // 点击头像大图预览
        {
            // 这里不用e.ClickCount == 2的判断，原因是点击头像1次就大图了，但是不会小图，但是点击大图就会小图，要实现点击头像大图，再次点击头像小图，就需要用这个方法
            if (e.ChangedButton == MouseButton.Left && e.ClickCount == 1)
            {
                // 首先获取student
                Student s = (sender as FrameworkElement).DataContext as Student;
                // 如果该学生已经拍照了，预览照片
                if (s != null)
                {
                    studentListView.SelectedItem = s;
                    if (s.studentState)
                    {
                        showImagePreview(s);
                        IconClosePreview.Visibility = System.Windows.Visibility.Visible;
                        takePhotoContent.Visibility = System.Windows.Visibility.Hidden;
                        SideBarTools.Visibility = System.Windows.Visibility.Hidden;
                    }
                }
                // The click is marked handled whenever it was a single left click, even with no
                // Student in the DataContext, so ordinary handlers on ancestor elements do not
                // react to it as well.
                e.Handled = true;
            }
        }
        /// <summary>
        /// Undoes what onAvatarClick changed: it hides the close icon and the preview container and
        /// shows the capture area and sidebar again.
        /// </summary>
        private void onIconClosePreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left && e.ClickCount == 1)
            {
                IconClosePreview.Visibility = System.Windows.Visibility.Hidden;
                PreviewContener.Visibility = System.Windows.Visibility.Hidden;
                takePhotoContent.Visibility = System.Windows.Visibility.Visible;
                SideBarTools.Visibility = System.Windows.Visibility.Visible;

                // The space-key hint comes back only when the selected student already has a
                // photo, because only then is there a photo to preview.
                if (student != null && student.studentState == true)
                { Tips.Visibility = System.Windows.Visibility.Visible; TipsContent.Text = " 提示：按住【空格键】预览已拍照片，  释放【空格键】返回照片采集器"; }
                e.Handled = true;
            }
        }
        /// <summary>
        /// In guide mode the file dialog is skipped and the path comes from GuideRuntime for
        /// "local-photo". The Ready state, with only the file name, is reported only when loading
        /// succeeded; error states are set inside LoadLocalPhotoIntoCropPreview.
        /// </summary>
        private void onAddPhotoMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left && e.ClickCount == 1)
            {
                if (GuideRuntime.IsGuideMode)
                {
                    string guidePhotoPath = GuideRuntime.ResolveGuideOpenFile("local-photo");
                    if (LoadLocalPhotoIntoCropPreview(guidePhotoPath))
                    {
                        SetGuideAutomationState("Ready:LocalPhotoPreview;File=" + System.IO.Path.GetFileName(guidePhotoPath));
                    }
                    e.Handled = true;
                    return;
                }

                OpenFileDialog dlg = new OpenFileDialog();
                // The dialog opens in the folder of the last photo loaded, which
                // LoadLocalPhotoIntoCropPreview remembers. It falls back to the desktop when that
                // folder no longer exists or was never set.
                if (Directory.Exists(defaultAddedPhotoFordlerPath))
                { dlg.InitialDirectory = defaultAddedPhotoFordlerPath; }
                else
                { dlg.InitialDirectory = System.Environment.GetFolderPath(Environment.SpecialFolder.Desktop); }
                dlg.Filter = "照片文件(*.jpeg;*.jpg; *.png)|*.jpeg;*.jpg;*.png";
                if (dlg.ShowDialog() == true)
                {
                    string selectedPhotoPath = dlg.FileName;
                    // The return value is not needed here, because a failure has already been
                    // reported to the user in a message box.
                    LoadLocalPhotoIntoCropPreview(selectedPhotoPath);
                }
                e.Handled = true;
            }
        }

        /// <summary>
        /// Returns true only after the preview is visible. A blank or missing path fails before
        /// anything changes. Any exception while compressing or decoding is reported as a broken
        /// file, and the preview visibility is then left as it was.
        /// </summary>
        private bool LoadLocalPhotoIntoCropPreview(string selectedPhotoPath)
        {
            // 如果没有照片或者照片格式错误或者照片不是正方形；谈框提示，重新选择
            if (string.IsNullOrWhiteSpace(selectedPhotoPath) || !File.Exists(selectedPhotoPath))
            {
                if (GuideRuntime.IsGuideMode)
                {
                    SetGuideAutomationState("Error:LocalPhotoNotFound");
                }
                else
                {
                    MsgBox.Show("照片文件不存在，请重新选择", "出错了", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                return false;
            }
            // The folder and cropPhotoPath are recorded before decoding, so both point at this
            // file even if it later proves unreadable.
            FileInfo orginalFileInfo = new FileInfo(selectedPhotoPath);
            defaultAddedPhotoFordlerPath = orginalFileInfo.DirectoryName;
            cropPhotoPath = selectedPhotoPath;
            try
            {
                // Decodes a copy from fo.compressImage with a 1600 by 1600 limit and re-encodes it
                // as JPEG in memory, so the preview never holds the full-size original.
                using (Bitmap cbp = fo.compressImage(selectedPhotoPath, 1600, 1600))
                {
                    using (MemoryStream ms = new MemoryStream())
                    {
                        BitmapImage bi = new BitmapImage();
                        cbp.Save(ms, ImageFormat.Jpeg);
                        // The stream is rewound after Save, because BitmapImage reads from the
                        // stream's current position.
                        ms.Position = 0;
                        bi.BeginInit();
                        bi.StreamSource = ms;
                        // OnLoad makes EndInit read the whole stream at once, so the image still
                        // works after the using block disposes the MemoryStream. Freeze then makes
                        // it immutable.
                        bi.CacheOption = BitmapCacheOption.OnLoad;
                        bi.EndInit();
                        bi.Freeze();

                        // bi.Width and bi.Height are in device-independent units. Only their ratio
                        // matters here, because the displayed size is set to fixed bounds.
                        getAddPhotoPreviewLocation(bi.Width, bi.Height); // 获取缩放后的合适位置
                        AddedPhotoPreviewImage.Source = bi;
                    }
                }
                AddedPhotoPreview.Visibility = System.Windows.Visibility.Visible;
                return true;
            }
            catch
            {
                if (GuideRuntime.IsGuideMode)
                {
                    SetGuideAutomationState("Error:LocalPhotoBroken");
                }
                else
                {
                    MsgBox.Show("此照片文件已损坏，请重新选择", "出错了", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                return false;
            }
        }
        /// <summary>
        /// Landscape images get a width of 300; all others, squares included, get a height of 420.
        /// For example, 1600x1200 gives a ratio of 1.333, so the size is 300x225. 1200x1600 gives a
        /// ratio of 0.75, so the size is 315x420. A square gives 420x420.
        /// </summary>
        private void getAddPhotoPreviewLocation(double width, double height)
        {
            _sourceImageAspectRatio = width / height;
            if (width > height)
            {
                width = 300;
                height = width / _sourceImageAspectRatio;
            }
            else
            {
                height = 420;
                width = height * _sourceImageAspectRatio;
            }
            AddedPhotoPreviewImage.Width = width;
            AddedPhotoPreviewImage.Height = height;
            // Centring uses the container's explicit Width and Height, not ActualWidth, so the
            // container needs a set size. For example, a 500x500 container with a 300x225 image
            // gives a margin of (100, 137.5). An image larger than the container gets a negative
            // offset.
            double left = (AddPhotoPreviewImageContainer.Width - AddedPhotoPreviewImage.Width) / 2;
            double top = (AddPhotoPreviewImageContainer.Height - AddedPhotoPreviewImage.Height) / 2;
            AddedPhotoPreviewImage.Margin = new Thickness(left, top, 0, 0);
            // The crop border is rebuilt on every load, so it never keeps the rectangle from a
            // previous photo.
            InitializeCropRect();
        }

        /// <summary>
        /// The target ratio is read again on every call, so a change in the thumbnail's size is
        /// picked up, and the crop starts centred on the whole image.
        /// </summary>
        private void InitializeCropRect()
        {
            _targetCropAspectRatio = GetTargetCropAspectRatio();
            Rect imageRect = GetPreviewImageRect();
            _cropRect = GetCenteredAspectRect(imageRect, _targetCropAspectRatio);
            ApplyCropRectToUi();
        }

        // 照片将被裁剪成横向（或竖向）矩形；darw 区域与学生相片列表的比例一致
        private double GetTargetCropAspectRatio()
        {
            // An unset Width is NaN, and NaN > 0 is false, so it falls back to ActualWidth. If
            // both are zero because layout has not run yet, the crop defaults to a square ratio of
            // 1.0.
            double thumbWidth = ThumbPhotoBoard.Width > 0 ? ThumbPhotoBoard.Width : ThumbPhotoBoard.ActualWidth;
            double thumbHeight = ThumbPhotoBoard.Height > 0 ? ThumbPhotoBoard.Height : ThumbPhotoBoard.ActualHeight;
            if (thumbWidth <= 0 || thumbHeight <= 0) return 1.0;
            // For example, a 120x160 thumbnail gives 0.75, a portrait crop.
            return thumbWidth / thumbHeight;
        }

        /// <summary>
        /// The rectangle is in the container's coordinates. It comes from the margin and explicit
        /// size that getAddPhotoPreviewLocation sets, so it is only valid after that method has
        /// run.
        /// </summary>
        private Rect GetPreviewImageRect()
        {
            return new Rect(
                AddedPhotoPreviewImage.Margin.Left,
                AddedPhotoPreviewImage.Margin.Top,
                AddedPhotoPreviewImage.Width,
                AddedPhotoPreviewImage.Height);
        }

        /// <summary>
        /// Returns the largest rectangle with the given ratio that fits inside bounds, centred in
        /// them. For example, bounds (100, 137.5, 300, 225) with ratio 0.75 give a first height of
        /// 400, which is more than 225. The height is clamped to 225 and the width becomes 168.75,
        /// so the result is (165.625, 137.5, 168.75, 225).
        /// </summary>
        private Rect GetCenteredAspectRect(Rect bounds, double aspectRatio)
        {
            // Degenerate bounds give Rect.Empty, which ApplyCropRectToUi treats as "leave the
            // border unchanged".
            if (bounds.IsEmpty || bounds.Width <= 0 || bounds.Height <= 0) return Rect.Empty;

            double width = bounds.Width;
            double height = width / aspectRatio;
            if (height > bounds.Height)
            {
                height = bounds.Height;
                width = height * aspectRatio;
            }

            double left = bounds.Left + (bounds.Width - width) / 2;
            double top = bounds.Top + (bounds.Height - height) / 2;
            return new Rect(left, top, width, height);
        }

        /// <summary>
        /// Uses the same fitting as GetCenteredAspectRect but returns only the size. It uses ratio
        /// 1.0 until _targetCropAspectRatio has been set. For example, a 200x200 box with ratio
        /// 0.75 gives a first height of 266.7, which is clamped to 200, so the size is 150x200.
        /// </summary>
        private System.Windows.Size FitAspectWithinBox(double boxWidth, double boxHeight)
        {
            if (boxWidth <= 0 || boxHeight <= 0) return new System.Windows.Size(0, 0);
            double ratio = _targetCropAspectRatio > 0 ? _targetCropAspectRatio : 1.0;
            double w = boxWidth;
            double h = w / ratio;
            if (h > boxHeight)
            {
                h = boxHeight;
                w = h * ratio;
            }
            return new System.Windows.Size(w, h);
        }

        /// <summary>
        /// The crop's longer side is CropMinLongSide and the shorter side follows the target ratio.
        /// For example, with ratio 0.75 the minimum is (0.75 × CropMinLongSide) wide by
        /// CropMinLongSide high.
        /// </summary>
        private System.Windows.Size GetMinCropSize()
        {
            double ratio = _targetCropAspectRatio > 0 ? _targetCropAspectRatio : 1.0;
            if (ratio >= 1.0)
                return new System.Windows.Size(CropMinLongSide, CropMinLongSide / ratio);
            return new System.Windows.Size(CropMinLongSide * ratio, CropMinLongSide);
        }

        /// <summary>
        /// The border is placed through its top-left margin, like AddedPhotoPreviewImage, so
        /// _cropRect must be in the same container coordinates as the image rectangle.
        /// </summary>
        private void ApplyCropRectToUi()
        {
            if (_cropRect.IsEmpty) return;

            AddedPhotoPreviewBorder.Width = _cropRect.Width;
            AddedPhotoPreviewBorder.Height = _cropRect.Height;
            AddedPhotoPreviewBorder.Margin = new Thickness(_cropRect.Left, _cropRect.Top, 0, 0);
        }
        /// <summary>
        /// Each click raises zoomRadio by 0.05, but only while originalRadioWidthHeight[0] divided
        /// by the new ratio stays at least ImageVideoBottomLayer.Width minus 1. For example, with
        /// 1920 and a width of 1280: 1920/1.5 = 1280 is allowed, but 1920/1.55 ≈ 1238.7 is refused.
        /// </summary>
        private void onIconZoomInMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left && e.ClickCount == 1)
            {
                if (videoShow.originalRadioWidthHeight[0] / (videoShow.zoomRadio + .05) >= (ImageVideoBottomLayer.Width - 1))
                {
                    videoShow.zoomRadio = videoShow.zoomRadio + .05;
                    // Clearing isInitVideoSource after the ratio changes lets videoShow pick up
                    // the new zoom value.
                    videoShow.isInitVideoSource = false;
                }
                e.Handled = true;
            }
        }
        /// <summary>
        /// Zooming out steps down by 0.05 and stops at 1.0, so the view never shows less than the
        /// unzoomed frame.
        /// </summary>
        private void onIconZoomOutMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left && e.ClickCount == 1)
            {
                if (videoShow.zoomRadio - .05 >= 1)
                {
                    videoShow.zoomRadio = videoShow.zoomRadio - .05;
                    videoShow.isInitVideoSource = false;
                }
                e.Handled = true;
            }
        }

        /// <summary>
        /// A close that was already decided (_canClose) goes through unchanged. With no students,
        /// recovery metadata is cleared and the app exits. With unchanged data, a session snapshot
        /// must succeed before exit, otherwise the close is cancelled. Changed data leads to a
        /// Cancel / Discard / Save prompt.
        /// </summary>
        private async void onClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (_canClose) return;
            if (students == null || students.Count == 0)
            {
                ClearSessionRecoveryMetadata(true);
                ForceExitApplication(true);
                return;
            }
            if (!_isDataChaged)
            {
                if (!PersistCurrentSessionSnapshot(true))
                {
                    e.Cancel = true;
                    MsgBox.Show("当前项目状态保存失败，请先保存项目后再退出。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                ForceExitApplication(true);
                return;
            }

            // Cancel must be set before the dialog and any await. The async handler returns to WPF
            // at its first await, and setting Cancel after that has no effect. From here on, the
            // app exits only through ForceExitApplication.
            e.Cancel = true;
            List<MsgButton> btns = new List<MsgButton>
            {
                new MsgButton("取消", "Cancel"),
                new MsgButton("不保存", "Discard"),
                new MsgButton("保存并退出", "Save", BtnStyle.Primary)
            };
            string res = MsgBox.ShowCustom("为确保数据不丢失，建议先保存当前采集项目(.vxp)。", "退出确认", MsgIcon.Info, btns) as string;

            // Dismissing the dialog returns null, which is treated like Cancel, so the window
            // stays open.
            if (res == null || res == "Cancel") return;

            if (res == "Discard")
            {
                // _canClose is set first, so the Close() that ForceExitApplication queues returns
                // straight away at the top of this handler instead of prompting again.
                _canClose = true;
                PersistCurrentSessionSnapshot(true);
                ForceExitApplication(true);
                return;
            }
            if (res == "Save")
            {
                bool saveSuccess = false;
                // 获取当前配置文件中的项目路径
                string path = GetProjectConfigValue("excelFileAdress");
                try
                {
                    Loading.Visibility = System.Windows.Visibility.Visible; // 显示加载圈
                    if (!string.IsNullOrEmpty(path) && path.EndsWith(".vxp", StringComparison.OrdinalIgnoreCase) && File.Exists(path))
                    {
                        // The save runs on the thread pool, so the UI thread stays free to draw
                        // the loading spinner while the file is written.
                        await Task.Run(() =>
                        {
                            saveSuccess = new DoExcel().saveAllStudentData(students, this);
                        });
                    }
                    else
                    {
                        Loading.Visibility = System.Windows.Visibility.Hidden;
                        // 如果没有路径或者路径不对，弹出保存窗口
                        string defaultFileName = $"学籍拍照助手项目_{DateTime.Now:yyyyMMdd_HHmm}.vxp";
                        Microsoft.Win32.SaveFileDialog sfd = new Microsoft.Win32.SaveFileDialog
                        {
                            Filter = "学籍拍照助手项目文件 (*.vxp)|*.vxp",
                            FileName = defaultFileName,
                            Title = "退出前保存"
                        };
                        if (sfd.ShowDialog() == true)
                        {
                            Loading.Visibility = System.Windows.Visibility.Visible;
                            await Task.Run(() =>
                            {
                                // saveDataToPath gets the chosen path and projectID. The path is
                                // written to config only after a successful save, so a failed save
                                // does not redirect later saves to it.
                                saveSuccess = new DoExcel().saveDataToPath(students, sfd.FileName, projectID);
                            });

                            if (saveSuccess)
                            {
                                SaveProjectConfigValue("excelFileAdress", sfd.FileName);
                            }
                        }
                        else { Loading.Visibility = System.Windows.Visibility.Hidden; return; } // 取消则中断关闭
                    }
                    // On success the change flag is cleared before the final snapshot, so the
                    // snapshot matches the saved file. On failure the window stays open, because
                    // the close was already cancelled, and a snapshot is still kept.
                    if (saveSuccess)
                    {
                        _isDataChaged = false;
                        PersistCurrentSessionSnapshot(true);
                        _canClose = true;
                        ForceExitApplication(true);
                    }
                    else
                    {
                        Loading.Visibility = System.Windows.Visibility.Hidden;
                        PersistCurrentSessionSnapshot(true);
                        MsgBox.Show("保存失败，无法退出！\n请检查文件是否被占用。", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                catch (Exception ex)
                {
                    // Any exception during saving leaves the window open. A snapshot is kept and
                    // the error is logged before the user sees the message.
                    Loading.Visibility = System.Windows.Visibility.Hidden;
                    PersistCurrentSessionSnapshot(true);
                    LogReporter.ReportHandled("ExitSave_Exception", "退出前保存项目时发生未预期异常。", ex);
                    MsgBox.Show("保存过程中出错：" + ex.Message, "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
        }

        /// <summary>
        /// Hides the window first so it disappears at once. It then stops the video timer, snapshot
        /// timer, sync manager, camera and speech. Fields are set to null so a repeated call skips
        /// them, and any exception is swallowed so shutdown still continues.
        /// </summary>
        private void ForceExitApplication(bool requestWindowClose = false)
        {
            try
            {
                Hide();
                StopVideoUiTimer();
                _sessionSnapshotTimer?.Stop();
                if (_syncManager != null)
                {
                    _syncManager.Stop();
                    _syncManager = null;
                }

                // 停止摄像头线程
                if (videoShow != null)
                {
                    videoShow.StopCamera();
                    videoShow = null;
                }
                if (speech != null)
                {
                    speech.Dispose();
                    speech = null;
                }
            }
            catch { }

            // Without requestWindowClose, resources are released but the hidden window stays
            // alive.
            if (!requestWindowClose) return;

            // 从当前事件堆栈退出后再让 WPF Close() 自己走完 MainWindow/其它窗口的关闭钩子。
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Queued at Background priority, so it runs after the current handler has
                // returned. A loaded window is closed normally and its closing hooks run;
                // otherwise, or if Close throws, the application is shut down. The finally block
                // ends the process with Environment.Exit(0) either way.
                try
                {
                    if (this.IsLoaded)
                    {
                        Close();
                    }
                    else
                    {
                        System.Windows.Application.Current?.Shutdown();
                    }
                }
                catch
                {
                    System.Windows.Application.Current?.Shutdown();
                }
                finally
                {
                    // 关窗/Shutdown 全部触发完毕后，最后一步兜底退进程。
                    Environment.Exit(0);
                }
            }), System.Windows.Threading.DispatcherPriority.Background);
        }
        /// <summary>
        /// Resets the recovery source and flag, then looks for a configured Excel recovery file.
        /// When one is found, import is disabled because the data will come from recovery, and true
        /// is returned. Both branches set isRecovery and the import button, so the UI always
        /// matches the result.
        /// </summary>
        private bool checkIsRecoveryData()
        {
            _currentRecoverySourcePath = "";
            _isAutoSessionRecovery = false;

            string configuredExcelPath;
            if (TryResolveConfiguredExcelRecoveryFile(out configuredExcelPath))
            {
                _currentRecoverySourcePath = configuredExcelPath;
                _isAutoSessionRecovery = true;
                isRecovery = true;
                ButtonImportData.IsEnabled = false;
                return true;
            }

            isRecovery = false;
            ButtonImportData.IsEnabled = true;
            return false;
        }

        #endregion 打开照相机串口逻辑

        #region 功能按钮区
        /// <summary>
        /// Does nothing when the list is null or empty.
        /// </summary>
        private void outputExcel(object sender, RoutedEventArgs e)
        {
            DoExcel doexcel = new DoExcel();
            if (students != null && students.Count > 0)
            {
                doexcel.exportNoPhotoedStudents(students);
            }
        }

        /// <summary>
        /// Writes the unphotographed students to a new .xls file in the chosen folder. Cancelling
        /// the folder dialog writes nothing.
        /// </summary>
        private void outputDataNoPhotoed(object sender, RoutedEventArgs e)
        {
            // 1.检查有无数据
            if (students == null || students.Count == 0)
            {
                MsgBox.Show("请导入学生信息后再导出照片", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // 下面是选择文件夹的逻辑
            Ookii.Dialogs.Wpf.VistaFolderBrowserDialog dlg = new Ookii.Dialogs.Wpf.VistaFolderBrowserDialog();
            if (dlg.ShowDialog() == true)
            {
                // The yyyyMMddHHmmss stamp goes down to seconds, so exports made in different
                // seconds get different file names.
                string myExcelAdress = dlg.SelectedPath + @"\未拍照学生_" + DateTime.Now.ToString("yyyyMMddHHmmss") + @".xls";
                DoExcel doexcel = new DoExcel();
                HSSFWorkbook book = doexcel.exportNoPhotoedStudents(students);
                // The using block closes the file after the workbook is written, even if Write
                // throws.
                using (FileStream fileStream = File.OpenWrite(myExcelAdress))
                {
                    book.Write(fileStream);
                }
                MsgBox.Show("信息导出成功！", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Same flow as the unphotographed export, but it uses exportHavePhotoedStudents and checks
        /// again for students after the dialog closes.
        /// </summary>
        private void outputDataHavePhotoed(object sender, RoutedEventArgs e)
        {
            // 1.检查有无数据
            if (students == null || students.Count == 0)
            {
                MsgBox.Show("请导入学生信息后再导出照片", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // 下面是选择文件夹的逻辑
            Ookii.Dialogs.Wpf.VistaFolderBrowserDialog dlg = new Ookii.Dialogs.Wpf.VistaFolderBrowserDialog();
            if (dlg.ShowDialog() == true)
            {
                if (students != null && students.Count > 0)
                {
                    string myExcelAdress = dlg.SelectedPath + @"\已拍照学生_" + DateTime.Now.ToString("yyyyMMddHHmmss") + @".xls";
                    DoExcel doexcel = new DoExcel();
                    HSSFWorkbook book = doexcel.exportHavePhotoedStudents(students);
                    using (FileStream fileStream = File.OpenWrite(myExcelAdress))
                    {
                        book.Write(fileStream);
                    }
                    MsgBox.Show("信息导出成功！", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
        }

        /// <summary>
        /// Same flow again for every student, via exportAllStudentsForUser. The dialog result and
        /// the student check are combined into one condition.
        /// </summary>
        private void outputDataAll(object sender, RoutedEventArgs e)
        {
            // 1.检查有无数据
            if (students == null || students.Count == 0)
            {
                MsgBox.Show("请导入学生信息后再导出照片", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // 下面是选择文件夹的逻辑
            Ookii.Dialogs.Wpf.VistaFolderBrowserDialog dlg = new Ookii.Dialogs.Wpf.VistaFolderBrowserDialog();
            if (dlg.ShowDialog() == true && students != null && students.Count > 0)
            {
                string myExcelAdress = dlg.SelectedPath + @"\所有学生_" + DateTime.Now.ToString("yyyyMMddHHmmss") + @".xls";
                DoExcel doexcel = new DoExcel();
                HSSFWorkbook book = doexcel.exportAllStudentsForUser(students);
                using (FileStream fileStream = File.OpenWrite(myExcelAdress))
                {
                    book.Write(fileStream);
                }
                MsgBox.Show("信息导出成功！", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// The save prompt appears only when there are students and the main view is visible;
        /// otherwise the reset runs at once. Cancel aborts. Discard falls through to the reset.
        /// Save uses the same in-place-or-Save-As rule as closing.
        /// </summary>
        private async void createNewProject(object sender, RoutedEventArgs e)
        {
            if (students != null && students.Count > 0 && MainView.Visibility == Visibility.Visible)
            {
                List<MsgButton> btns = new List<MsgButton>
                {
                    new MsgButton("取消", "Cancel"),
                    new MsgButton("不保存", "Discard"),
                    new MsgButton("保存", "Save", BtnStyle.Primary)
                };
                string res = MsgBox.ShowCustom("创建新项目将清空当前界面的所有数据。\n为了防止数据丢失，建议先保存该项目(.vxp)。", "创建新项目", MsgIcon.Warning, btns) as string;

                if (res == null || res == "Cancel") return;

                if (res == "Save")
                {
                    bool saveSuccess = false;
                    try
                    {
                        string path = GetProjectConfigValue("excelFileAdress");
                        if (!string.IsNullOrEmpty(path) && path.EndsWith(".vxp", StringComparison.OrdinalIgnoreCase) && File.Exists(path))
                        {
                            Loading.Visibility = System.Windows.Visibility.Visible; // 显示加载圈
                            await Task.Run(() =>
                            {
                                saveSuccess = new DoExcel().saveAllStudentData(students, this);
                            });
                            Loading.Visibility = System.Windows.Visibility.Hidden; // 隐藏加载圈
                        }
                        else
                        {
                            string defaultFileName = $"学籍拍照助手项目_{DateTime.Now:yyyyMMdd_HHmm}.vxp";
                            Microsoft.Win32.SaveFileDialog sfd = new Microsoft.Win32.SaveFileDialog();
                            sfd.Filter = "学籍拍照助手项目文件 (*.vxp)|*.vxp";
                            sfd.FileName = defaultFileName;
                            sfd.Title = "保存当前数据为项目文件";
                            if (sfd.ShowDialog() == true)
                            {
                                Loading.Visibility = System.Windows.Visibility.Visible; // 显示加载圈
                                await Task.Run(() =>
                                {
                                    saveSuccess = new DoExcel().saveDataToPath(students, sfd.FileName, projectID);
                                });
                                Loading.Visibility = System.Windows.Visibility.Hidden; // 隐藏加载圈
                            }
                            else { return; }
                        }

                        // A failed save still allows a forced reset if the user answers Yes; any
                        // other answer keeps the current project.
                        if (!saveSuccess)
                        {
                            if (MsgBox.Show("保存失败！是否放弃数据并强制创建新项目？", "严重警告", MessageBoxButton.YesNo, MessageBoxImage.Error) != MessageBoxResult.Yes) return;
                        }
                    }
                    catch (Exception ex)
                    {
                        Loading.Visibility = System.Windows.Visibility.Hidden; // 隐藏加载圈
                        MsgBox.Show("保存过程中出错：" + ex.Message, "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }
                }
            }
            // Resets the project: a new empty collection bound to the list, the photo counter set
            // to 0, a new projectID with its QR code, recovery metadata cleared, filters and the
            // class list reset, and import enabled again.
            Loading.Visibility = System.Windows.Visibility.Visible;
            AboutImportExcel.Visibility = System.Windows.Visibility.Visible;
            AdQrcode.Visibility = System.Windows.Visibility.Visible;
            Loading.Visibility = System.Windows.Visibility.Hidden;
            studentListView.Visibility = System.Windows.Visibility.Hidden;
            // A new collection instance replaces the old one instead of being cleared, so
            // ItemsSource has to be assigned again.
            students = new ObservableCollection<Student>();
            studentListView.ItemsSource = students;
            havePhotoedStudentNumbers = 0;
            // The ID is created before ShowPhoneQrCode, because the QR code is built from the new
            // projectID.
            projectID = crypto.createProjectID();
            ShowPhoneQrCode(projectID);// 随后开启专属二维码的显示
            ClearRecoveryBatchMetadata(true);
            ClearSessionRecoveryMetadata(true);
            PopulateClassComboBox(null);
            ResetListFilters();
            RefreshListView();
            ButtonImportData.IsEnabled = true;
            MsgBox.Show("新项目已就绪，请导入数据开始工作。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Returns the selected option key, or null when the dialog is cancelled. The window
        /// becomes the owner only while it is visible; otherwise the dialog is topmost and centred
        /// on screen. The backdrop is restored in finally, even if ShowDialog throws.
        /// </summary>
        private string ShowBulkDeleteDialog(bool hasSpecificClassFilter)
        {
            BulkDeleteDialog dialog = new BulkDeleteDialog(
                hasSpecificClassFilter ? ("当前范围：" + currentClassFilter) : "当前范围：全部班级",
                BuildBulkDeleteOptions(hasSpecificClassFilter));

            if (this.IsVisible)
            {
                dialog.Owner = this;
            }
            else
            {
                dialog.Topmost = true;
                dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }

            try
            {
                DialogBackdropHelper.ApplyModalBackdrop(dialog.Owner);
                return dialog.ShowDialog() == true ? dialog.SelectedActionKey : null;
            }
            finally
            {
                DialogBackdropHelper.RestoreModalBackdrop(dialog.Owner);
            }
        }

        /// <summary>
        /// With a class filter, the list offers class photos, all photos and class data. Without
        /// one, it offers only all photos. The all-data option is always added last, so the options
        /// run from lowest to highest risk, as their badges say.
        /// </summary>
        private List<BulkDeleteOption> BuildBulkDeleteOptions(bool hasSpecificClassFilter)
        {
            List<BulkDeleteOption> options = new List<BulkDeleteOption>();
            if (hasSpecificClassFilter)
            {
                options.Add(CreateBulkDeleteOption(
                    BulkDeleteCurrentClassPhotos,
                    "删除本班照片",
                    "保留本班名单，只清空照片",
                    "保留名单",
                    "#FFFFFF",
                    "#D9DEE6",
                    "#333333",
                    "#6B7280",
                    "#F3F4F6",
                    "#6B7280"));
                options.Add(CreateBulkDeleteOption(
                    BulkDeleteAllPhotos,
                    "删除全部照片",
                    "保留全部名单，只清空照片",
                    "整项目",
                    "#FFF8ED",
                    "#F3C98B",
                    "#9A5B13",
                    "#9C6A2C",
                    "#FDECCF",
                    "#9A5B13"));
                options.Add(CreateBulkDeleteOption(
                    BulkDeleteCurrentClassData,
                    "删除本班学生和照片",
                    "移除本班名单及全部照片",
                    "危险",
                    "#FFF5F5",
                    "#F2B8B5",
                    "#A53A34",
                    "#8A4F4A",
                    "#FDE3E1",
                    "#A53A34"));
            }
            else
            {
                options.Add(CreateBulkDeleteOption(
                    BulkDeleteAllPhotos,
                    "删除全部照片",
                    "保留全部名单，只清空照片",
                    "整项目",
                    "#FFF8ED",
                    "#F3C98B",
                    "#9A5B13",
                    "#9C6A2C",
                    "#FDECCF",
                    "#9A5B13"));
            }

            options.Add(CreateBulkDeleteOption(
                BulkDeleteAllData,
                "删除全部学生和照片",
                "清空整个项目的名单和照片",
                "最高风险",
                "#FFF1F0",
                "#FF8A8C",
                "#B42318",
                "#A85D59",
                "#FEE4E2",
                "#B42318"));

            return options;
        }

        private BulkDeleteOption CreateBulkDeleteOption(
            string key,
            string title,
            string description,
            string badgeText,
            string backgroundColor,
            string borderColor,
            string titleColor,
            string descriptionColor,
            string badgeBackgroundColor,
            string badgeForegroundColor)
        {
            return new BulkDeleteOption
            {
                Key = key,
                Title = title,
                Description = description,
                BadgeText = badgeText,
                BackgroundBrush = CreateBrush(backgroundColor),
                BorderBrush = CreateBrush(borderColor),
                TitleBrush = CreateBrush(titleColor),
                DescriptionBrush = CreateBrush(descriptionColor),
                BadgeBackground = CreateBrush(badgeBackgroundColor),
                BadgeForeground = CreateBrush(badgeForegroundColor)
            };
        }

        /// <summary>
        /// BrushConverter parses "#RRGGBB" strings into a SolidColorBrush; an unparsable string
        /// throws.
        /// </summary>
        private System.Windows.Media.SolidColorBrush CreateBrush(string hexColor)
        {
            return (System.Windows.Media.SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFromString(hexColor);
        }

        /// <summary>
        /// The class-scoped messages insert currentClassFilter. An unknown action key returns null.
        /// </summary>
        private string GetBulkDeleteConfirmMessage(string action)
        {
            switch (action)
            {
                case BulkDeleteCurrentClassData:
                    return $"将删除【{currentClassFilter}】全部学生信息及照片，无法恢复，是否继续？";
                case BulkDeleteCurrentClassPhotos:
                    return $"将删除【{currentClassFilter}】全部照片，学生信息会保留，是否继续？";
                case BulkDeleteAllData:
                    return "将删除当前项目全部学生信息及照片，无法恢复，是否继续？";
                case BulkDeleteAllPhotos:
                    return "将删除当前项目全部照片，学生信息会保留，是否继续？";
                default:
                    return null;
            }
        }

        /// <summary>
        /// Returns an empty list when there is no filter or the filter is "全部班级". Class names are
        /// compared with ordinal, case-insensitive matching.
        /// </summary>
        private System.Collections.Generic.List<Student> GetStudentsInCurrentClass()
        {
            if (students == null || string.IsNullOrWhiteSpace(currentClassFilter) || currentClassFilter == "全部班级")
            {
                return new System.Collections.Generic.List<Student>();
            }

            return students
                .Where(s => string.Equals(s.className, currentClassFilter, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        /// <summary>
        /// A null source gives an empty list, and null entries are skipped, so callers can use the
        /// result without checks.
        /// </summary>
        private List<Student> GetStudentsWithPhotos(IEnumerable<Student> source)
        {
            return source == null
                ? new List<Student>()
                : source.Where(s => s != null && s.studentState == true).ToList();
        }

        /// <summary>
        /// Compares by UUID rather than by reference, so the selected student is found even when
        /// the removed list holds different instances. On a match it clears the selection and hides
        /// the tip.
        /// </summary>
        private void ClearCurrentSelectionIfNeeded(IEnumerable<Student> removedStudents)
        {
            if (removedStudents == null)
            {
                return;
            }

            if (student != null && removedStudents.Any(s => s.UUID == student.UUID))
            {
                student = null;
                Tips.Visibility = System.Windows.Visibility.Hidden;
            }
        }

        /// <summary>
        /// Renumbers studentID to each student's position. For example, after the middle one of
        /// three students is removed, the old "2" becomes "1". students must not be null.
        /// </summary>
        private void ReindexStudentIds()
        {
            for (int i = 0; i < students.Count; i++)
            {
                students[i].studentID = i.ToString();
            }
        }

        /// <summary>
        /// For each photographed student, adds the current photo path and the backup photo path
        /// given by fo, skipping blank ones. Two photographed students give at most four paths.
        /// Whether the files exist is not checked here.
        /// </summary>
        private System.Collections.Generic.List<string> CollectStudentPhotoPaths(IEnumerable<Student> sourceStudents, Crypto localCrypto)
        {
            System.Collections.Generic.List<string> photoPaths = new System.Collections.Generic.List<string>();
            if (sourceStudents == null)
            {
                return photoPaths;
            }

            foreach (Student studentItem in sourceStudents)
            {
                if (studentItem != null && studentItem.studentState == true)
                {
                    string currentPath = fo.getPictureAdress(studentItem, localCrypto);
                    string backupPath = fo.getBakPictureAdress(studentItem, localCrypto);
                    if (!string.IsNullOrWhiteSpace(currentPath))
                    {
                        photoPaths.Add(currentPath);
                    }
                    if (!string.IsNullOrWhiteSpace(backupPath))
                    {
                        photoPaths.Add(backupPath);
                    }
                }
            }

            return photoPaths;
        }
    }

    #endregion 功能按钮区
}
