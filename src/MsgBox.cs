/*
 * Shows the app's styled message boxes and maps standard WPF button and icon choices onto them.
 * Every public entry point goes through MsgBox.ShowInternal, which makes sure it runs on the UI
 * thread, builds a MessageBoxWindow, and blurs and dims the main window through
 * DialogBackdropHelper for as long as ShowDialog blocks. The window builds its buttons when its
 * template is applied. It decides which button Enter and Escape trigger and records the Result of
 * the button that closed it. The caller reads that result back as an enum, a raw object or a
 * MsgBoxResult.
 */
using System;
using System.Windows;
using System.Collections.Generic;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Media.Effects;
using System.Runtime.CompilerServices;

namespace RALNERA
{
    /// <summary>
    /// One button to show in a dialog: the text on the button, how it looks, and the value the
    /// dialog returns when it is clicked.
    /// </summary>
    public class MsgButton
    {
        public string Text { get; set; }
        public BtnStyle Style { get; set; }
        /// <summary>
        /// Any object can be used; Show relies on this being a MessageBoxResult, while ShowCustom
        /// passes it back unchanged.
        /// </summary>
        public object Result { get; set; }

        public MsgButton(string text, object result, BtnStyle style = BtnStyle.Standard)
        {
            Text = text;
            Result = result;
            Style = style;
        }
    }

    /// <summary>
    /// Result of ShowWithCheckBox: the Result of the clicked button (null if none was recorded)
    /// together with the checkbox state when the dialog closed.
    /// </summary>
    public class MsgBoxResult
    {
        public object ButtonResult { get; set; }
        public bool IsChecked { get; set; }
    }

    /// <summary>
    /// Blurs and dims an owner window while dialogs are open over it, with a reference count per
    /// window so that nested dialogs undo the change only when the last one closes.
    /// </summary>
    internal static class DialogBackdropHelper
    {
        private const double ModalBlurRadius = 8.0;
        private static readonly SolidColorBrush ModalOverlayBrush = CreateOverlayBrush();
        /// <summary>
        /// Keyed by owner window; an entry exists only between the first Apply and the matching
        /// last Restore, and is only used from ShowInternal on the UI thread.
        /// </summary>
        private static readonly Dictionary<Window, BackdropState> ActiveStates = new Dictionary<Window, BackdropState>();

        /// <summary>
        /// Each successful call must be paired with one RestoreModalBackdrop for the same owner, as
        /// ShowInternal does in its finally block.
        /// </summary>
        public static void ApplyModalBackdrop(Window owner)
        {
            UIElement target;
            // A hidden owner or one without UIElement content gets no state entry, so the paired
            // Restore finds nothing and returns without changing anything.
            if (owner == null || !owner.IsVisible || (target = owner.Content as UIElement) == null)
            {
                return;
            }

            BackdropState state;
            if (!ActiveStates.TryGetValue(owner, out state))
            {
                state = new BackdropState();
                ActiveStates[owner] = state;
            }

            // Only the first of several nested dialogs saves the original effect and adds the
            // overlay; later ones just raise the count, so the saved original is never the blur
            // this helper added.
            if (state.ApplyCount == 0)
            {
                state.OriginalEffect = target.Effect;
                // An existing BlurEffect is changed in place and its radius saved, so the caller's
                // own effect instance stays attached.
                BlurEffect blur = target.Effect as BlurEffect;
                if (blur != null)
                {
                    state.ReusedExistingBlur = true;
                    state.OriginalBlurRadius = blur.Radius;
                    blur.Radius = ModalBlurRadius;
                }
                else
                {
                    state.ReusedExistingBlur = false;
                    target.Effect = new BlurEffect { Radius = ModalBlurRadius };
                }

                // The dimming overlay needs a Panel to be placed in; other content is only
                // blurred.
                Panel hostPanel = owner.Content as Panel;
                if (hostPanel != null)
                {
                    Border overlay = new Border
                    {
                        Background = ModalOverlayBrush,
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        VerticalAlignment = VerticalAlignment.Stretch,
                        IsHitTestVisible = false
                    };
                    // Short.MaxValue as the ZIndex draws the overlay above every sibling with a
                    // lower ZIndex, and since it ignores hit testing it takes no mouse input.
                    Panel.SetZIndex(overlay, 32767);
                    hostPanel.Children.Add(overlay);
                    state.HostPanel = hostPanel;
                    state.Overlay = overlay;
                }
            }

            state.ApplyCount++;
        }

