/*
 * Part of the main window's code-behind: crop-box editing over a photo preview, saving the crop as
 * a student's photo, photo size-limit settings, cloud photo sync for phone collection,
 * local-versus-cloud photo conflict prompts, and the WeChat bind, unbind and licence-migration
 * menu. Mouse handlers set a drag mode and snapshot the crop box at mouse-down, and each mouse
 * move rebuilds _cropRect from that snapshot. The background sync runs on a timer that reads
 * _syncManager, projectID and the pause flag. It re-checks those after every await, so a project
 * switch or a user pause stops stale work. Sync code running off the UI thread reaches the UI only
 * through Dispatcher, including conflict questions, which are queued and shown one at a time.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using RALNERA.Controls;
using static RALNERA.LicenseManager;
using static RALNERA.MsgBox;
using File = System.IO.File;
using Point = System.Windows.Point;
using Size = System.Windows.Size;

namespace RALNERA
{
    /// <summary>
    /// MainWindow.xaml的交互逻辑
    /// </summary>
    /// 
    public partial class MainWindow : Window
    {        
        /// <summary>
        /// 获取照片上传前压缩大小
        /// 返回格式 int 小于100000，Kbytes，按此单位进行压缩，大于等于100000则为不压缩
        /// </summary>
        /// <returns></returns>
        public int getPhotoMaxCompressSize(int photoSizeSelectIndex)
        {
            // Maps a size-option index to an upload limit in KB, for example index 2 gives 30 and
            // index 11 gives 500. Index 12 returns 1048576, which is at least 100000 and so means
            // no compression. Any index outside 0 to 12 falls back to 30.
            switch (photoSizeSelectIndex)
            {
                case 0: return 15;
                case 1: return 20;
                case 2: return 30;
                case 3: return 40;
                case 4: return 50;
                case 5: return 60;
                case 6: return 100;
                case 7: return 120;
                case 8: return 150;
                case 9: return 200;
                case 10: return 300;
                case 11: return 500;
                case 12: return 1048576;//不限大小
                default: return 30;
            }
        }
        /// <summary>
        /// 从配置文件获取照片压缩大小的索引
        /// 返回格式 int
        /// </summary>
        /// <returns></returns>
        public int getPhotoMaxCompressSizeIndexFromConfig()
        {
            // Reads the saved option as a string and accepts only the exact texts "0" to "12". A
            // missing, blank or unrecognised value gives 0, so the result is always a valid index
            // for getPhotoMaxCompressSize.
            switch (fo.getDataFromConfig("photoSizeSelect"))
            {
                case "0": return 0;
                case "1": return 1;
                case "2": return 2;
                case "3": return 3;
                case "4": return 4;
                case "5": return 5;
                case "6": return 6;
                case "7": return 7;
                case "8": return 8;
                case "9": return 9;
                case "10": return 10;
                case "11": return 11;
                case "12": return 12;//不限大小
                default: return 0;
            }
        }
        /// <summary>
        /// 获取配置文件的照片压缩大小现显示的文本信息
        /// </summary>
        /// <returns></returns>
        public string getPhotoMaxCompressSizeTextInfo()
        {
            var index = getPhotoMaxCompressSizeIndexFromConfig();
            // The labels follow the same index order as getPhotoMaxCompressSize, so index 4 shows
            // "50KB以内" and compresses to 50 KB. Both switches must be edited together when an
            // option is added.
            switch (index)
            {
                case 0: return "15KB以内";
                case 1: return "20KB以内";
                case 2: return "30KB以内";
                case 3: return "40KB以内";
                case 4: return "50KB以内";
                case 5: return "60KB以内";
                case 6: return "100KB以内";
                case 7: return "120KB以内";
                case 8: return "150KB以内";
                case 9: return "200KB以内";
                case 10: return "300KB以内";
                case 11: return "500KB以内";
                case 12: return "不限大小";
                default: return "30KB以内";
            }
        }

        private void onCloseMiniAppSplash(object sender, RoutedEventArgs e)
        {
            MiniAppSplash.Visibility = Visibility.Hidden;
        }

        private void onShowMinAppSplash(object sender, RoutedEventArgs e)
        {
            MiniAppSplash.Visibility = Visibility.Visible;
        }
        private void onAddPhotoResultCancel(object sender, RoutedEventArgs e)
        {
            // The drag is ended first so that mouse capture is released before the preview hides.
            // Clearing cropPhotoPath makes onCropSubmit do nothing until a new photo is loaded.
            EndCropDrag();
            cropPhotoPath = "";
            AddedPhotoPreview.Visibility = Visibility.Hidden;
        }

        private void BeginCropDrag(CropDragMode mode, MouseButtonEventArgs e)
        {
            // With no crop box there is nothing to drag, so no capture is taken and the event
            // stays unhandled.
            if (_cropRect.IsEmpty)
            {
                return;
            }

            _cropDragMode = mode;
            // The start point and start rectangle are snapshots. Every later mouse move recomputes
            // the box from them, so the result depends only on the total pointer offset and not on
            // the number of move events.
            _cropDragStartPoint = e.GetPosition(AddPhotoPreviewImageContainer);
            _cropDragStartRect = _cropRect;
            // Capturing the mouse on the preview keeps move and button-up events arriving after
            // the pointer leaves the small handle or the image.
            AddedPhotoPreview.CaptureMouse();
            e.Handled = true;
        }

        private void EndCropDrag()
        {
            // Setting the mode back to None makes onCropMouseMove ignore further moves. The
            // capture check avoids releasing a capture this element does not hold.
            _cropDragMode = CropDragMode.None;
            _cropDragStartRect = Rect.Empty;
            if (AddedPhotoPreview.IsMouseCaptured)
            {
                AddedPhotoPreview.ReleaseMouseCapture();
            }
        }

        private void onCropHandleMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Each handle names its role in a string Tag. A sender that is not a FrameworkElement,
            // or has no string Tag, starts nothing.
            if (!(sender is System.Windows.FrameworkElement fe && fe.Tag is string tag))
            {
                return;
            }

            CropDragMode mode = CropDragMode.None;
            switch (tag)
            {
                case "TopLeft": mode = CropDragMode.TopLeft; break;
                case "Top": mode = CropDragMode.Top; break;
                case "TopRight": mode = CropDragMode.TopRight; break;
                case "Right": mode = CropDragMode.Right; break;
                case "BottomRight": mode = CropDragMode.BottomRight; break;
                case "Bottom": mode = CropDragMode.Bottom; break;
                case "BottomLeft": mode = CropDragMode.BottomLeft; break;
                case "Left": mode = CropDragMode.Left; break;
            }

            // An unrecognised tag leaves the mode as None, so no drag begins.
            if (mode != CropDragMode.None)
            {
                BeginCropDrag(mode, e);
            }
        }

        private void onAddedPhotoPreviewBorderMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A press on the crop box body, rather than on a handle, drags the whole box.
            BeginCropDrag(CropDragMode.Move, e);
        }

        private Rect MoveCropRect(Point currentPoint)
        {
            // Translates the start rectangle by the pointer offset and keeps its size, then clamps
            // it inside the displayed image. For example, with image bounds from 0 to 300, a box
            // starting at left 100 and 120 wide, and a drag of +150, newLeft becomes 250. It is
            // then clamped to 300 - 120 = 180.
            var bounds = GetPreviewImageRect();
            var deltaX = currentPoint.X - _cropDragStartPoint.X;
            var deltaY = currentPoint.Y - _cropDragStartPoint.Y;
            var newLeft = _cropDragStartRect.Left + deltaX;
            var newTop = _cropDragStartRect.Top + deltaY;

            // The upper limit keeps the far edge inside the bounds and the outer Max keeps the
            // near edge inside. If the box were wider than the bounds, Max would win and pin it to
            // bounds.Left.
            newLeft = Math.Max(bounds.Left, Math.Min(newLeft, bounds.Right - _cropDragStartRect.Width));
            newTop = Math.Max(bounds.Top, Math.Min(newTop, bounds.Bottom - _cropDragStartRect.Height));

            return new Rect(newLeft, newTop, _cropDragStartRect.Width, _cropDragStartRect.Height);
        }

        private Rect ResizeFromCorner(Point currentPoint, bool dragLeft, bool dragTop)
        {
            // Resizes from a corner while the opposite corner stays fixed. The wanted and largest
            // sizes are both passed through FitAspectWithinBox, and the result is then pushed up
            // to the minimum crop size and capped at the room left inside the image.
            var bounds = GetPreviewImageRect();
            var minSize = GetMinCropSize();
            // The anchor is the corner diagonally opposite the dragged one, for example the
            // bottom-right corner when dragging top-left.
            var anchorX = dragLeft ? _cropDragStartRect.Right : _cropDragStartRect.Left;
            var anchorY = dragTop ? _cropDragStartRect.Bottom : _cropDragStartRect.Top;
            // These values go negative when the pointer crosses past the anchor. The Max(0, …)
            // below turns that into zero, so the box never flips to the other side.
            var desiredWidth = dragLeft ? anchorX - currentPoint.X : currentPoint.X - anchorX;
            var desiredHeight = dragTop ? anchorY - currentPoint.Y : currentPoint.Y - anchorY;
            // The largest room is the distance from the anchor to the image edge in the drag
            // direction.
            var maxWidth = dragLeft ? anchorX - bounds.Left : bounds.Right - anchorX;
            var maxHeight = dragTop ? anchorY - bounds.Top : bounds.Bottom - anchorY;
            var desiredSize = FitAspectWithinBox(Math.Max(0, desiredWidth), Math.Max(0, desiredHeight));
            var boundedSize = FitAspectWithinBox(maxWidth, maxHeight);

            // Raising to the minimum comes before the bound check, so a box that the minimum makes
            // too big is then cut down to the bounded size.
            var newWidth = Math.Max(desiredSize.Width, minSize.Width);
            var newHeight = Math.Max(desiredSize.Height, minSize.Height);

            // If either side would leave the image, the box takes the largest size that fits from
            // the anchor.
            if (newWidth > boundedSize.Width || newHeight > boundedSize.Height)
            {
                newWidth = boundedSize.Width;
                newHeight = boundedSize.Height;
            }

            // Zero room, for example an anchor sitting on the image edge, returns the unchanged
            // start box instead of a degenerate one.
            if (newWidth <= 0 || newHeight <= 0)
            {
                return _cropDragStartRect;
            }

            // If the bound cut made the box smaller than the minimum but the room can hold the
            // minimum, the minimum size is used. When even the room is below the minimum, the
            // smaller bounded size is kept.
            if ((newWidth < minSize.Width || newHeight < minSize.Height)
                && boundedSize.Width >= minSize.Width
                && boundedSize.Height >= minSize.Height)
            {
                newWidth = minSize.Width;
                newHeight = minSize.Height;
            }

            // The left or top edge is placed from the fixed anchor so that the opposite corner
            // does not move.
            var left = dragLeft ? anchorX - newWidth : anchorX;
            var top = dragTop ? anchorY - newHeight : anchorY;
            return new Rect(left, top, newWidth, newHeight);
        }

        private Rect ResizeFromVerticalEdge(Point currentPoint, bool dragTop)
        {
            // Handles the top or bottom handle: the height follows the pointer, and the width
            // follows from the aspect ratio while staying centred on the box's original horizontal
            // centre.
            var bounds = GetPreviewImageRect();
            var minSize = GetMinCropSize();
            // 以水平方向的几何中心为锚点，避免未约束的水平边跑出画布
            var anchorX = _cropDragStartRect.Left + _cropDragStartRect.Width / 2.0;
            var anchorY = dragTop ? _cropDragStartRect.Bottom : _cropDragStartRect.Top;
            // Measured from the fixed opposite edge, so dragging the top handle upward gives a
            // larger positive height.
            var desiredHeight = dragTop ? anchorY - currentPoint.Y : currentPoint.Y - anchorY;
            var maxHeight = dragTop ? anchorY - bounds.Top : bounds.Bottom - anchorY;
            // 宽 = 2 * 距水平中线较近的一端的距离，确保矩形完全落在画布内
            var maxWidth = 2.0 * Math.Min(anchorX - bounds.Left, bounds.Right - anchorX);
            var boundedSize = FitAspectWithinBox(maxWidth, maxHeight);

            // 先按拖动方向算一个高度，再用比例反算宽度
            var desiredHeightClamped = Math.Max(Math.Max(0, desiredHeight), minSize.Height);
            var newHeight = desiredHeightClamped;
            // The ratio is width over height here. For example, a ratio of 0.75 and a height of
            // 200 give a width of 150.
            var newWidth = newHeight * _targetCropAspectRatio;

            // With maxWidth limited to twice the nearer side distance, a box near the left edge is
            // capped by that edge even though the pointer only moved vertically.
            if (newWidth > boundedSize.Width || newHeight > boundedSize.Height)
            {
                newWidth = boundedSize.Width;
                newHeight = boundedSize.Height;
            }

            if (newWidth <= 0 || newHeight <= 0)
            {
                return _cropDragStartRect;
            }

            if ((newWidth < minSize.Width || newHeight < minSize.Height)
                && boundedSize.Width >= minSize.Width
                && boundedSize.Height >= minSize.Height)
            {
                newWidth = minSize.Width;
                newHeight = minSize.Height;
            }

            // Half the width on each side of anchorX keeps the box centred where it started.
            var left = anchorX - newWidth / 2.0;
            var top = dragTop ? anchorY - newHeight : anchorY;
            return new Rect(left, top, newWidth, newHeight);
        }

        private Rect ResizeFromHorizontalEdge(Point currentPoint, bool dragLeft)
        {
            // The mirror of ResizeFromVerticalEdge for the left and right handles: the width
            // follows the pointer, the height comes from the ratio, and the box stays centred on
            // its original vertical midline.
            var bounds = GetPreviewImageRect();
            var minSize = GetMinCropSize();
            // 以垂直方向的几何中心为锚点，避免未约束的垂直边跑出画布
            var anchorY = _cropDragStartRect.Top + _cropDragStartRect.Height / 2.0;
            var anchorX = dragLeft ? _cropDragStartRect.Right : _cropDragStartRect.Left;
            var desiredWidth = dragLeft ? anchorX - currentPoint.X : currentPoint.X - anchorX;
            var maxWidth = dragLeft ? anchorX - bounds.Left : bounds.Right - anchorX;
            // 高 = 2 * 距垂直中线较近的一端的距离，确保矩形完全落在画布内
            var maxHeight = 2.0 * Math.Min(anchorY - bounds.Top, bounds.Bottom - anchorY);
            var boundedSize = FitAspectWithinBox(maxWidth, maxHeight);

            // 先按拖动方向算一个宽度，再用比例反算高度
            var desiredWidthClamped = Math.Max(Math.Max(0, desiredWidth), minSize.Width);
            var newWidth = desiredWidthClamped;
            // Dividing by the width-over-height ratio gives the height. For example, a width of
            // 150 at 0.75 gives a height of 200.
            var newHeight = newWidth / _targetCropAspectRatio;

            if (newWidth > boundedSize.Width || newHeight > boundedSize.Height)
            {
                newWidth = boundedSize.Width;
                newHeight = boundedSize.Height;
            }

            if (newWidth <= 0 || newHeight <= 0)
            {
                return _cropDragStartRect;
            }

            if ((newWidth < minSize.Width || newHeight < minSize.Height)
                && boundedSize.Width >= minSize.Width
                && boundedSize.Height >= minSize.Height)
            {
                newWidth = minSize.Width;
                newHeight = minSize.Height;
            }

            var left = dragLeft ? anchorX - newWidth : anchorX;
            // Half the height goes above and half below anchorY, so the box stays vertically
            // centred where it started.
            var top = anchorY - newHeight / 2.0;
            return new Rect(left, top, newWidth, newHeight);
        }

        private void onCropMouseMove(object sender, MouseEventArgs e)
        {
            // Moves with no drag in progress are ignored.
            if (_cropDragMode == CropDragMode.None)
            {
                return;
            }

            // If the button was released where the up event never reached this element, the first
            // move afterwards ends the drag instead of continuing it.
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                EndCropDrag();
                return;
            }

            var currentPoint = e.GetPosition(AddPhotoPreviewImageContainer);
            // Starting from the snapshot means an unmatched mode leaves the box where it was when
            // the drag began.
            var newRect = _cropDragStartRect;

            // Corners pass two flags: dragLeft, then dragTop. Edge handles pick the vertical or
            // horizontal edge routine with one flag.
            switch (_cropDragMode)
            {
                case CropDragMode.Move:
                    newRect = MoveCropRect(currentPoint);
                    break;
                case CropDragMode.TopLeft:
                    newRect = ResizeFromCorner(currentPoint, true, true);
                    break;
                case CropDragMode.Top:
                    newRect = ResizeFromVerticalEdge(currentPoint, true);
                    break;
                case CropDragMode.TopRight:
                    newRect = ResizeFromCorner(currentPoint, false, true);
                    break;
                case CropDragMode.Right:
                    newRect = ResizeFromHorizontalEdge(currentPoint, false);
                    break;
                case CropDragMode.BottomRight:
                    newRect = ResizeFromCorner(currentPoint, false, false);
                    break;
                case CropDragMode.Bottom:
                    newRect = ResizeFromVerticalEdge(currentPoint, false);
                    break;
                case CropDragMode.BottomLeft:
                    newRect = ResizeFromCorner(currentPoint, true, false);
                    break;
                case CropDragMode.Left:
                    newRect = ResizeFromHorizontalEdge(currentPoint, true);
                    break;
            }

            // _cropRect is the only crop state. ApplyCropRectToUi is what moves the visible box,
            // so both steps are needed on every move.
            _cropRect = newRect;
            ApplyCropRectToUi();
            e.Handled = true;
        }

        private void onCropMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            EndCropDrag();
        }

        private void onCropSubmit(object sender, RoutedEventArgs e)
        {
            // Without a selected student there is nowhere to save the photo, so the user is
            // prompted and nothing is cropped.
            if (student == null)
            {
                MsgBox.Show("请先在右侧列表中选中一名学生，" + "\n然后再采集。", "操作提示", MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxStyle.Minimal);
                return;
            }
            // An empty path means no photo is loaded in the preview, so the submit does nothing.
            if (cropPhotoPath != "")
            {
                // 按预览区域与原图的比例，把裁剪框映射回原图坐标并限制在图像范围内
                var image = fo.compressImage(cropPhotoPath, 1600, 1600);
                var previewRect = GetPreviewImageRect();
                // One scale, taken from the widths, is used for both axes. For example, a bitmap
                // 1200 wide shown 400 wide gives a scale of 3, so a box 50 units from the
                // preview's left edge starts at pixel 150.
                var sourceScale = image.Width / previewRect.Width;
                var rawX = (_cropRect.Left - previewRect.Left) * sourceScale;
                var rawY = (_cropRect.Top - previewRect.Top) * sourceScale;
                var rawW = _cropRect.Width * sourceScale;
                var rawH = _cropRect.Height * sourceScale;
                // The origin is kept inside the bitmap, and the size is at least one pixel.
                int x = Math.Min(image.Width - 1, Math.Max(0, (int)Math.Round(rawX)));
                int y = Math.Min(image.Height - 1, Math.Max(0, (int)Math.Round(rawY)));
                int w = Math.Max(1, (int)Math.Round(rawW));
                int h = Math.Max(1, (int)Math.Round(rawH));
                // Width and height are then cut so the rectangle ends at the bitmap edge, which
                // keeps Clone from receiving an out-of-range rectangle.
                if (x + w > image.Width) w = image.Width - x;
                if (y + h > image.Height) h = image.Height - y;
                Rectangle rec = new Rectangle(x, y, w, h);
                Bitmap bmpCut = image.Clone(rec, image.PixelFormat);
                string saveFileName = fo.getPictureAdress(student, crypto);
                // 先记下旧照片的 MD5，交给 updatePhotoShow 处理
                string previousPhotoPath = (student.studentState && File.Exists(student.photoPath))
                                            ? student.photoPath
                                            : null;
                string previousPhotoMd5 = crypto.getFileMd5Hash(previousPhotoPath);
                // The crop is written to disk before updatePhotoShow, which receives the new file
                // name.
                fo.savePicture(saveFileName, bmpCut);
                bmpCut.Dispose();
                image.Dispose();
                updatePhotoShow(student, saveFileName, previousPhotoMd5);

                // 标记当前数据已修改
                MarkCurrentDataChanged();

                // Ending the drag and clearing the path return the preview to the same state as a
                // cancel.
                EndCropDrag();
                cropPhotoPath = "";
                // In guide mode the automation state records that a local photo was imported,
                // together with the student's name.
                if (GuideRuntime.IsGuideMode)
                    SetGuideAutomationState("Ready:LocalPhotoImported;Student=" + student?.studentName);
            }
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Centres the window on the primary screen using its design width and height.
            double screenWidth = SystemParameters.PrimaryScreenWidth;
            double screenHeight = SystemParameters.PrimaryScreenHeight;
            this.Left = (screenWidth - this.Width) / 2;
            this.Top = (screenHeight - this.Height) / 2;
            UpdateHomeTipsText();
            // Guide mode stops here, so the invite-code overlay is never injected while a guide
            // runs.
            if (GuideRuntime.IsGuideMode)
                return;
            InviteCodeOverlay.TryInjectOverlay(this);
            EnsureStartupPrivacyConsent();
            // A project opened from the command line is already loading, so nothing is recovered.
            if (!_isLaunchedFromFile)
                RecoverLastSessionOnStartup();
        }


        /// <summary>
        /// 屏蔽掉404界面
        /// </summary>
        private void onHide404(object sender, RoutedEventArgs e)
        {
            Error_404.Visibility = Visibility.Hidden;
            ThumbPhotoBoard.Visibility = Visibility.Visible;
            // The ignore404 flag is set when the user dismisses the error panel and the thumbnail
            // board is shown again.
            ignore404 = true;
        }
        /// <summary>
        /// 隐藏手机拍照页面
        /// </summary>
        private void onHideCameraPhone(object sender, RoutedEventArgs e)
        {
            CameraPhone.Visibility = Visibility.Hidden;
            ThumbPhotoBoard.Visibility = Visibility.Visible;
            BtnMobile.IsChecked = false;
            // The pause flag is what makes AutoSyncTimer_Tick and the download-only pull stop, so
            // it has to be set along with stopping the sync.
            _mobileCollectionPausedByUser = true;
            Set404MobileCollectionState(false);
            StopMobileCollectionSync();
        }

        private System.Threading.Tasks.Task<ConflictResolution> RequestConflictResolutionAsync(string studentName, string localBase, string serverMd5)
        {
            // Lets the sync code, which may run off the UI thread, ask the user about a conflict
            // and await the answer. The request's CompletionSource is completed later by
            // ResolveActiveConflictPrompt.
            var request = new ConflictPromptRequest
            {
                StudentName = studentName,
                LocalBaseMd5 = localBase,
                ServerMd5 = serverMd5
            };

            var enqueueAction = new System.Action(() =>
            {
                _conflictPromptQueue.Enqueue(request);
                if (_activeConflictPrompt == null)
                {
                    ShowNextConflictPrompt();
                }
            });

            // The queue and prompt controls are touched only on the UI thread, so calls from other
            // threads are posted to the Dispatcher.
            if (Dispatcher.CheckAccess())
            {
                enqueueAction();
            }
            else
            {
                Dispatcher.BeginInvoke(enqueueAction);
            }

            // The returned task stays incomplete until the user answers this prompt, or until an
            // earlier "apply to all" answer covers it.
            return request.CompletionSource.Task;
        }

        private void ShowNextConflictPrompt()
        {
            // Only one prompt is shown at a time. Later requests wait in the queue until the
            // active one is resolved.
            if (_activeConflictPrompt != null)
            {
                return;
            }

            if (_conflictPromptQueue.Count == 0)
            {
                // An empty queue hides the bar and resets the apply-to-all checkbox.
                ConflictPromptBar.Visibility = Visibility.Collapsed;
                ConflictPromptApplyAll.IsChecked = false;
                return;
            }

            // The dequeued request becomes the active prompt until a button resolves it.
            _activeConflictPrompt = _conflictPromptQueue.Dequeue();

            ConflictPromptTitle.Text = "照片冲突";
            ConflictPromptMessage.Text = _activeConflictPrompt.StudentName + "：本地和云端都有新照片，请选择保留哪一份。";
            ConflictPromptApplyAll.IsChecked = false;
            ConflictPromptBar.Visibility = Visibility.Visible;
        }

        private void ResolveActiveConflictPrompt(bool? overwriteCloud)
        {
            if (_activeConflictPrompt == null)
            {
                return;
            }

            var request = _activeConflictPrompt;
            // The active request is cleared before completing its task. This lets
            // ShowNextConflictPrompt move on, even if the awaiting code continues at once.
            _activeConflictPrompt = null;
            var resolution = new ConflictResolution
            {
                OverwriteCloud = overwriteCloud,
                ApplyToAll = ConflictPromptApplyAll.IsChecked == true
            };

            ConflictPromptBar.Visibility = Visibility.Collapsed;
            ConflictPromptApplyAll.IsChecked = false;
            // TrySetResult does not throw if the task was already completed.
            request.CompletionSource.TrySetResult(resolution);

            // With apply to all ticked, every request still queued gets the same choice without
            // being shown, and each is marked ApplyToAll.
            if (resolution.ApplyToAll)
            {
                while (_conflictPromptQueue.Count > 0)
                {
                    var queued = _conflictPromptQueue.Dequeue();
                    queued.CompletionSource.TrySetResult(new ConflictResolution
                    {
                        OverwriteCloud = resolution.OverwriteCloud,
                        ApplyToAll = true
                    });
                }
            }

            // Shows the next queued request, or hides the bar if none is left.
            ShowNextConflictPrompt();
        }

        /// <summary>
        /// Keeping the local photo means OverwriteCloud is true, keeping the cloud photo means
        /// false, and cancelling passes null.
        /// </summary>
        private void onConflictKeepLocal(object sender, RoutedEventArgs e) => ResolveActiveConflictPrompt(true);
        private void onConflictKeepCloud(object sender, RoutedEventArgs e) => ResolveActiveConflictPrompt(false);
        private void onConflictCancel(object sender, RoutedEventArgs e) => ResolveActiveConflictPrompt(null);

        /// <summary>
        /// 重启同步服务
        /// </summary>
        private void RestartSyncService(bool autoStartLoop = true)
        {
            // The old manager is stopped before it is dropped, so two managers never run at once.
            if (_syncManager != null)
            {
                _syncManager.Stop();
                _syncManager = null;
            }

            // With no project ID the method leaves _syncManager null, which the timer then treats
            // as having no mobile-collection sync running.
            if (string.IsNullOrEmpty(projectID)) return;

            // 初始化新的同步管理器
            _syncManager = new SyncManager(projectID);

            _syncManager.OnLog += (msg) =>
            {
                System.Console.WriteLine($"[同步服务] {msg}");
            };

            _syncManager.OnDownloadCompleted += SyncManager_OnDownloadCompleted;

            // Conflicts found by the manager are sent through the UI prompt queue, and the manager
            // receives the user's answer as a task.
            _syncManager.OnConflictResolved = (studentName, localBase, serverMd5) =>
            {
                return RequestConflictResolutionAsync(studentName, localBase, serverMd5);
            };

            // With autoStartLoop false the manager is created and wired up but its loop is not
            // started.
            if (autoStartLoop)
            {
                _syncManager.Start();
            }
        }

        private bool IsCurrentSyncContext(SyncManager syncManager, string projectId)
        {
            // True only if the manager is still the live one and belongs to the project now open.
            // Callers check this after each await so that results for a replaced manager or a
            // switched project are dropped.
            return ReferenceEquals(syncManager, _syncManager)
                && syncManager != null
                && syncManager.IsForProject(projectId)
                && string.Equals(projectId, projectID, StringComparison.OrdinalIgnoreCase);
        }

        private void SyncManager_OnDownloadCompleted(string uuid)
        {
            // The event can come from a background thread, so the student list and thumbnail are
            // updated on the UI thread.
            Dispatcher.BeginInvoke(new System.Action(() =>
            {
                var targetStudent = students.FirstOrDefault(s => s.UUID == uuid);

                if (targetStudent != null)
                {
                    // Reassigns the same path and marks the student as photographed. The thumbnail
                    // is refreshed only when that student is the selected one.
                    targetStudent.photoPath = targetStudent.photoPath;
                    targetStudent.studentState = true;

                    if (student != null && student.UUID == uuid)
                    {
                        updateThumbnailImageSoruce(targetStudent);
                    }
                }
            }));
        }

        private async Task RunDownloadOnlyPhotoSyncIfNeededAsync(string syncProjectId, bool force = false)
        {
            // This pull does nothing while the user has paused phone collection, or when phone
            // collection is not allowed for the project.
            if (_mobileCollectionPausedByUser || !CanUseMobileCollectionForProject(syncProjectId))
                return;
            // Unless forced, a pull is skipped if the last one began less than
            // CaptureBoxEdgeHitSize seconds ago.
            if (!force && DateTime.Now - _lastDownloadOnlySyncAt < TimeSpan.FromSeconds(CaptureBoxEdgeHitSize))
                return;
            if (students == null || students.Count == 0)
                return;

            Dictionary<string, object> snapshotStats;
            // The snapshot of the student list is what the server compares against. An empty
            // snapshot means there is nothing to pull.
            var currentList = CreateAutoSyncSnapshot(out snapshotStats);
            ReportAutoSyncSnapshotGuardIfNeeded(syncProjectId, snapshotStats);
            if (currentList.Count == 0)
                return;

            // The timestamp is set before the pull starts, so other calls made during a slow pull
            // are throttled too.
            _lastDownloadOnlySyncAt = DateTime.Now;
            var syncResult = await Task.Run(async () =>
            {
                return await DownloadOnlySyncService.PullServerPhotosAsync(syncProjectId, currentList);
            });

            // Pause and permission are checked again after the await, because the user or the
            // project may have changed while it ran.
            if (_mobileCollectionPausedByUser || !CanUseMobileCollectionForProject(syncProjectId))
            {
                return;
            }

            if (syncResult == null || syncResult.DownloadedUuids.Count == 0)
                return;
            // The results are thrown away if another project was opened while the pull ran.
            if (!string.Equals(syncProjectId, projectID, StringComparison.OrdinalIgnoreCase))
                return;

            int updatedCount = 0;
            // Blank UUIDs are skipped, and duplicates that differ only in letter case are counted
            // once.
            foreach (var downloadedUuid in syncResult.DownloadedUuids
                .Where(item => !string.IsNullOrWhiteSpace(item))
                .Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var targetStudent = students.FirstOrDefault(s => string.Equals(s.UUID, downloadedUuid, StringComparison.OrdinalIgnoreCase));
                if (targetStudent == null)
                    continue;

                targetStudent.photoPath = targetStudent.photoPath;
                targetStudent.studentState = true;
                if (student != null && string.Equals(student.UUID, downloadedUuid, StringComparison.OrdinalIgnoreCase))
                {
                    updateThumbnailImageSoruce(targetStudent);
                }
                updatedCount++;
            }

            if (updatedCount > 0)
            {
                // The photographed count is recomputed from all students rather than adding
                // updatedCount, so students already photographed are not counted twice.
                havePhotoedStudentNumbers = students.Count(s => s.studentState);
                RefreshListView();
                // Throttled: 服务器拉图成功不需要立即重写会话快照
                // （下一次拍照/重要操作会触发正常保存）
                ScheduleCurrentSessionSnapshotSave();
            }
        }

        /// <summary>
        /// 处理手机采集会话中的网络断线恢复逻辑。
        /// 处理 autosync/mobile-collect 手机采集会话是否继续运行。
        /// </summary>
        private async Task<bool> HandleMobileSyncNetworkRecoveryAsync(string syncProjectId)
        {
            // The online probe runs at most every 8 seconds. Between probes the last result is
            // returned.
            if (DateTime.Now - _lastMobileSyncOnlineProbeAt < TimeSpan.FromSeconds(8))
            {
                return _lastMobileSyncOnlineState;
            }

            _lastMobileSyncOnlineProbeAt = DateTime.Now;
            var isOnline = await NetworkService.IsOnlineAsync();
            // A recovery is a change from offline to online since the last probe.
            var recovered = isOnline && !_lastMobileSyncOnlineState;
            _lastMobileSyncOnlineState = isOnline;

            if (!isOnline)
            {
                return false;
            }

            if (recovered)
            {
                // After a recovery the connections are refreshed, and a forced pull skips the
                // throttle to fetch photos taken while offline.
                NetworkService.RefreshConnections();
                await RunDownloadOnlyPhotoSyncIfNeededAsync(syncProjectId, true);
            }

            return true;
        }

        /// <summary>
        /// 处理 AutoSyncTimer 定时器事件。
        /// 负责手机采集会话后台同步定时器执行。
        /// </summary>
        private async void AutoSyncTimer_Tick(object sender, EventArgs e)
        {
            // The reentrancy flag stops overlapping ticks while an earlier async tick is still
            // awaiting. Ticks are also skipped while an import recovery is busy.
            if (_autoSyncTickRunning || _isImportRecoveryBusy)
                return;

            // The manager and project are captured once, so the whole tick works on one context
            // and can tell when it has been replaced.
            var syncManager = _syncManager;
            var syncProjectId = projectID;
            // Phase and the counters only feed the error report and record how far the tick got.
            string phase = "prepare";
            int snapshotCount = 0;
            int pendingJobCount = -1;
            bool shouldRunHeavySync = false;
            Dictionary<string, object> snapshotStats = null;
            if (string.IsNullOrWhiteSpace(syncProjectId))
                return;

            _autoSyncTickRunning = true;
            try
            {
                // A user pause stops any running sync and ends the tick.
                if (_mobileCollectionPausedByUser)
                {
                    if (syncManager != null)
                    {
                        StopMobileCollectionSync();
                    }
                    return;
                }

                var mobileSyncOnline = await HandleMobileSyncNetworkRecoveryAsync(syncProjectId);
                if (!mobileSyncOnline)
                {
                    return;
                }

                // Without a manager, the tick either starts phone collection, when it is allowed
                // and there are students, or falls back to the throttled download-only pull.
                if (syncManager == null)
                {
                    // 当前并没有运行“手机采集会话”的同步器时，
                    // 定时器只允许两种事情继续发生：
                    // 1. 在合法条件下补启动手机采集；
                    // 2. 仍然保留一条 download-only 的轻量拉图链路。
                    if (CanUseMobileCollectionForProject(syncProjectId) && students != null && students.Count > 0)
                    {
                        phase = "start_mobile_sync";
                        await StartMobileCollectionSyncAsync(false);
                    }
                    else
                    {
                        phase = "download_only";
                        await RunDownloadOnlyPhotoSyncIfNeededAsync(syncProjectId);
                    }
                    return;
                }

                // A stale manager, replaced or from another project, is stopped. It is restarted
                // for the current project only if collection is allowed there.
                if (!IsCurrentSyncContext(syncManager, syncProjectId))
                {
                    StopMobileCollectionSync();
                    if (CanUseMobileCollectionForProject(syncProjectId) && students != null && students.Count > 0)
                    {
                        phase = "restart_mobile_sync";
                        await StartMobileCollectionSyncAsync(false);
                    }
                    return;
                }

                if (!CanUseMobileCollectionForProject(syncProjectId))
                {
                    StopMobileCollectionSync();
                    return;
                }

                if (students == null || students.Count == 0)
                    return;

                var currentList = CreateAutoSyncSnapshot(out snapshotStats);
                snapshotCount = currentList.Count;
                ReportAutoSyncSnapshotGuardIfNeeded(syncProjectId, snapshotStats);
                if (currentList.Count == 0)
                    return;

                phase = "fast_sync";
                // The fast sync runs on every tick. Permission and context are checked again
                // afterwards because the await can outlast a project switch.
                await syncManager.SyncCurrentProjectServerPhotosAsync(currentList);
                if (!CanUseMobileCollectionForProject(syncProjectId))
                {
                    StopMobileCollectionSync();
                    return;
                }

                if (!IsCurrentSyncContext(syncManager, syncProjectId))
                    return;

                pendingJobCount = syncManager.PendingJobCount;
                // The full sync runs only when the manager has no pending jobs and at least 20
                // seconds have passed since the last full sync finished.
                shouldRunHeavySync = pendingJobCount == 0 && DateTime.Now - _lastHeavySyncAt >= TimeSpan.FromSeconds(20);
                if (shouldRunHeavySync)
                {
                    if (!CanUseMobileCollectionForProject(syncProjectId))
                    {
                        StopMobileCollectionSync();
                        return;
                    }

                    phase = "heavy_sync";
                    await syncManager.SyncAllSmartAsync(currentList);
                    if (!CanUseMobileCollectionForProject(syncProjectId))
                    {
                        StopMobileCollectionSync();
                        return;
                    }

                    if (!IsCurrentSyncContext(syncManager, syncProjectId))
                        return;
                    // The timestamp is updated only after a full sync completes in the current
                    // context, so a sync dropped as stale is not counted.
                    _lastHeavySyncAt = DateTime.Now;
                }
            }
            catch (Exception exception)
            {
                // Any error is reported with the phase reached and the counts gathered, and the
                // next tick runs as usual.
                LogReporter.ReportHandled(
                    "AutoSyncTimer_Exception",
                    "自动同步时发生未预期异常，本次已跳过。",
                    exception,
                    BuildAutoSyncContext(
                        phase,
                        syncProjectId,
                        snapshotCount,
                        pendingJobCount,
                        shouldRunHeavySync,
                        snapshotStats));
            }
            finally
            {
                // Always cleared, even after an early return or an exception, so later ticks are
                // not blocked.
                _autoSyncTickRunning = false;
            }
        }

        // ─── 微信绑定菜单逻辑 ──────────────────────────────────

        /// <summary>
        /// 微信绑定菜单可见性：公务版按绑定状态显示「绑定微信」或「解绑」，其他版本显示「绑定微信」和「授权迁移」。
        /// </summary>
        private void UpdateWechatMenuVisibility()
        {
            // Without a loaded profile the menu items are left as they are.
            if (licenseManager?._currentProfile == null) return;
            int identityType = licenseManager._currentProfile.IdentityType;
            bool wxBound = licenseManager._currentProfile.WxBound;

            // Identity type 3 shows either bind or unbind, depending on WxBound, and never shows
            // migrate. Every other type shows bind and migrate.
            if (identityType == 3)
            {
                if (wxBound)
                {
                    MenuWxBind.Visibility = Visibility.Collapsed;
                    MenuWxUnbind.Visibility = Visibility.Visible;
                    MenuWxMigrate.Visibility = Visibility.Collapsed;
                }
                else
                {
                    MenuWxBind.Visibility = Visibility.Visible;
                    MenuWxUnbind.Visibility = Visibility.Collapsed;
                    MenuWxMigrate.Visibility = Visibility.Collapsed;
                }
            }
            else
            {
                MenuWxBind.Visibility = Visibility.Visible;
                MenuWxUnbind.Visibility = Visibility.Collapsed;
                MenuWxMigrate.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// 绑定微信菜单点击
        /// </summary>
        private void onMenuWechatBind(object sender, RoutedEventArgs e)
        {
            // Binding is refused for every identity type other than 3, and also when no profile is
            // loaded, with a message instead of the dialog.
            if (licenseManager?._currentProfile?.IdentityType != 3)
            {
                MsgBox.Show("【绑定微信】是公务版专属功能。\n\n您当前使用的版本暂不支持此功能，如需使用，请联系客服升级至公务版。", "绑定微信·公务版专属", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }

            var sn_code = licenseManager.GetSnCodeV3();
            var wechatDialog = new WechatBindDialog("bind", sn_code) { Owner = this };
            wechatDialog.ShowDialog();

            // On success the local profile is updated at once so the menu changes without waiting.
            // A background sync then refreshes the profile, and the menu is updated again on the
            // UI thread.
            if (wechatDialog.OperationSuccess)
            {
                if (licenseManager?._currentProfile != null)
                {
                    licenseManager._currentProfile.WxBound = true;
                    UpdateWechatMenuVisibility();
                }
                MsgBox.Show("微信绑定成功！\n更换电脑时可通过「更多 → 授权迁移」转移授权。", "绑定成功", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                // 静默同步云端数据
                _ = Task.Run(async () =>
                {
                    // Sync errors are ignored, and the menu is refreshed whether the sync
                    // succeeded or failed.
                    try { await licenseManager.SyncAndGetQuotaAsync(); } catch { }
                    Dispatcher.BeginInvoke(new Action(() => UpdateWechatMenuVisibility()));
                });
            }
        }

        /// <summary>
        /// 解绑微信菜单点击
        /// </summary>
        private void onMenuWechatUnbind(object sender, RoutedEventArgs e)
        {
            var currentNickname = "";
            // The current nickname is added to the confirmation text only when the profile has
            // one.
            if (!string.IsNullOrEmpty(licenseManager._currentProfile?.WxNickname))
                currentNickname = $"\n当前绑定的微信：{licenseManager._currentProfile.WxNickname}";

            // Anything except Yes cancels before the unbind dialog opens.
            if (MsgBox.Show($"解绑后将无法使用微信迁移功能。{currentNickname}\n\n确定要解绑吗？", "确认解绑", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            var sn_code = licenseManager.GetSnCodeV3();
            var wechatDialog = new WechatBindDialog("unbind", sn_code) { Owner = this };
            wechatDialog.ShowDialog();

            if (wechatDialog.OperationSuccess)
            {
                if (licenseManager?._currentProfile != null)
                {
                    licenseManager._currentProfile.WxBound = false;
                    UpdateWechatMenuVisibility();
                }
                MsgBox.Show("已成功解绑微信。\n如需迁移授权，请重新绑定微信。", "解绑成功", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                _ = Task.Run(async () =>
                {
                    try { await licenseManager.SyncAndGetQuotaAsync(); } catch { }
                    Dispatcher.BeginInvoke(new Action(() => UpdateWechatMenuVisibility()));
                });
            }
        }

        /// <summary>
        /// 授权迁移菜单点击（个人版微信扫码升级为公务版）
        /// </summary>
        private void onMenuWechatMigrate(object sender, RoutedEventArgs e)
        {
            var sn_code = licenseManager.GetSnCodeV3();
            var wechatDialog = new WechatBindDialog("migrate", sn_code) { Owner = this };
            wechatDialog.ShowDialog();

            if (wechatDialog.OperationSuccess)
            {
                if (licenseManager?._currentProfile != null)
                {
                    // A successful migration sets the profile to identity type 3 and bound, then
                    // updates the menu and the window title from the new identity.
                    licenseManager._currentProfile.IdentityType = 3;
                    licenseManager._currentProfile.WxBound = true;
                    UpdateWechatMenuVisibility();
                    Title = $"学籍拍照助手 | {licenseManager.GetDisplayInfo(ProfileInfoType.IdentityName)}";
                }
                MsgBox.Show("授权迁移成功！\n本机已升级为公务版，请享用。", "迁移成功", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                _ = Task.Run(async () =>
                {
                    try { await licenseManager.SyncAndGetQuotaAsync(); } catch { }
                    // After the background sync the menu and title are rebuilt, in case the
                    // server's profile differs from the values set locally.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        UpdateWechatMenuVisibility();
                        var newIdentity = licenseManager.GetDisplayInfo(ProfileInfoType.IdentityName);
                        Title = $"学籍拍照助手 | {newIdentity}";
                    }));
                });
            }
        }
    }
}
