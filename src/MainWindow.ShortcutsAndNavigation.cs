/*
 * Runs the main window's keyboard-first home screen. It covers a multi-step shortcut guide
 * overlay, student list navigation, and voice announcement of the current and next or previous
 * student. It also handles camera rotation and mirror toggles, saving the project to a file, and
 * menu actions such as the about box, privacy policy and the bundled masking tool. The guide
 * filters its full step list into an active list and stores completion as a config flag. While the
 * guide is visible it blocks list shortcuts and Space-release handling. Saving asks for
 * confirmation and a path, writes on a worker thread behind a loading mask, and clears the dirty
 * flag only when the write succeeds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Speech.Synthesis;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using FlashCap;
using Newtonsoft.Json;
using Microsoft.Win32;
using System.Windows.Threading;

namespace RALNERA
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns true only when Control and Shift are both held and the key maps to a demo, so
        /// the caller can skip its own handling. Alt is not checked, so Ctrl+Shift+Alt with a
        /// mapped key also matches.
        /// </summary>
        private bool TryHandleGuideDiagnosticShortcut(KeyEventArgs e)
        {
            bool ctrlDown = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
            bool shiftDown = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
            if (!ctrlDown || !shiftDown)
            {
                return false;
            }

            switch (e.Key)
            {
                case Key.P:
                    // The conflict request starts without being awaited and uses fixed sample name
                    // and code values; the discarded task means this handler does not observe its
                    // completion or errors.
                    _ = RequestConflictResolutionAsync("预览学生", "LOCAL123456", "SERVER654321");
                    break;
                case Key.U:
                    ShowGuideUploadProgressDialog();
                    break;
                case Key.A:
                    ShowGuideAiProcessProgressDialog();
                    break;
                case Key.C:
                    ShowGuideCopyProgressDialog();
                    break;
                case Key.E:
                    ShowGuideExportTrialPaywall();
                    break;
                case Key.R:
                    ShowGuideRotationPrompt();
                    break;
                case Key.K:
                    ShowGuideCamera404Prompt();
                    break;
                case Key.V:
                    ShowGuidePrivacyConsentDialog();
                    break;
                case Key.Y:
                    ShowGuidePaperOrderSuccess();
                    break;
                case Key.M:
                    ShowGuideMessageBox(MessageBoxStyle.Classic);
                    break;
                case Key.N:
                    ShowGuideMessageBox(MessageBoxStyle.Minimal);
                    break;
                case Key.S:
                    ShowGuideMessageBox(MessageBoxStyle.Structure);
                    break;
                case Key.I:
                    ShowGuideMessageBox(MessageBoxStyle.iOS);
                    break;
                case Key.G:
                    ShowGuideMessageBox(MessageBoxStyle.Ghost);
                    break;
                case Key.L:
                    ShowGuideMessageBox(MessageBoxStyle.Visual);
                    break;
                case Key.O:
                    ShowGuideMessageBox(MessageBoxStyle.Circle);
                    break;
                // Unmapped keys return false without setting Handled, so the keystroke still
                // reaches the normal list and capture handlers.
                default:
                    return false;
            }

            // Setting Handled keeps the same keystroke from also moving the student selection or
            // triggering a capture.
            e.Handled = true;
            return true;
        }

        private void ShowGuideUploadProgressDialog()
        {
            // Each demo creates fresh FileOperate and Crypto instances and opens the window
            // modeless and centred on this one. It then publishes a Ready state so automation can
            // tell the dialog is up.
            var uploadWindow = new Upload(this, new FileOperate(), new Crypto());
            uploadWindow.Owner = this;
            uploadWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            uploadWindow.Show();
            SetGuideAutomationState("Ready:UploadProgressDemo");
        }

        private void ShowGuideAiProcessProgressDialog()
        {
            // AiProcess receives null as its first argument here, so the demo runs without
            // whatever that argument normally supplies.
            var aiWindow = new AiProcess(null, this, new FileOperate(), new Crypto());
            aiWindow.Owner = this;
            aiWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            aiWindow.Show();
            SetGuideAutomationState("Ready:AiProcessProgressDemo");
        }

        private void ShowGuideCopyProgressDialog()
        {
            var copyWindow = new CopyFile();
            copyWindow.Owner = this;
            copyWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            copyWindow.Show();
            SetGuideAutomationState("Ready:CopyProgressDemo");
        }

        private void ShowGuideExportTrialPaywall()
        {
            // The paywall lives on the image output view; when that view is absent, the automation
            // state records the reason instead of showing anything.
            if (imageOutput == null)
            {
                SetGuideAutomationState("Error:ExportTrialPaywallDemo;Reason=NoImageOutputView");
                return;
            }

            imageOutput.ShowGuideTrialExportPaywall();
        }

        private void ShowGuideRotationPrompt()
        {
            // Only the overlay is shown; no rotation changes until onConfirmRotationTarget runs.
            RotationGuideOverlay.Visibility = Visibility.Visible;
            SetGuideAutomationState("Ready:RotationGuideDemo");
        }

        private void ShowGuideCamera404Prompt()
        {
            // Turns mobile collection off and hides the thumbnail board and side tools so the
            // camera-missing panel stands alone. Nothing in this method restores them afterwards.
            Set404MobileCollectionState(false);
            Error_404.Visibility = Visibility.Visible;
            ThumbPhotoBoard.Visibility = Visibility.Collapsed;
            SideBarTools.Visibility = Visibility.Collapsed;
            SetGuideAutomationState("Ready:Camera404Demo");
        }

        private void ShowGuidePrivacyConsentDialog()
        {
            var privacyDialog = new PrivacyPolicyDialog(requireConsent: true);
            privacyDialog.Owner = this;
            privacyDialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            privacyDialog.Show();
            SetGuideAutomationState("Ready:PrivacyConsentDemo");
        }

        private void ShowGuidePaperOrderSuccess()
        {
            // Acts only when the print area currently hosts a PaperPhoto view, passing a fixed
            // demo order number into its success flow; any other content reports an error state.
            if (PrintPhotoContent.Content is PaperPhoto paperPhotoView)
            {
                paperPhotoView.ProcessSuccessOrder("DEMO202605040001");
                return;
            }

            SetGuideAutomationState("Error:PaperOrderSuccessDemo;Reason=NoPaperPhotoView");
        }

        private void ShowGuideMessageBox(MessageBoxStyle style)
        {
            // The state is published before the box is shown, so automation sees it even while the
            // box is open.
            SetGuideAutomationState("Ready:MessageBoxDemo;Style=" + style.ToString());
            var buttons = new List<MsgButton>
            {
                new MsgButton("确定", MessageBoxResult.OK, BtnStyle.Primary)
            };
            MsgBox.ShowWithCheckBox(
                "这是教程模式下的提示弹窗，用于验证文档生成时能识别提示、复选框和关闭按钮。",
                "教程模式提示",
                MsgIcon.Info,
                buttons,
                "不再提示此类消息",
                false,
                style);
        }

        private string GetShortcutSummaryTip()
        {
            return "快捷键：↑↓切换学生 · Enter拍照 · 按住Space预览";
        }

        private bool HasStudentsForShortcutGuide()
        {
            // Treats both a null and an empty student list as having no students.
            return students != null && students.Count > 0;
        }

        private bool HasSeenShortcutGuide()
        {
            try
            {
                if (fo == null)
                {
                    return false;
                }
                // Only the exact ordinal value "1" under ShortcutGuideVersionKey counts as seen. A
                // missing file operator, a missing key or a read exception all return false, so
                // the guide may show again rather than fail.
                return string.Equals(fo.getDataFromConfig(ShortcutGuideVersionKey), "1", StringComparison.Ordinal);
            }
            catch
            {
                return false;
            }
        }

        private void MarkShortcutGuideSeen()
        {
            try
            {
                // Write failures are swallowed. In that case the guide stays suppressed only for
                // this session, through _hasAutoShownShortcutGuideThisSession.
                fo?.saveDataToConfig(ShortcutGuideVersionKey, "1");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Picks the tip in priority order. A selected student comes first, with text that depends
        /// on whether that student is already photographed. Next is the shortcut summary when
        /// students exist and the guide has been seen. Otherwise the tip shows the import
        /// instruction.
        /// </summary>
        private void UpdateHomeTipsText()
        {
            Tips.Visibility = Visibility.Visible;
            if (student != null)
            {
                if (student.studentState)
                {
                    TipsContent.Text = "当前学生:" + student.className + " " + student.studentName + ", 提示：按住【空格键】预览已拍照片， 释放【空格键】返回照片采集器";
                }
                else
                {
                    TipsContent.Text = "当前学生: " + student.className + " " + student.studentName + ", 快捷键：【Enter键】拍照， 【方向键↓】下一位， 【方向键↑】上一位";
                }
                return;
            }

            if (HasStudentsForShortcutGuide() && HasSeenShortcutGuide())
            {
                TipsContent.Text = GetShortcutSummaryTip();
            }
            else
            {
                TipsContent.Text = " 提示：编辑【数据模板】，点击右侧【导入数据】按钮导入学生数据";
            }
        }

        private bool CanShowShortcutGuide()
        {
            // The guide only appears over the main view with no edit or add overlay open, because
            // its highlights point at main-view controls.
            return MainView.Visibility == Visibility.Visible
                && StudentEditOverlay.Visibility != Visibility.Visible
                && StudentAddOverlay.Visibility != Visibility.Visible;
        }

        /// <summary>
        /// Decides whether step 0, the import step, is kept. With no students, it is kept whenever
        /// the import button is visible. With students loaded, the button must also be enabled and
        /// the session must not be a recovery.
        /// </summary>
        private bool ShouldIncludeImportGuideStep()
        {
            if (!HasStudentsForShortcutGuide())
            {
                return ButtonImportData != null && ButtonImportData.IsVisible;
            }

            return ButtonImportData != null
                && ButtonImportData.IsVisible
                && ButtonImportData.IsEnabled
                && !isRecovery;
        }

        /// <summary>
        /// Rebuilds the active list from scratch each time, dropping only index 0 when the import
        /// step is excluded. Example: five defined steps with students loaded in recovery give four
        /// active steps, starting at original step 1.
        /// </summary>
        private void BuildActiveShortcutGuideSteps()
        {
            _activeShortcutGuideSteps.Clear();
            for (var i = 0; i < _shortcutGuideSteps.Count; i++)
            {
                if (i == 0 && !ShouldIncludeImportGuideStep())
                {
                    continue;
                }

                _activeShortcutGuideSteps.Add(_shortcutGuideSteps[i]);
            }
        }

        private IReadOnlyList<ShortcutGuideStep> GetCurrentShortcutGuideSteps()
        {
            // Falls back to the full list when the active list is empty, for instance after
            // CloseShortcutGuide has cleared it. Step lookups therefore always have steps to
            // index.
            return _activeShortcutGuideSteps.Count > 0 ? _activeShortcutGuideSteps : _shortcutGuideSteps;
        }

        /// <summary>
        /// Automatic showing is skipped in guide mode, before _isShortcutGuideAutoReady is set,
        /// after one automatic show this session, once the config says seen, or when a blocking
        /// overlay is open. The cheap flag checks run before the config read.
        /// </summary>
        private void TryShowShortcutGuideIfNeeded()
        {
            if (GuideRuntime.IsGuideMode)
            {
                return;
            }

            if (!_isShortcutGuideAutoReady)
            {
                return;
            }

            if (_hasAutoShownShortcutGuideThisSession)
            {
                return;
            }

            if (HasSeenShortcutGuide())
            {
                return;
            }

            if (!CanShowShortcutGuide())
            {
                return;
            }

            ShowShortcutGuide(false);
        }

        private void ShowShortcutGuide(bool force)
        {
            // force is true only from the reopen menu, which bypasses the seen flag. Visibility
            // conditions and a non-empty step list are still required.
            if (!force && HasSeenShortcutGuide())
            {
                return;
            }

            if (!CanShowShortcutGuide())
            {
                return;
            }

            BuildActiveShortcutGuideSteps();
            if (_activeShortcutGuideSteps.Count == 0)
            {
                return;
            }

            // The session flag is set even on a forced show, so the automatic path will not pop
            // the guide again afterwards.
            _hasAutoShownShortcutGuideThisSession = true;
            // While this flag is true, the close button and Escape do nothing. It stays true until
            // CloseShortcutGuide runs, so finishing the last step with Next is the only way out.
            _isShortcutGuideMandatory = true;
            _currentShortcutGuideStepIndex = 0;
            ShortcutGuideOverlay.Visibility = Visibility.Visible;
            ShowShortcutGuideStep(_currentShortcutGuideStepIndex);
            // Focus moves into the overlay so its PreviewKeyDown receives Escape and the list
            // underneath no longer gets arrow or Enter keys.
            ShortcutGuideOverlay.Focus();
            Keyboard.Focus(ShortcutGuideOverlay);
        }

        private void ShowShortcutGuideMobilePreview()
        {
            // The QR panel is skipped when a sync manager already exists or the project does not
            // allow mobile collection. The flag then stays false so that
            // HideShortcutGuideMobilePreview leaves things alone.
            if (_syncManager != null || !CanShowMobileCollectionQrForCurrentProject())
            {
                _isShortcutGuideMobilePreviewVisible = false;
                return;
            }

            // The flag records that the guide, not the user, opened the panel.
            ShowPhoneQrCode(projectID);
            CameraPhone.Visibility = Visibility.Visible;
            BtnMobile.IsChecked = true;
            _isShortcutGuideMobilePreviewVisible = true;
        }

        private void HideShortcutGuideMobilePreview()
        {
            // Only a panel the guide opened is closed; a panel the user opened stays as it was.
            if (!_isShortcutGuideMobilePreviewVisible)
            {
                return;
            }

            CameraPhone.Visibility = Visibility.Collapsed;
            BtnMobile.IsChecked = false;
            _isShortcutGuideMobilePreviewVisible = false;
        }

        private Rect GetShortcutGuideHighlightRect(ShortcutGuideStep step)
        {
            if (step == null)
            {
                return Rect.Empty;
            }

            // Starts from the step's fixed margin and size. These are used whenever the named
            // target is missing, hidden, unmeasured or cannot be transformed.
            var staticRect = new Rect(
                step.HighlightMargin.Left,
                step.HighlightMargin.Top,
                step.HighlightWidth,
                step.HighlightHeight);

            if (string.IsNullOrWhiteSpace(step.TargetElementName))
            {
                return staticRect;
            }

            if (!(FindName(step.TargetElementName) is FrameworkElement target) || !target.IsVisible)
            {
                return staticRect;
            }

            try
            {
                // Forces any pending layout so ActualWidth, ActualHeight and the transform reflect
                // the current arrangement before measuring.
                target.UpdateLayout();
                ShortcutGuideOverlay.UpdateLayout();
                if (target.ActualWidth <= 0 || target.ActualHeight <= 0)
                {
                    return staticRect;
                }

                // Pads the live bounds by 6 on every side and clamps the origin at zero. Example:
                // a target at (100,40) sized 80×30 gives a rect of (94,34,92,42). A target at x=2
                // gives left 0 but still width plus 12.
                var topLeft = target.TransformToVisual(ShortcutGuideOverlay).Transform(new Point(0, 0));
                return new Rect(
                    Math.Max(0, topLeft.X - 6),
                    Math.Max(0, topLeft.Y - 6),
                    target.ActualWidth + 12,
                    target.ActualHeight + 12);
            }
            catch
            {
                // TransformToVisual throws when the target shares no visual ancestor with the
                // overlay; the fixed rectangle is used instead.
                return staticRect;
            }
        }

        private void ShowShortcutGuideStep(int index)
        {
            var steps = GetCurrentShortcutGuideSteps();
            if (steps.Count == 0)
            {
                return;
            }

            // Clamps the index into range so Prev and Next can pass raw neighbours. With five
            // steps, -1 becomes 0 and 7 becomes 4.
            if (index < 0)
            {
                index = 0;
            }
            else if (index >= steps.Count)
            {
                index = steps.Count - 1;
            }

            _currentShortcutGuideStepIndex = index;
            var step = steps[index];
            // Both badges count the active steps, so they show one fewer when the import step was
            // dropped.
            ShortcutGuideHeaderBadge.Text = string.Format("首次使用 · {0}步上手主页流程", steps.Count);
            ShortcutGuideStepBadge.Text = string.Format("上手指南 {0} / {1}", index + 1, steps.Count);
            ShortcutGuideTitle.Text = step.Title;
            ShortcutGuideLead.Text = step.Lead ?? "";
            ShortcutGuideActionLabel.Text = step.ActionLabel ?? "可直接按：";
            ShortcutGuideDescription.Text = step.Description;
            ShortcutGuideBenefit.Text = step.Benefit;
            var highlightRect = GetShortcutGuideHighlightRect(step);
            // The same rectangle drives the highlight border and the hole cut into the dim layer,
            // keeping them aligned.
            ShortcutGuideHighlight.Margin = new Thickness(highlightRect.Left, highlightRect.Top, 0, 0);
            ShortcutGuideHighlight.Width = highlightRect.Width;
            ShortcutGuideHighlight.Height = highlightRect.Height;
            ShortcutGuideCard.Margin = step.CardMargin;
            GuideHoleRect.Rect = highlightRect;
            ShortcutGuideKeyCap1Text.Text = step.KeyCap1 ?? "";
            ShortcutGuideKeyCap2Text.Text = step.KeyCap2 ?? "";
            // The second key cap is hidden for steps that need only one key.
            ShortcutGuideKeyCap2.Visibility = string.IsNullOrWhiteSpace(step.KeyCap2) ? Visibility.Collapsed : Visibility.Visible;
            // There is no Prev on the first step. On the last step the Next button's label changes
            // and, in onShortcutGuideNext, it closes the guide instead.
            ShortcutGuidePrevButton.Visibility = index == 0 ? Visibility.Collapsed : Visibility.Visible;
            var isLast = index == steps.Count - 1;
            ShortcutGuideNextButton.Content = isLast ? "开始使用" : "下一步";

            // The phone preview is keyed to this exact step title, so changing that title in the
            // step data stops the preview from opening.
            if (step.Title == "手机扫码采集")
            {
                // When the user already has the phone panel open, the guide does not take it over,
                // so leaving the step will not hide it.
                if (CameraPhone.Visibility != Visibility.Visible)
                {
                    ShowShortcutGuideMobilePreview();
                }
            }
            else
            {
                HideShortcutGuideMobilePreview();
            }
        }

        private void CloseShortcutGuide(bool markSeen)
        {
            // Resets the index, the mandatory flag and the active list so the next show rebuilds
            // everything from current conditions.
            ShortcutGuideOverlay.Visibility = Visibility.Collapsed;
            _currentShortcutGuideStepIndex = 0;
            _isShortcutGuideMandatory = false;
            _activeShortcutGuideSteps.Clear();
            HideShortcutGuideMobilePreview();
            if (markSeen)
            {
                MarkShortcutGuideSeen();
            }
            // The tip is refreshed after the seen flag is written, so it can switch to the
            // shortcut summary immediately.
            UpdateHomeTipsText();
            if (GuideRuntime.IsGuideMode)
            {
                return;
            }
            // Focus returns to the list only outside guide mode and when list shortcuts are
            // allowed, so arrow keys work right away.
            if (CanUseHomeListShortcuts())
            {
                studentListView.Focus();
            }
        }

        private void onShortcutGuideReopen(object sender, RoutedEventArgs e)
        {
            // Menu reopen forces the guide even after it was marked seen.
            ShowShortcutGuide(true);
        }

        private void onShortcutGuidePrev(object sender, RoutedEventArgs e)
        {
            ShowShortcutGuideStep(_currentShortcutGuideStepIndex - 1);
        }

        private void onShortcutGuideNext(object sender, RoutedEventArgs e)
        {
            // Next on the last active step closes the guide and marks it seen.
            if (_currentShortcutGuideStepIndex >= GetCurrentShortcutGuideSteps().Count - 1)
            {
                CloseShortcutGuide(true);
                return;
            }

            ShowShortcutGuideStep(_currentShortcutGuideStepIndex + 1);
        }

        private void onShortcutGuideClose(object sender, RoutedEventArgs e)
        {
            // While mandatory, the close button is ignored.
            if (_isShortcutGuideMandatory)
            {
                return;
            }

            CloseShortcutGuide(true);
        }

        /// <summary>
        /// Uses the preview event so Escape is seen before child controls. While mandatory, Escape
        /// is swallowed without closing, and all other keys pass through untouched.
        /// </summary>
        private void ShortcutGuideOverlay_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                if (_isShortcutGuideMandatory)
                {
                    e.Handled = true;
                    return;
                }

                CloseShortcutGuide(true);
                e.Handled = true;
            }
        }

        private bool CanUseHomeListShortcuts()
        {
            // Same conditions as CanShowShortcutGuide, plus the guide overlay itself must be
            // hidden.
            return MainView.Visibility == Visibility.Visible
                && StudentEditOverlay.Visibility != Visibility.Visible
                && StudentAddOverlay.Visibility != Visibility.Visible
                && ShortcutGuideOverlay.Visibility != Visibility.Visible;
        }

        private void FocusStudentListIfNeeded()
        {
            if (!studentListView.IsKeyboardFocusWithin)
            {
                studentListView.Focus();
            }
        }

        /// <summary>
        /// Moves the selection by delta and wraps at the ends. With no selection, a positive delta
        /// goes to the first item and a negative one to the last. With 10 items, index 9 plus 1
        /// gives 0 and index 0 minus 1 gives 9. A larger step wraps to an end rather than taking
        /// the modulo: index 2 minus 5 gives 9.
        /// </summary>
        private void MoveStudentSelection(int delta)
        {
            if (studentListView.Items.Count == 0 || delta == 0)
            {
                return;
            }

            var currentIndex = studentListView.SelectedIndex;
            int newIndex;
            if (currentIndex < 0)
            {
                newIndex = delta > 0 ? 0 : studentListView.Items.Count - 1;
            }
            else
            {
                newIndex = currentIndex + delta;
                if (newIndex >= studentListView.Items.Count)
                {
                    newIndex = 0;
                }
                else if (newIndex < 0)
                {
                    newIndex = studentListView.Items.Count - 1;
                }
            }

            studentListView.SelectedIndex = newIndex;
            studentListView.ScrollIntoView(studentListView.SelectedItem);
            // Forces layout after scrolling so a virtualized container exists. When
            // ContainerFromIndex still returns null, focus falls back to the list itself.
            studentListView.UpdateLayout();

            // Focusing the item container, not just the list, makes the next arrow key continue
            // from the new selection.
            if (studentListView.ItemContainerGenerator.ContainerFromIndex(newIndex) is ListViewItem container)
            {
                container.Focus();
            }
            else
            {
                studentListView.Focus();
            }
        }

        private void onBtnPrevStudent(object sender, RoutedEventArgs e)
        {
            MoveStudentSelection(-1);
        }

        private void onBtnNextStudent(object sender, RoutedEventArgs e)
        {
            MoveStudentSelection(1);
        }

        private void onBtnPrevPage(object sender, RoutedEventArgs e)
        {
            // Page buttons only scroll the view; the selection and current student stay unchanged.
            var scrollViewer = FindVisualChild<ScrollViewer>(studentListView);
            scrollViewer?.PageUp();
        }

        private void onBtnNextPage(object sender, RoutedEventArgs e)
        {
            var scrollViewer = FindVisualChild<ScrollViewer>(studentListView);
            scrollViewer?.PageDown();
        }

        private void studentListView_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // The wheel event is always consumed, even with no ScrollViewer, so the list never
            // scrolls at its default speed.
            e.Handled = true;
            var scrollViewer = FindVisualChild<ScrollViewer>(studentListView);
            if (scrollViewer == null)
            {
                return;
            }
            // Scrolls at a quarter of the raw delta, so one standard 120-unit notch moves the
            // offset by 30.
            double offset = e.Delta * 0.25;
            scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - offset);
        }

        /// <summary>
        /// Depth-first search in child order that returns the first match below the parent; the
        /// parent itself is not tested. Returns null when nothing matches.
        /// </summary>
        private static T FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            int childrenCount = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < childrenCount; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T typedChild)
                {
                    return typedChild;
                }

                var result = FindVisualChild<T>(child);
                if (result != null)
                {
                    return result;
                }
            }
            return null;
        }

        private void listKeyup(object sender, KeyEventArgs e)
        {
            // Ignored while the guide is visible, so releasing Space there does not change the
            // capture view.
            if (ShortcutGuideOverlay.Visibility == Visibility.Visible)
            {
                return;
            }

            if (e.Key == Key.Space && student!=null)
            {
                // Releasing Space ends the held-Space preview by clearing the image and returning
                // to the capture view and side tools.
                this.IconClosePreview.Visibility=Visibility.Collapsed;
                this.ImagePreview.Source = null;
                PreviewContener.Visibility = Visibility.Collapsed;
                this.takePhotoContent.Visibility = Visibility.Visible;
                this.SideBarTools.Visibility = Visibility.Visible;
                // The tip is rewritten only for a student who already has a photo.
                if (student.studentState == true)
                {
                    Tips.Visibility = Visibility.Visible;
                    TipsContent.Text = " 提示：按住【空格键】预览已拍照片，  释放【空格键】返回照片采集器";
                }
            }  
        }

        /**读取下一个学生的信息*/
        public Student getNextStudent(int i)
        {
            // Resolves an offset from the selected index of getCurrentList. It returns null when
            // the position falls outside the items, including no selection (-1) with offset 0. An
            // item that is not a Student also yields null through the as cast.
            if (getCurrentList().Items.Count > getCurrentList().SelectedIndex + i && getCurrentList().SelectedIndex + i >= 0)
            {
                return getCurrentList().Items[getCurrentList().SelectedIndex + i] as Student;
            }
            else
            {
                return null;
            }
        }

        public void speakVoice(bool KeyUpOrKeyDown)
        {
            try
            {
                // Nothing is spoken, and no view is reset, while voice is off.
                if (this.isVoiceON == true)
                {
                    if (this.speech == null)
                    {
                        // The synthesizer is created on first use and reused afterwards.
                        this.speech = new SpeechSynthesizer();
                    }
                    // Cancelling queued speech first keeps fast arrow presses from building a
                    // backlog of stale names.
                    this.speech.SpeakAsyncCancelAll();

                    Student stu1;
                    Student stu2;
                    if (KeyUpOrKeyDown)
                    {
                        // true pairs the current student with the previous one and false pairs it
                        // with the next. Both read positions relative to the selection at the time
                        // of the call.
                        stu1 = getNextStudent(0);
                        stu2 = getNextStudent(-1);
                    }
                    else
                    {
                        stu1 = getNextStudent(0);
                        stu2 = getNextStudent(1);
                    }

                    // The current student is always named, with a photo prompt only when not yet
                    // photographed. The neighbour is announced only if still unphotographed.
                    if ((stu1 != null) && (!(stu1.studentState)))
                    {
                        this.speech.SpeakAsync(stu1.studentName + "请拍照");
                    }
                    if (((stu1 != null) && stu1.studentState))
                    {
                        this.speech.SpeakAsync(stu1.studentName);
                    }
                    if (((stu2 != null) && !(stu2.studentState)))
                    {
                        this.speech.SpeakAsync(stu2.studentName + "做准备");
                        this.speech.SpeakAsync(stu2.studentName + "做准备");
                    } 

                    // Speaking also returns the window from preview to the capture view.
                    this.PreviewContener.Visibility = Visibility.Collapsed;
                    this.takePhotoContent.Visibility = Visibility.Visible;
                    this.SideBarTools.Visibility=Visibility.Visible;

                }
            }
            catch (Exception)
            {
                // Any exception, such as missing speech components, shows the notice once;
                // clearing isSpeakVoice keeps later failures silent. Because the exception skips
                // the view reset above, the preview stays as it was.
                if ((this.isSpeakVoice == true))
                {
                    MsgBox.Show(("【注意】 当前操作系统缺少语音组件。无法实现语音播报，但其它功能不受影响。" + "\n" +
                                    " 使用语音播报功能， 请联系在线客服."), "提示", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    this.isSpeakVoice = false;
                }
            }
        }

        void onSetImageQualityBest(object sender, RoutedEventArgs e)
        {
            if (this.videoShow != null)
            {
                // Choosing best quality does not rotate yet. It opens the rotation guide and keeps
                // Common checked until the user confirms in onConfirmRotationTarget.
                this.RotationGuideOverlay.Visibility = Visibility.Visible;
                this.BestImageQuality.IsChecked = false;
                this.CommonImageQuality.IsChecked = true;
            }
            else
            {
                MsgBox.Show("请先确保摄像头已工作", "提示", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }

        void onConfirmRotationTarget(object sender, RoutedEventArgs e)
        {
            this.RotationGuideOverlay.Visibility = Visibility.Collapsed;
            if (this.videoShow != null)
            {
                // Confirming applies a 90-degree rotation and checks Best. If the camera has gone
                // by now, the overlay just closes.
                this.videoShow.rotationAngle = 90;
                this.BestImageQuality.IsChecked = true;
                this.CommonImageQuality.IsChecked = false;
            }
        }

        void onCancelRotationTarget(object sender, RoutedEventArgs e)
        {
            this.RotationGuideOverlay.Visibility = Visibility.Collapsed;
            // On cancel, the checks revert to Common only when 90 degrees is not already active;
            // otherwise Best stays checked to match the current rotation.
            if (this.videoShow != null && this.videoShow.rotationAngle != 90)
            {
                this.BestImageQuality.IsChecked = false;
                this.CommonImageQuality.IsChecked = true;
            }
        }

        void onSetImageQualityCommon(object sender, RoutedEventArgs e)
        {
            if (this.videoShow != null)
            {
                // Common quality resets rotation to 0 immediately, without any overlay.
                this.videoShow.rotationAngle = 0;
                this.BestImageQuality.IsChecked = false;
                this.CommonImageQuality.IsChecked = true;
            }
            else
            {
                MsgBox.Show("请先确保摄像头已工作", "提示", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }

        void onSetImageHMirror(object sender, RoutedEventArgs e)
        {
            if (videoShow == null)
            {
                return;
            }
            // Flips the horizontal mirror and shows the new value on the shared mirror menu item.
            videoShow.isHMirror = !videoShow.isHMirror;
            this.ImageMirrorMenu.IsChecked = videoShow.isHMirror;
        }

        void onSetImageVMirror(object sender, RoutedEventArgs e)
        {
            if (videoShow == null)
            {
                return;
            }
            // Flips the vertical mirror and writes it to the same menu item, so the check reflects
            // whichever axis was toggled last.
            videoShow.isVMirror = !videoShow.isVMirror;
            this.ImageMirrorMenu.IsChecked = videoShow.isVMirror;
        }

        /* 打开数据模板文件夹*/
        void menuOpenTemple(object sender, RoutedEventArgs e)
        {
            // The folder is resolved under the application base directory and created when
            // missing. Process.Start on a directory path then opens it in the shell.
            string templePath = AppDomain.CurrentDomain.BaseDirectory + "DataTemple";
            if (Directory.Exists(templePath))
            {
                Process.Start(AppDomain.CurrentDomain.BaseDirectory + "DataTemple");
            }
            else
            {
                Directory.CreateDirectory(templePath);
                new DoExcel().exportStudentImportTemplate(null, Path.Combine(templePath, "数据模板.xlsx"), null);
                Process.Start(AppDomain.CurrentDomain.BaseDirectory + "DataTemple");
            }
        }

        /// <summary>
        /// 处理静态菜单"保存当前数据"：将数据库成绩和照片同步到本地文件，不刷新界面
        /// </summary>
        private async void onSaveDataClick(object sender, RoutedEventArgs e)
        {
            // 1. 校验
            if (students == null || students.Count == 0)
            {
                // Nothing to save when the list is null or empty.
                MsgBox.Show("当前没有数据需要保存。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var buttons = new List<MsgButton>
            {
                new MsgButton("取消", false, BtnStyle.Standard),
                new MsgButton("确定保存", true, BtnStyle.Primary)
            };

            // 显示确认框
            var result = MsgBox.ShowCustom("是否保存当前的采集进度和名单数据？", "保存确认", MsgIcon.Info, buttons, MessageBoxStyle.Classic);

            // Only a boolean true from the confirm button counts. Cancel, closing the box or a
            // non-boolean result all abort.
            bool isConfirmed = (result is bool b && b == true);

            if (!isConfirmed)
            {
                return; // 用户点击了取消或关闭了窗口
            }

            // 2. 构造文件名
            string dateStr = DateTime.Now.ToString("yyyyMMdd");
            // The random file name without its dot has eleven characters, and the first four,
            // upper-cased, become the suffix. Repeated saves on the same day therefore get
            // different default names, such as pid_yyyyMMdd_ABCD.vxp.
            string randomSuffix = Path.GetRandomFileName().Replace(".", "").Substring(0, 4).ToUpper();

            // 确定项目ID
            string pid = string.IsNullOrEmpty(this.projectID) ? crypto.createProjectID() : this.projectID;

            // When projectID is empty, the freshly created id only names the file. The saver below
            // still receives this.projectID unchanged.
            string defaultFilename = $"{pid}_{dateStr}_{randomSuffix}.vxp";

            // 3. 文件保存选择对话框
            Microsoft.Win32.SaveFileDialog dialog = new Microsoft.Win32.SaveFileDialog();
            dialog.Filter = "学籍拍照助手项目文件 (*.vxp)|*.vxp";
            dialog.FileName = defaultFilename;
            dialog.Title = "请选择保存位置";
            dialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);

            // Cancelling the dialog returns with nothing disabled and no state changed.
            if (dialog.ShowDialog() == true)
            {
                string targetPath = dialog.FileName;

                try
                {
                    // UI 状态：禁用按钮，显示遮罩
                    if (sender is FrameworkElement disabledElement)
                    {
                        // The clicked element is disabled during the await so the save cannot be
                        // started twice.
                        disabledElement.IsEnabled = false;
                    }
                    // The mask covers the window while the write runs on a worker thread, which
                    // reads the students collection in the meantime.
                    Loading.Visibility = Visibility.Visible;

                    // 4. 后台线程执行耗时的保存操作
                    await Task.Run(() =>
                    {
                        // 传入 projectID
                        new DoExcel().saveDataToPath(this.students, targetPath, this.projectID);
                    });

                    // 恢复 UI
                    Loading.Visibility = Visibility.Collapsed;

                    // 重置脏标记
                    this._isDataChaged = false;
                    // The dirty flag is cleared and the session snapshot persisted only after a
                    // successful write.
                    PersistCurrentSessionSnapshot(false);

                    // 提示用户
                    MsgBox.Show(
                        $"? 保存成功！\n\n文件已保存至：\n{targetPath}\n\n下次启动软件时，请选择该文件导入。",
                        "完成",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    // 异常处理
                    Loading.Visibility = Visibility.Collapsed;
                    // On failure, a snapshot save is scheduled instead, the exception is reported
                    // as handled, and its message is shown. The dirty flag keeps its previous
                    // value.
                    ScheduleCurrentSessionSnapshotSave();
                    LogReporter.ReportHandled(
                        "SaveProject_Exception",
                        "保存项目时发生未预期异常。",
                        ex);
                    MsgBox.Show("保存失败！\n可能文件正在被其他程序占用。\n错误详情：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally
                {
                    // 恢复按钮状态
                    if (sender is FrameworkElement enabledElement)
                    {
                        // Runs after both success and failure, so the save control never stays
                        // disabled.
                        enabledElement.IsEnabled = true;
                    }
                }
            }
        }

        /// <summary>
        /// 退出应用程序
        /// </summary>
        private void menuExit_Click(object sender, RoutedEventArgs e)
        {
            // Closing goes through the normal window close path, so any Closing handlers still
            // run.
            this.Close();
        }

        /// <summary>
        /// 显示关于对话框
        /// </summary>
        private void menuAbout_Click(object sender, RoutedEventArgs e)
        {
            string title = "关于学籍拍照助手";
            // The basic text shows identity, machine code and remaining quota. It is rebuilt below
            // when the profile has an active identity.
            string identityDesc = licenseManager.GetDisplayInfo(ProfileInfoType.IdentityName);

            string about = "学籍拍照助手5.10.1  " + identityDesc + "\n\r";
            about += "机器码： " + crypto.getSNCode() + "\r";

            var profile = licenseManager._currentProfile;

            // 如果拥有激活身份（授权码状态），展示更详细的信息
            if (profile.IdentityType > 0)
            {
                // For IdentityType 1 or higher, the header is rewritten with a separator and an
                // expiry line is added.
                about = "学籍拍照助手5.10.1 | " + licenseManager.GetDisplayInfo(ProfileInfoType.IdentityName) + "\n\r";
                about = about + "机器码： " + crypto.getSNCode() + "\r";
                about = about + "有效期：" + licenseManager.GetDisplayInfo(ProfileInfoType.ExpiryDate) + "\r";

                // Types 2 and up show unlimited base quota plus AI points from CheckAiQuota; type
                // 1 shows RemainingQuota instead.
                if (profile.IdentityType >= 2)
                {
                    about += "基础额度：无限\r";
                    about = about + "AI额度：" + licenseManager.CheckAiQuota().ToString() + " 点\r";
                }
                else
                {
                    about = about + "额度：" + licenseManager._currentProfile.RemainingQuota.ToString() + "\r";
                }

                about += "状态：已激活\r";
            }
            else
            {
                about = about + "额度：" + licenseManager._currentProfile.RemainingQuota.ToString() + "\r";
            }

            about += "\rvendor.example. All Rights Reserved.     " + "\r" + "©\uFE0F2017 - 2026";
            MsgBox.Show(about, title, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// 显示隐私政策对话框
        /// </summary>
        private void onPrivacyPolicy(object sender, RoutedEventArgs e)
        {
            // Opened in non-consent mode and modal, so the main window waits until it closes.
            var dialog = new PrivacyPolicyDialog(false);
            dialog.Owner = this;
            dialog.ShowDialog();
        }

        private void onOpenDataMaskingTool(object sender, RoutedEventArgs e)
        {
            if (GuideRuntime.IsGuideMode)
            {
                // Guide mode only records a state and never launches a browser.
                SetGuideAutomationState("Ready:DataMaskingToolDemo;NoExternalBrowser=true");
                return;
            }

            string toolPath = GetDataMaskingToolPath();
            if (string.IsNullOrWhiteSpace(toolPath))
            {
                // An empty path from GetDataMaskingToolPath means the bundled file was not found.
                MsgBox.Show("未找到学生数据脱敏工具，请确认 Tools 目录下存在“学生数据脱敏工具.html”。", "未找到脱敏工具", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var result = MsgBox.Show(
                "即将用默认浏览器打开本地 HTML 文件：\n\n" + Path.GetFileName(toolPath) + "\n\n这是随软件提供的学生数据脱敏工具，用于在导入前处理数据模板中的敏感字段。\n是否继续打开？",
                "打开本地脱敏工具",
                MessageBoxButton.YesNo,
                MessageBoxImage.Information);

            // Only an explicit Yes continues; No or closing the box leaves the tool unopened.
            if (result != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                // Shell execution opens the HTML file with whatever program the system associates
                // with it, and a launch failure is shown as a warning.
                Process.Start(new ProcessStartInfo(toolPath) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MsgBox.Show("无法打开学生数据脱敏工具：\n" + ex.Message, "打开失败", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void onOpenDataMaskingToolFolder(object sender, RoutedEventArgs e)
        {
            string toolPath = GetDataMaskingToolPath();
            // When the tool file is not found, this falls back to the Tools folder under the base
            // directory, so the folder can still open even without the file.
            string folder = string.IsNullOrWhiteSpace(toolPath)
                ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Tools")
                : Path.GetDirectoryName(toolPath);

            // Both an empty folder path and a missing directory end with a notice instead of a
            // shell call.
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
            {
                MsgBox.Show("未找到脱敏工具目录，请确认软件目录下存在 Tools 文件夹。", "未找到目录", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MsgBox.Show("无法打开脱敏工具目录：\n" + ex.Message, "打开失败", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