        public static void RestoreModalBackdrop(Window owner)
        {
            BackdropState state;
            if (owner == null || !ActiveStates.TryGetValue(owner, out state))
            {
                return;
            }

            // Example: two nested dialogs give a count of 2; the first Restore brings it to 1 and
            // returns, and the second brings it to 0 and undoes the blur and overlay.
            state.ApplyCount--;
            if (state.ApplyCount > 0)
            {
                return;
            }

            UIElement target = owner.Content as UIElement;
            if (target != null)
            {
                // In the reuse case OriginalEffect is the same blur instance, so putting its
                // radius back is enough.
                if (state.ReusedExistingBlur)
                {
                    BlurEffect blur = state.OriginalEffect as BlurEffect;
                    if (blur != null)
                    {
                        blur.Radius = state.OriginalBlurRadius;
                    }
                    else
                    {
                        target.Effect = state.OriginalEffect;
                    }
                }
                else
                {
                    target.Effect = state.OriginalEffect;
                }
            }

            if (state.HostPanel != null && state.Overlay != null)
            {
                state.HostPanel.Children.Remove(state.Overlay);
            }

            // Removing the entry means the next dialog starts again from the window's current
            // effect.
            ActiveStates.Remove(owner);
        }

        /// <summary>
        /// Per-window record of the count and of everything that must be put back once the count
        /// reaches zero.
        /// </summary>
        private sealed class BackdropState
        {
            public int ApplyCount { get; set; }
            public Effect OriginalEffect { get; set; }
            public double OriginalBlurRadius { get; set; }
            public bool ReusedExistingBlur { get; set; }
            public Panel HostPanel { get; set; }
            public Border Overlay { get; set; }
        }

        private static SolidColorBrush CreateOverlayBrush()
        {
            // An alpha of 77 out of 255 is a black tint of about 30% opacity.
            SolidColorBrush brush = new SolidColorBrush(Color.FromArgb(77, 0, 0, 0));
            // Freezing makes the shared static brush unmodifiable, so one instance can serve every
            // overlay.
            brush.Freeze();
            return brush;
        }
    }

    public static class MsgBox
    {
        /// <summary>
        /// Used whenever a caller passes no style; until it is set it holds the enum's default
        /// value.
        /// </summary>
        public static MessageBoxStyle DefaultStyle { get; set; }

        /// <summary>
        /// Turns WPF's button and icon enums into MsgButton entries and a MsgIcon, then casts the
        /// returned object back to MessageBoxResult.
        /// </summary>
        public static MessageBoxResult Show(string message, string title = "提示", MessageBoxButton buttons = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.Information, MessageBoxStyle? style = null)
        {
            List<MsgButton> list = new List<MsgButton>();

            // Cancel or No comes first and the Primary confirm button comes last, so in the iOS
            // style the confirm button is the one whose divider is removed.
            switch (buttons)
            {
                case MessageBoxButton.OK:
                    list.Add(new MsgButton("确定", MessageBoxResult.OK, BtnStyle.Primary));
                    break;
                case MessageBoxButton.OKCancel:
                    list.Add(new MsgButton("取消", MessageBoxResult.Cancel, BtnStyle.Standard));
                    list.Add(new MsgButton("确定", MessageBoxResult.OK, BtnStyle.Primary));
                    break;
                case MessageBoxButton.YesNo:
                    list.Add(new MsgButton("否", MessageBoxResult.No, BtnStyle.Standard));
                    list.Add(new MsgButton("是", MessageBoxResult.Yes, BtnStyle.Primary));
                    break;
                case MessageBoxButton.YesNoCancel:
                    list.Add(new MsgButton("取消", MessageBoxResult.Cancel, BtnStyle.Standard));
                    list.Add(new MsgButton("否", MessageBoxResult.No, BtnStyle.Standard));
                    list.Add(new MsgButton("是", MessageBoxResult.Yes, BtnStyle.Primary));
                    break;
            }

            object result = ShowInternal(message, title, MapIcon(icon), list, style ?? DefaultStyle);

            // A dialog closed without a recorded result, for example OK-only closed through
            // BtnClose_Click, returns MessageBoxResult.None.
            if (result != null)
                return (MessageBoxResult)result;
            return MessageBoxResult.None;
        }

