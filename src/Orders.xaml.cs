/*
 * Shows the user's print orders as a timeline of cards that can be opened one at a time, and lets
 * the user go back to the main view or on to the print screen. On creation the control binds to
 * itself and loads orders. In guide mode it adds one demo order locally. Otherwise it fetches the
 * orders off the UI thread by device serial code, turns each record into an OrderModel and opens
 * the first card. Each OrderModel keeps a reference back to this control, so its toggle command
 * can close the other cards.
 */
using QRCoder;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing.Imaging;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using RALNERA;
using static RALNERA.NetWork;

namespace RALNERA
{
    public partial class Orders : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Owning window: GoBack_Click switches its view panels and GoToPrint_Click reuses its
        /// print menu handler.
        /// </summary>
        private MainWindow window;

        // 数据源
        public System.Collections.ObjectModel.ObservableCollection<OrderModel> OrderList { get; set; }

        public Orders(MainWindow window)
        {
            this.window = window;
            InitializeComponent();

            this.DataContext = this;

            // 加载数据
            LoadData();
        }

        /// <summary>
        /// Runs as async void from the constructor, so errors are handled here and never reach a
        /// caller. Once the fetch has been tried, the finally block always hides the loading panel
        /// and then shows either the list or the empty panel.
        /// </summary>
        private async void LoadData()
        {
            // Each call starts a fresh collection. Because it is observable, cards added below
            // appear in the bound ItemsControl as they are added.
            OrderList = new ObservableCollection<OrderModel>();
            this.DataContext = this;

            if (LoadingView != null) LoadingView.Visibility = Visibility.Visible;
            if (EmptyView != null) EmptyView.Visibility = Visibility.Collapsed;
            if (OrderListView != null) OrderListView.Visibility = Visibility.Collapsed;

            // Guide mode returns before the try, so the finally block does not run.
            // LoadGuideOrders sets the panel visibility itself.
            if (GuideRuntime.IsGuideMode)
            {
                LoadGuideOrders();
                return;
            }

            try
            {
                // The serial code lookup and the network request run on a worker thread. The await
                // resumes on the UI thread, so the collection and the MessageBox are only touched
                // from there.
                var orders = await Task.Run(() =>
                {
                    Crypto crypto = new Crypto();
                    string snCode = crypto.getSNCode();
                    NetWork net = new NetWork();
                    return net.GetPaperOrders(snCode);
                });

                // A null or empty result adds nothing, and CheckEmptyState then shows the empty
                // panel.
                if (orders != null && orders.Count > 0)
                {
                    foreach (var item in orders)
                    {
                        var model = new OrderModel(this);
                        // MinValue marks an unknown creation time. In that case the card shows
                        // placeholders and LogisticsTime stays null.
                        if (item.CreatedAt != DateTime.MinValue)
                        {
                            model.DayText = GetFriendlyDate(item.CreatedAt);
                            model.TimeText = item.CreatedAt.ToString("HH:mm");
                            model.LogisticsTime = item.CreatedAt.ToString("yyyy-MM-dd HH:mm");
                        }
                        else
                        {
                            model.DayText = "未知";
                            model.TimeText = "--:--";
                        }
                        
                        model.Title = string.IsNullOrEmpty(item.LayoutName) ? "照片冲印" : item.LayoutName;
                        model.OrderNo = "订单号: " + item.OrderNo;
                        // decimal.ToString keeps the stored scale and uses the current culture, so
                        // 12.50 shows as ¥12.50 and 12.5 as ¥12.5.
                        model.Price = "¥" + item.TotalPrice.ToString();
                        
                        model.ReceiverName = item.ReceiverName + " " + item.ReceiverPhone;
                        model.ReceiverAddress = item.ReceiverAddress;

                        // ** 直接赋值服务信息 **
                        var services = new List<string>();
                        if (item.IsCut) services.Add("已裁切");
                        if (item.IsGlued) services.Add("带背胶");
                        // With IsCut and IsGlued both true this gives 已裁切、带背胶. With neither set it
                        // falls back to 无附加服务.
                        model.ServiceInfo = services.Count > 0 ? string.Join("、", services) : "无附加服务";
                        
                        // 图标逻辑
                        if (model.Title.Contains("版式一") || model.Title.Contains("1寸"))
                            model.IconText = "📄";
                        else if (model.Title.Contains("混合") || model.Title.Contains("版式三"))
                            model.IconText = "🖼️";
                        else
                            model.IconText = "📦";

                        // 物流/状态逻辑
                        string status = "已支付";
                        // Status codes 2, 3 and 4 map to in production, shipped and signed for.
                        // Any other code, null included, keeps the paid and submitted text. Only
                        // code 3 reads the carrier and tracking number: carrier A with number 123
                        // gives "A 123，正发往您的地址".
                        string desc = "订单已提交";
                        if (item.Status == "2") { status = "制作中"; desc = "冲印制作中，请耐心等待"; }
                        else if (item.Status == "3") { status = "已发货"; desc = item.LogisticsCompany + " " + item.LogisticsNo + "，正发往您的地址"; }
                        else if (item.Status == "4") { status = "已签收"; desc = "订单已完成，感谢您的使用"; }

                        model.LogisticsStatus = status;
                        model.LogisticsDesc = desc;

                        // ★ 初始化时所有订单都是收起的（保证时间线样式）
                        model.IsExpanded = false;

                        OrderList.Add(model);
                    }

                    // 自动展开第一个订单（如果有订单的话）
                    if (OrderList.Count > 0)
                    {
                        // Every card is added closed, so opening only the first one here starts in
                        // the one-open-card state that ToggleCommand keeps.
                        OrderList[0].IsExpanded = true;
                    }
                }
            }
            catch (Exception ex)
            {
                // If an exception happens partway through the loop, the orders added so far stay
                // in the list, and the finally block then shows them.
                MessageBox.Show("同步订单失败，请检查网络。\n错误信息：" + ex.Message, "提示");
            }
            finally
            {
                if (LoadingView != null) LoadingView.Visibility = Visibility.Collapsed;
                CheckEmptyState();
            }
        }

