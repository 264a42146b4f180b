/*
 * Shows a borderless dialog when AI points run short, with the needed, remaining and shortage
 * figures and buttons chosen by the licence tier read from the owner window. The constructor fills
 * in the numbers, then BuildContent picks one tier builder, which sets the explanation and tip
 * texts and adds buttons through AddButton. Every button and the close cross store an
 * AiQuotaAction in Action and close the window, so the caller reads Action after the dialog
 * returns.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace RALNERA;

public partial class AiQuotaDialog : Window
{
    /// <summary>
    /// Stays Cancel unless a button sets it, so a window closed any other way reports Cancel.
    /// </summary>
    public AiQuotaAction Action { get; private set; } = AiQuotaAction.Cancel;
    private int _identityType;

    public AiQuotaDialog(MainWindow window, int aiNeeded, int aiRemaining)
    {
        InitializeComponent();

        _identityType = window.licenseManager._currentProfile.IdentityType;

        TxtNeeded.Text = aiNeeded.ToString();
        TxtRemaining.Text = aiRemaining.ToString();
        // Shortage is needed minus remaining, e.g. 120 needed and 30 remaining shows 90.
        TxtShortage.Text = (aiNeeded - aiRemaining).ToString();

        BuildContent();

        this.MouseLeftButtonDown += (s, e) =>
        {
            // The window has no title bar, so dragging anywhere on it moves it; DragMove is only
            // called while the left button is down, since WPF rejects it otherwise.
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        };
    }

    private void BuildContent()
    {
        ButtonPanel.Children.Clear();

        // Tiers 0 to 3 map to the free, day-card, pro and government layouts; any other value
        // falls back to the free layout.
        switch (_identityType)
        {
            case 0:
                BuildForFreeUser();
                break;
            case 1:
                BuildForDayCardUser();
                break;
            case 2:
                BuildForProUser();
                break;
            case 3:
                BuildForGovUser();
                break;
            default:
                BuildForFreeUser();
                break;
        }
    }

    // 个人版（免费）
    private void BuildForFreeUser()
    {
        TxtExplanation.Text = "个人版赠送 50 个 AI 点数，您已用完。\n升级后可获得更多 AI 点数，同时解锁不限量导出。";
        TxtTip.Text = "升级专业版即赠 5000 AI 点，永久不限量导出。";

        AddButton("不使用AI · 原图导出", AiQuotaAction.UseOriginal, "BtnNormal");
        AddButton("升级专业版 · 赠5000点", AiQuotaAction.UpgradePro, "BtnPrimary");
    }

    // 日卡用户
    private void BuildForDayCardUser()
    {
        TxtExplanation.Text = "日卡包含 300 个 AI 点数，您的点数已用完。\n再次购买日卡可叠加点数和使用时间。";
        TxtTip.Text = "日卡可叠加购买：额度和时间均累加，不浪费。";

        AddButton("再买日卡 · +300点", AiQuotaAction.BuyDayCard, "BtnPrimary");
        AddButton("升级专业版 · 5000点", AiQuotaAction.UpgradePro, "BtnUpgrade");
    }

    // 专业版用户
    private void BuildForProUser()
    {
        TxtExplanation.Text = "您的专业版赠送的 5000 个 AI 点数已用完。\nAI 处理需要高性能服务器实时计算，属于额外算力消耗，\n因此需补充 AI 点数后继续使用。";
        TxtTip.Text = "升级公务版可一次性获得 15000 点，并支持授权迁移。";

        AddButton("不使用AI · 原图导出", AiQuotaAction.UseOriginal, "BtnNormal");
        AddButton("升级公务版 · 赠15000点", AiQuotaAction.UpgradeGov, "BtnUpgrade");
    }

    // 公务版（暂时原图导出）
    private void BuildForGovUser()
    {
        TxtExplanation.Text = "您的公务版赠送的 15000 个 AI 点数已用完。\nAI 处理需要高性能服务器实时计算，属于额外算力消耗，\n因此需补充 AI 点数后继续使用。";
        TxtTip.Text = "AI 补充包购买功能即将上线，敬请期待。";

        AddButton("不使用AI · 原图导出", AiQuotaAction.UseOriginal, "BtnNormal");
    }

    /// <summary>
    /// Buttons appear left to right in call order inside the right-aligned panel; the style key
    /// must name one of the window's resources or FindResource throws.
    /// </summary>
    private void AddButton(string text, AiQuotaAction action, string styleKey)
    {
        var btn = new Button
        {
            Content = text,
            Style = (Style)FindResource(styleKey)
        };
        btn.Click += (s, e) =>
        {
            Action = action;
            Close();
        };
        ButtonPanel.Children.Add(btn);
    }

    private void OnClose(object sender, RoutedEventArgs e)
    {
        Action = AiQuotaAction.Cancel;
        Close();
    }
}