        /// <summary>
        /// Returns the Result of the clicked button exactly as given, or null if the dialog closed
        /// without one being recorded.
        /// </summary>
        public static object ShowCustom(string message, string title, MsgIcon icon, List<MsgButton> buttons, MessageBoxStyle? style = null)
        {
            return ShowInternal(message, title, icon, buttons, style ?? DefaultStyle);
        }

        /// <summary>
        /// checkBoxText must be non-null, because ShowInternal wraps the result in MsgBoxResult
        /// only then; with null the as-cast gives null.
        /// </summary>
        public static MsgBoxResult ShowWithCheckBox(string message, string title, MsgIcon icon, List<MsgButton> buttons, string checkBoxText, bool isChecked = false, MessageBoxStyle? style = null)
        {
            return ShowInternal(message, title, icon, buttons, style ?? DefaultStyle, checkBoxText, isChecked) as MsgBoxResult;
        }

        /// <summary>
        /// Blocks until the dialog closes. When called from another thread, it marshals itself onto
        /// the UI thread and returns what that call returns.
        /// </summary>
        private static object ShowInternal(string message, string title, MsgIcon icon, List<MsgButton> buttons, MessageBoxStyle style, string checkBoxText = null, bool isChecked = false)
        {
            if (Application.Current.Dispatcher.CheckAccess())
            {
                MessageBoxWindow msgBox = new MessageBoxWindow(message, title, icon, buttons, style, checkBoxText, isChecked);
                // The backdrop and the owner are used only when the main window is shown;
                // otherwise the dialog stays on top and centred on screen.
                if (Application.Current.MainWindow != null && Application.Current.MainWindow.IsVisible)
                {
                    msgBox.Owner = Application.Current.MainWindow;
                    DialogBackdropHelper.ApplyModalBackdrop(msgBox.Owner);
                }
                else
                {
                    msgBox.Topmost = true;
                    msgBox.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                }

                // The finally block restores the backdrop even if ShowDialog throws; with no owner
                // the Restore call returns at once.
                try
                {
                    msgBox.ShowDialog();
                }
                finally
                {
                    DialogBackdropHelper.RestoreModalBackdrop(msgBox.Owner);
                }

                // The checkbox variant is chosen by checkBoxText being non-null, even if it is
                // empty and the checkbox is therefore collapsed.
                if (checkBoxText != null)
                    return new MsgBoxResult { ButtonResult = msgBox.ClickedResult, IsChecked = msgBox.IsCheckBoxChecked };
                return msgBox.ClickedResult;
            }
            // Dispatcher.Invoke runs the same method synchronously on the UI thread, where
            // CheckAccess succeeds.
            return Application.Current.Dispatcher.Invoke(() => ShowInternal(message, title, icon, buttons, style, checkBoxText, isChecked));
        }

        /// <summary>
        /// Error and Stop share Hand's value, Warning shares Exclamation's and Information shares
        /// Asterisk's, so all of these are handled; None and any other value give no icon.
        /// </summary>
        private static MsgIcon MapIcon(MessageBoxImage img)
        {
            switch (img)
            {
                case MessageBoxImage.Hand: return MsgIcon.Error;
                case MessageBoxImage.Question: return MsgIcon.Question;
                case MessageBoxImage.Exclamation: return MsgIcon.Warning;
                case MessageBoxImage.Asterisk: return MsgIcon.Info;
                default: return MsgIcon.None;
            }
        }
    }

    public partial class MessageBoxWindow : Window
    {
        public static readonly DependencyProperty CurrentStyleProperty =
            DependencyProperty.Register("CurrentStyle", typeof(MessageBoxStyle), typeof(MessageBoxWindow));

        public MessageBoxStyle CurrentStyle
        {
            get { return (MessageBoxStyle)GetValue(CurrentStyleProperty); }
            set { SetValue(CurrentStyleProperty, value); }
        }

