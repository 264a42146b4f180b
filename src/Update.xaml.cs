/*
 * Checks in the background for a newer release and, if the user agrees, downloads the installer
 * and hands over to it. The constructor starts a BackgroundWorker whose dowork can wait three
 * seconds and then compares the configured local version with the one NetWork reports, storing the
 * answer in flag. runWorkerCompleted then reads flag, asks the user, starts the download and shows
 * this window modally as the progress dialog. WebClient events fill the progress bar, and after a
 * successful download the file is launched and the current process ends.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Net;
using System.Windows;
using System.Diagnostics;
using System.Threading;
using System.Configuration;
using System.Xml.XPath;

namespace RALNERA
{
    /// <summary>
    /// update.xaml 的交互逻辑
    /// </summary>
    public partial class Update : Window
    {
        private BackgroundWorker bg;
        private bool flag = false;      //是否需要下载
        private WebClient client;
        private MainWindow window;
        private string _remoteVersion = "";

        /// <summary>
        /// The download is saved under this name in the application's base directory, and
        /// downloadFileCompleted launches the same path.
        /// </summary>
        private string appName = "UPDATE.exe";  //下载的文件名
        private bool isCheckUpdateTimeDelay = true; //是否需要线程休眠3秒后执行软件鉴权拉取操作

        private NetWork netWork = new NetWork();

        /// <summary>
        /// 实例化下载类
        /// </summary>
        /// <param name="window">MainWindow类</param>
        /// <param name="isCheckUpdateTimeDelay">是否需要线程休眠3秒后执行软件鉴权拉取操作</param>
        public Update(MainWindow window, bool isCheckUpdateTimeDelay)
        {
            InitializeComponent();
            this.window = window;
            this.isCheckUpdateTimeDelay = isCheckUpdateTimeDelay;
            bg = new BackgroundWorker();
            bg.WorkerReportsProgress = true;
            bg.WorkerSupportsCancellation = false;
            bg.DoWork += dowork;
            bg.RunWorkerCompleted += runWorkerCompleted;
            // The check starts as soon as the object is constructed; the window itself is shown
            // only if the user accepts an update.
            if (!bg.IsBusy)
                bg.RunWorkerAsync();
        }

        /// <summary>
        /// 获取本地版本
        /// </summary>
        /// <returns>不带'V'的字符串</returns>
        private string getlocalVersion()
        {
            string localVersion = ConfigurationManager.AppSettings["Version"];
            return localVersion;
        }

        /// <summary>
        /// 获取最新版本
        /// </summary>
        /// <returns>不带'V'的字符串</returns>
        private async Task<string> getAppLastVersion()
        {
            return await netWork.getLastVersion();
        }

        /// <summary>
        /// 是否下载安装包
        /// </summary>
        /// <returns></returns>
        private async Task<bool> isDownload()
        {
            string localVersion = getlocalVersion();
            string lastedVersion = await getAppLastVersion();
            // An "off_line" answer or an empty one means the latest version is unknown, so no
            // update is offered.
            if(lastedVersion.Trim() == "off_line" || lastedVersion.Trim() == "")
            {
                return false;
            }

            try
            {
                // System.Version compares component by component as numbers, so remote "1.2.10"
                // beats local "1.2.9", while an equal or lower remote version, such as "2.0"
                // against "2.1", offers nothing.
                Version v1 = new Version(localVersion.Trim());
                Version v2 = new Version(lastedVersion.Trim());
                if (v2 > v1)
                {
                    // The trimmed remote version is kept for the prompt in runWorkerCompleted.
                    _remoteVersion = lastedVersion.Trim();
                    return true;
                }
                return false;
            }
            catch
            {
                // 解析失败时降级为字符串比较
                if (localVersion.Trim() != lastedVersion.Trim())
                {
                    // When either string cannot be parsed, for example "2.1b", any difference at
                    // all counts as an update.
                    _remoteVersion = lastedVersion.Trim();
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// 下载安装包
        /// </summary>
        public void downloadLastApp()
        {
            client = new WebClient();
            client.Headers.Add("user-agent", "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.2; .NET CLR 1.0.3705;)");
            client.DownloadFileCompleted += downloadFileCompleted;
            client.DownloadProgressChanged += downloadProgressChanged;
            try
            {
                // DownloadFileAsync returns at once, so this catch only sees errors raised while
                // starting. Errors during the transfer arrive in downloadFileCompleted as e.Error.
                client.DownloadFileAsync(new Uri(new NetWork().appAdress), AppDomain.CurrentDomain.BaseDirectory + appName);
            }
            catch (WebException e)// 下载失败,保留源文件
            {
                MsgBox.Show(e.Message, "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        #region 检查更新
        /// <summary>
        /// 检查是否需要更新
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void dowork(object sender, DoWorkEventArgs e)
        {
            if (isCheckUpdateTimeDelay == true)
            {
                // This runs on the worker thread, so the three-second wait does not freeze the
                // interface.
                Thread.Sleep(3000);
            }
            // Blocking on the task keeps the worker busy until the check finishes; flag is read
            // only in runWorkerCompleted, after DoWork has returned.
            flag = this.isDownload().GetAwaiter().GetResult();
        }

        /// <summary>
        /// 异步结束后执行的方法
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void runWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // An exception thrown in dowork arrives here as e.Error and is shown instead of the
            // update prompt.
            if (e.Error != null)
            {
                MsgBox.Show(e.Error.Message, "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                if (flag == true)
                {
                    string localVer = getlocalVersion();
                    // Falls back to a generic label when no remote version string was recorded.
                    string remoteVer = string.IsNullOrEmpty(_remoteVersion) ? "新版本" : "v" + _remoteVersion;
                    MessageBoxResult result = MsgBox.Show(
                        $"检测到软件有新版本可用！\n\n当前版本：v{localVer}\n最新版本：{remoteVer}\n\n是否现在升级？选「否」将在下次启动时重新提醒。",
                        "发现新版本", MessageBoxButton.YesNo, MessageBoxImage.Information);
                    if (result == MessageBoxResult.Yes)
                    {
                        this.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                        this.Owner = window;
                        // The download is started before ShowDialog because ShowDialog blocks
                        // until the window closes; the progress events then update the dialog
                        // while it is open.
                        this.downloadLastApp();
                        this.ShowDialog();
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// 关闭更新进度界面
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void onCanceled(object sender, RoutedEventArgs e)
        {
            this.Close();
            // A cancelled download reaches downloadFileCompleted with e.Cancelled set, which skips
            // both the error message and the launch.
            client.CancelAsync();
        }

        /// <summary>
        /// 下载进度实现方法
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void downloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            // WebClient raises these events on the thread that started the download, here the UI
            // thread, so the controls are set directly.
            progressBar.Value = e.ProgressPercentage;
            progressBarState.Text = e.ProgressPercentage.ToString() + "%";
        }

        /// <summary>
        /// 下载完成
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void downloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            this.Close();
            if(!e.Cancelled && e.Error != null)
            {
                MsgBox.Show(e.Error.Message, "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else if(!e.Cancelled && e.Error == null)
            {
                try
                {
                    Process.Start(AppDomain.CurrentDomain.BaseDirectory + "UPDATE.exe"); //启动升级程序
                    // The current process ends right after the updater is launched; if launching
                    // throws, the process keeps running and the error is shown.
                    Process.GetCurrentProcess().Kill();
                }
                catch (Exception ex)
                {
                    MsgBox.Show(ex.Message, "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
        }
    }
}