        /// <summary>
        /// Adds one demo order that is already open, without calling the order service.
        /// </summary>
        private void LoadGuideOrders()
        {
            OrderList.Add(new OrderModel(this)
            {
                DayText = "Today",
                TimeText = "10:00",
                IconText = "D",
                Title = "Demo print order",
                OrderNo = "Order: DEMO202605040001",
                Price = "¥0.00",
                ServiceInfo = "Guide mode only",
                LogisticsStatus = "Demo order",
                LogisticsDesc = "No real payment, upload, SMS, or order API was called.",
                LogisticsTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm"),
                ReceiverName = "Zhang San 138****0000",
                ReceiverAddress = "Guide mode demo address",
                IsExpanded = true
            });

            if (LoadingView != null) LoadingView.Visibility = Visibility.Collapsed;
            if (EmptyView != null) EmptyView.Visibility = Visibility.Collapsed;
            if (OrderListView != null) OrderListView.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Compares calendar dates only, so any time yesterday gives 昨天. Older dates show month and
        /// day without padding, so March 5 gives 3月5日.
        /// </summary>
        private string GetFriendlyDate(DateTime date)
        {
            if (date.Date == DateTime.Today) return "今天";
            if (date.Date == DateTime.Today.AddDays(-1)) return "昨天";
            return date.ToString("M月d日");
        }

        /// <summary>
        /// Shows exactly one of the empty panel and the list, based only on whether OrderList holds
        /// any order.
        /// </summary>
        private void CheckEmptyState()
        {
            if (OrderList.Count == 0)
            {
                EmptyView.Visibility = Visibility.Visible;
                OrderListView.Visibility = Visibility.Collapsed;
            }
            else
            {
                EmptyView.Visibility = Visibility.Collapsed;
                OrderListView.Visibility = Visibility.Visible;
            }
        }

        private void GoToPrint_Click(object sender, RoutedEventArgs e)
        {
            window.onMenuOutputPaperImage(sender, e);
        }

        /// <summary>
        /// Returns to the main screen by showing MainView and hiding the window's output, print and
        /// orders panels.
        /// </summary>
        private void GoBack_Click(object sender, RoutedEventArgs e)
        {
            window.OutputPhotoView.Visibility = Visibility.Hidden;
            window.MainView.Visibility = Visibility.Visible;
            window.PrintPhotoView.Visibility = Visibility.Hidden;
            window.OrdersView.Visibility = Visibility.Hidden;
        }
    }

    // =======================================================
    // 数据模型
    // =======================================================
    public class OrderModel : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Only IsExpanded raises this event. The other properties are set before the model joins
        /// OrderList, so the template reads them as they were when it bound.
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }

        public string DayText { get; set; }
        public string TimeText { get; set; }
        public string IconText { get; set; }
        public string Title { get; set; }
        public string OrderNo { get; set; }
        public string Price { get; set; }
        public string ServiceInfo { get; set; }

        public string LogisticsStatus { get; set; }
        public string LogisticsDesc { get; set; }
        public string LogisticsTime { get; set; }
        public string ReceiverName { get; set; }
        public string ReceiverAddress { get; set; }

        private readonly Orders _parent;

        public OrderModel(Orders parent)
        {
            _parent = parent;
        }

        private bool _isExpanded;
        /// <summary>
        /// Setting the same value again raises no notification. A real change drives both the
        /// details panel visibility and the card border colour in the template.
        /// </summary>
        public bool IsExpanded
        {
            get { return _isExpanded; }
            set
            {
                if (_isExpanded != value)
                {
                    _isExpanded = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Each get returns a new command that acts as an accordion. An open card just closes. A
        /// closed card first closes every card in the parent's list and then opens, so at most one
        /// card stays open.
        /// </summary>
        public System.Windows.Input.ICommand ToggleCommand
        {
            get
            {
                return new RelayCommand(() =>
                {
                    if (this.IsExpanded)
                    {
                        this.IsExpanded = false;
                    }
                    else
                    {
                        foreach (var item in _parent.OrderList)
                        {
                            item.IsExpanded = false;
                        }
                        this.IsExpanded = true;
                    }
                });
            }
        }
    }

    public class RelayCommand : System.Windows.Input.ICommand
    {
        private readonly Action _execute;

        public RelayCommand(Action execute)
        {
            _execute = execute;
        }

        // 满足接口要求
        public event EventHandler CanExecuteChanged
        {
            // The empty accessors drop every subscription, so no handler is ever told to requery.
            // Since CanExecute is always true, the bound button stays enabled.
            add { }
            remove { }
        }

        public bool CanExecute(object parameter) => true;
        public void Execute(object parameter) => _execute();
    }
}