        public string MessageText { get; set; }
        public object ClickedResult { get; private set; }
        public string CheckBoxText { get; set; }
        public bool IsCheckBoxChecked { get; set; }
        /// <summary>
        /// Calculated from CheckBoxText each time it is read, so the checkbox is hidden when the
        /// text is null or empty.
        /// </summary>
        public Visibility CheckBoxVisibility => !string.IsNullOrEmpty(CheckBoxText) ? Visibility.Visible : Visibility.Collapsed;

        private MsgIcon _icon;
        private List<MsgButton> _buttons;
        private Button _defaultButton;
        private Button _cancelButton;
        /// <summary>
        /// Result to record when the dialog is closed without clicking a button; it is set only for
        /// a standard confirm/cancel pair.
        /// </summary>
        private object _cancelResult;
        /// <summary>
        /// Decides whether Escape and the close path have a cancel result to use.
        /// </summary>
        private bool _hasStandardOkCancelButtons;

        public MessageBoxWindow(string message, string title, MsgIcon icon, List<MsgButton> buttons, MessageBoxStyle style, string checkBoxText = null, bool isChecked = false)
        {
            InitializeComponent();
            Title = title;
            MessageText = message;
            CurrentStyle = style;
            _icon = icon;
            _buttons = buttons;

            CheckBoxText = checkBoxText;
            IsCheckBoxChecked = isChecked;
            // The window binds to itself, so template bindings can read MessageText, CheckBoxText,
            // CheckBoxVisibility and IsCheckBoxChecked.
            DataContext = this;

            PreviewKeyDown += MessageBoxWindow_PreviewKeyDown;
            Loaded += MessageBoxWindow_Loaded;
        }

        /// <summary>
        /// The icon and buttons are built here rather than in the constructor because the template
        /// parts exist only now; a template without PART_Icon or PART_ButtonContainer gets no icon
        /// or no buttons.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            if (GetTemplateChild("PART_Icon") is Path iconPath)
            {
                SetIconData(iconPath, _icon);
            }
            if (GetTemplateChild("PART_ButtonContainer") is Panel btnContainer)
            {
                GenerateButtons(btnContainer, _buttons);
            }
        }

        /// <summary>
        /// Picks geometry and a colour for the icon; Visual and Circle styles colour the Border
        /// around the path, and the other styles fill the path itself.
        /// </summary>
        private void SetIconData(Path path, MsgIcon icon)
        {
            if (icon == MsgIcon.None)
            {
                path.Visibility = Visibility.Collapsed;
                return;
            }

            string data = "";
            string colorCode = "#009B8F";

            switch (icon)
            {
                case MsgIcon.Info:
                    data = "M12,2C6.48,2 2,6.48 2,12C2,17.52 6.48,22 12,22C17.52,22 22,17.52 22,12C22,6.48 17.52,2 12,2ZM13,17H11V15H13V17ZM13,13H11V7H13V13Z";
                    colorCode = "#009B8F";
                    break;
                case MsgIcon.Success:
                    data = "M12 2C6.5 2 2 6.5 2 12S6.5 22 12 22 22 17.5 22 12 17.5 2 12 2M10 17L5 12L6.41 10.59L10 14.17L17.59 6.58L19 8L10 17Z";
                    colorCode = "#52C41A";
                    break;
                case MsgIcon.Warning:
                    data = "M12,2L1,21H23M12,6L19.53,19H4.47M11,10V14H13V10M11,16V18H13V16";
                    colorCode = "#FAAD14";
                    break;
                case MsgIcon.Error:
                    data = "M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm1 15h-2v-2h2v2zm0-4h-2V7h2v6z";
                    colorCode = "#FF4D4F";
                    break;
                case MsgIcon.Question:
                    data = "M12 2C6.48 2 2 6.48 2 12S6.48 22 12 22 22 17.52 22 12 17.52 2 12 2ZM13 18H11V16H13V18ZM15.07 11.25L14.17 12.17C13.45 12.9 13 13.5 13 15H11V14.5C11 13.4 11.45 12.4 12.17 11.67L13.41 10.41C13.78 10.05 14 9.55 14 9C14 7.9 13.1 7 12 7S10 7.9 10 9H8C8 6.79 9.79 5 12 5S16 6.79 16 9C16 9.88 15.64 10.68 15.07 11.25Z";
                    colorCode = "#009B8F";
                    break;
            }

            path.Data = Geometry.Parse(data);
            // In the Visual and Circle styles the colour is applied only if the path's direct
            // parent is a Border.
            if (CurrentStyle == MessageBoxStyle.Visual || CurrentStyle == MessageBoxStyle.Circle)
            {
                if (path.Parent is Border iconBorder)
                {
                    iconBorder.Background = (Brush)new BrushConverter().ConvertFromString(colorCode);
                }
            }
            else
            {
                path.Fill = (Brush)new BrushConverter().ConvertFromString(colorCode);
            }
        }

        /// <summary>
        /// Builds one Button per MsgButton, styles it according to CurrentStyle, and records which
        /// button Enter and Escape should click.
        /// </summary>
        private void GenerateButtons(Panel container, List<MsgButton> buttons)
        {
            // An empty or null list becomes a single OK button, so the dialog can always be closed
            // by a button, and that button becomes the default because the count is 1.
            if (buttons == null || buttons.Count == 0)
                buttons = new List<MsgButton> { new MsgButton("确定", MessageBoxResult.OK, BtnStyle.Primary) };

            _defaultButton = null;
            _cancelButton = null;
            _cancelResult = null;
            // The pair check runs on the list that is actually used, after the fallback above has
            // been substituted.
            _hasStandardOkCancelButtons = HasStandardOkCancelButtons(buttons);

            foreach (var btnInfo in buttons)
            {
                Button btn = new Button { Content = btnInfo.Text };
                AutomationProperties.SetAutomationId(btn, GetAutomationIdForButton(btnInfo));
                AutomationProperties.SetName(btn, btnInfo.Text ?? "");

                // The iOS style sets colours directly and gives each button a right border that
                // acts as a divider; the other styles use named button styles from resources.
                if (CurrentStyle == MessageBoxStyle.iOS)
                {
                    btn.Height = 45;
                    btn.Background = Brushes.White;
                    btn.BorderBrush = new SolidColorBrush(Color.FromRgb(238, 238, 238));
                    btn.BorderThickness = new Thickness(0, 0, 1, 0);
                    if (btnInfo.Style == BtnStyle.Danger) btn.Foreground = (Brush)FindResource("DangerColor");
                    else if (btnInfo.Style == BtnStyle.Primary) { btn.Foreground = (Brush)FindResource("BrandColor"); btn.FontWeight = FontWeights.Bold; }
                    else btn.Foreground = (Brush)FindResource("SubTextColor");
                }
                else
                {
                    if (btnInfo.Style == BtnStyle.Primary) btn.Style = (Style)FindResource("PrimaryBtnStyle");
                    else if (btnInfo.Style == BtnStyle.Success) btn.Style = (Style)FindResource("SuccessBtnStyle");
                    else if (btnInfo.Style == BtnStyle.Danger) btn.Style = (Style)FindResource("DangerBtnStyle");
                    else btn.Style = (Style)FindResource("BaseBtnStyle");
                }

                // Example: with one button, or a confirm/cancel pair, the confirm button becomes
                // the default; with a three-button YesNoCancel no button is the default, so Enter
                // does nothing.
                if (ShouldUseAsDefaultButton(btnInfo, buttons))
                {
                    btn.IsDefault = true;
                    _defaultButton = btn;
                }

                // Escape is mapped to a button only for a two-button confirm/cancel pair.
                if (_hasStandardOkCancelButtons && IsCancelButton(btnInfo))
                {
                    btn.IsCancel = true;
                    _cancelButton = btn;
                    _cancelResult = btnInfo.Result;
                }

                // Every click, whether from the mouse or raised by the key handler, records this
                // button's Result before the window closes.
                btn.Click += (s, e) => { ClickedResult = btnInfo.Result; DialogResult = true; Close(); };
                container.Children.Add(btn);
            }

            // Removes the divider from the last button so that no line is drawn after it.
            if (CurrentStyle == MessageBoxStyle.iOS && container.Children.Count > 0)
            {
                ((Button)container.Children[container.Children.Count - 1]).BorderThickness = new Thickness(0);
            }
        }

        /// <summary>
        /// Closing without a button records the cancel result for a confirm/cancel pair and leaves
        /// ClickedResult null for every other set of buttons.
        /// </summary>
        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            ApplyCancelResultIfNeeded();
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// IDs for UI automation are based on the Result value, not on the text, so every
        /// non-MessageBoxResult result and Result.None share the custom ID.
        /// </summary>
        private static string GetAutomationIdForButton(MsgButton button)
        {
            if (button == null)
                return "BtnMsgCustom";

            object result = button.Result;
            if (result is MessageBoxResult)
            {
                switch ((MessageBoxResult)result)
                {
                    case MessageBoxResult.OK:
                        return "BtnMsgOk";
                    case MessageBoxResult.Cancel:
                        return "BtnMsgCancel";
                    case MessageBoxResult.Yes:
                        return "BtnMsgYes";
                    case MessageBoxResult.No:
                        return "BtnMsgNo";
                }
            }

            return "BtnMsgCustom";
        }

        /// <summary>
        /// Focus goes to the default button when there is one; otherwise the window's normal focus
        /// applies.
        /// </summary>
        private void MessageBoxWindow_Loaded(object sender, RoutedEventArgs e)
        {
            _defaultButton?.Focus();
        }

        /// <summary>
        /// Because this handler runs on the preview (tunnelling) event, Enter clicks the default
        /// button even while another button has focus, and marking the key handled stops the
        /// focused button from reacting to it as well.
        /// </summary>
        private void MessageBoxWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && _defaultButton != null)
            {
                _defaultButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                e.Handled = true;
            }
            else if (e.Key == Key.Escape && _cancelButton != null)
            {
                _cancelButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                e.Handled = true;
            }
        }

        /// <summary>
        /// The null check stops an earlier recorded click from being overwritten.
        /// </summary>
        private void ApplyCancelResultIfNeeded()
        {
            if (_hasStandardOkCancelButtons && ClickedResult == null)
            {
                ClickedResult = _cancelResult;
            }
        }

        /// <summary>
        /// True only for exactly two buttons where one counts as confirm and the other as cancel;
        /// any third kind of button makes it false.
        /// </summary>
        private static bool HasStandardOkCancelButtons(List<MsgButton> buttons)
        {
            if (buttons == null || buttons.Count != 2)
                return false;

            bool hasConfirm = false;
            bool hasCancel = false;

            // The confirm check runs first, so a Primary button counts as confirm even if its text
            // is a cancel label, and two Primary buttons give false.
            foreach (MsgButton button in buttons)
            {
                if (IsConfirmButton(button))
                {
                    hasConfirm = true;
                }
                else if (IsCancelButton(button))
                {
                    hasCancel = true;
                }
                else
                {
                    return false;
                }
            }

            return hasConfirm && hasCancel;
        }

        /// <summary>
        /// A single button is always the default; otherwise only the confirm button of a standard
        /// pair is.
        /// </summary>
        private static bool ShouldUseAsDefaultButton(MsgButton button, List<MsgButton> buttons)
        {
            if (buttons == null || button == null)
                return false;

            if (buttons.Count == 1)
                return true;

            return HasStandardOkCancelButtons(buttons) && IsConfirmButton(button);
        }

        /// <summary>
        /// A button counts as confirm if it has the Primary style or, after trimming, has the same
        /// text Show uses for OK or Yes.
        /// </summary>
        private static bool IsConfirmButton(MsgButton button)
        {
            if (button == null)
                return false;

            string text = (button.Text ?? string.Empty).Trim();
            return button.Style == BtnStyle.Primary || text == "确定" || text == "是";
        }

        /// <summary>
        /// A button counts as cancel only by its trimmed text, which must match what Show uses for
        /// Cancel or No; the button's style plays no part.
        /// </summary>
        private static bool IsCancelButton(MsgButton button)
        {
            if (button == null)
                return false;

            string text = (button.Text ?? string.Empty).Trim();
            return text == "取消" || text == "否";
        }
    }
}
