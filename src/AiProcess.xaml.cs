/*
 * Runs AI background processing for the whole class in two stages behind a progress window. When
 * the window loads, it checks consent and starts uploadPhoto, which skips students whose result is
 * already cached, then uploads the class JSON and the photos for the rest. Its completion handler,
 * doAiProcess, either finishes at once when everything was cached or starts the cloud job and a
 * second worker that polls the job's percentage. showDetailsUI ends the run, charging AI quota
 * once for the photos actually uploaded before it shows the details. The Cancel button stops both
 * loops by clearing isContinueGetClipCountPersent.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace RALNERA
{
    /// <summary>
    /// AiProcess.xaml 的交互逻辑
    /// </summary>
    public partial class AiProcess : Window
    {
        MainWindow window;
        FileOperate fo;
        Crypto crypto;
        NetWork nw;
        ImageOutput imageOutput;
        BackgroundWorker aiWorker;
        BackgroundWorker uploadWorker;
        /// <summary>
        /// The latest server percentage, written by the polling worker and read by the UI handlers;
        /// it must reach 100 for the run to count as complete and for quota to be charged.
        /// </summary>
        double clipedPhotoPecent = 0;
        /// <summary>
        /// Set by the polling worker when the server stops answering or stops moving; showDetailsUI
        /// then reports a busy server.
        /// </summary>
        bool isAiServerBusy = false;
        bool isFullyCachedLocally = false;
        /// <summary>
        /// The number of photos uploaded successfully in this run; this count, not the class size,
        /// is what DeductAiQuotaForCloudResultAsync charges.
        /// </summary>
        private int pendingAiQuotaChargeCount = 0;
        /// <summary>
        /// Prevents the same run from being charged twice.
        /// </summary>
        private bool isAiQuotaCharged = false;

        System.Windows.Threading.DispatcherTimer timer = new System.Windows.Threading.DispatcherTimer(); //定时器

        /// <summary>
        /// Cleared by Cancel and by upload or JSON failures; both worker loops stop when it is
        /// false, and showDetailsUI then skips the details and the charge.
        /// </summary>
        private bool isContinueGetClipCountPersent = true;
        /// <summary>
        /// Starts true; a -1 progress report or refused consent sets it false, and doAiProcess
        /// reads it to choose between the cloud stage and the error box.
        /// </summary>
        private bool isStep1Success = true;

        public AiProcess(ImageOutput imageOutput, MainWindow window, FileOperate fo, Crypto crypto)
        { 
            InitializeComponent();
            this.imageOutput = imageOutput;
            this.window = window;
            this.fo = fo;
            this.crypto = crypto;
            this.nw = new NetWork(window, crypto);
        }

        /// <summary>
        /// Counts every student marked as photographed, whether or not the file exists; uploadPhoto
        /// uses the count as its progress denominator.
        /// </summary>
        public int getHavePhotoedNumber(List<RALNERA.Student> students)
        {
            int count = 0;
            for (int i = 0; i < students.Count; i++)
            {
                if (students[i].studentState) //已拍完照
                    count++;
            }
            return count;
        }
        private void onUpdateProgessBar(object sender, RoutedEventArgs e)
        {
            // Guide mode without an output view shows a fixed 42% demo and never touches the
            // network.
            if (GuideRuntime.IsGuideMode && this.imageOutput == null)
            {
                this.progressBar.Value = 42;
                this.progressBarState.Text = "42%";
                this.progressTip.Text = "（演示）AI 图像处理中...";
                this.window?.SetGuideAutomationState("Ready:AiProcessProgressDemo;NoUpload=true");
                return;
            }

            // Refused consent closes the window before any worker starts.
            if (!this.window.EnsureAiNetworkConsent())
            {
                this.isStep1Success = false;
                this.Close();
                return;
            }

            //第一步：上传数据
            this.uploadPhotoPorcess();
        }

        private bool uploadJsonFile(Crypto crypto, System.Collections.ObjectModel.ObservableCollection<Student> students)
        {
            if (!this.window.HasAiNetworkConsent())
            {
                return false;
            }

            return this.window.uploadJsonFile(crypto, students, false);
        }
        private void onCancelUpload(object sender, RoutedEventArgs e)
        {
            this.isContinueGetClipCountPersent = false;
            this.Close();   
        }

        public void uploadPhotoPorcess()
        {
            this.uploadWorker = new BackgroundWorker();
            this.uploadWorker.WorkerReportsProgress = true;
            this.uploadWorker.WorkerSupportsCancellation = true;
            this.uploadWorker.DoWork += new DoWorkEventHandler(uploadPhoto);
            this.uploadWorker.ProgressChanged += new ProgressChangedEventHandler(updateStep1Progressbar);
            this.uploadWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(doAiProcess);
            this.uploadWorker.RunWorkerAsync();
        }

        private int[] getImageWidthHeightfromConfigFile()
        {
            int photoWidth = 307;
            int photoHeight = 378;

            String sizeUnit = fo.getDataFromConfig("SizeUnit");

            // The defaults of 307 by 378 remain if a value fails to parse; the width may already
            // be updated when only the height fails.
            try
            {
                photoWidth = Int32.Parse(fo.getDataFromConfig("photoWidth"));
                photoHeight = Int32.Parse(fo.getDataFromConfig("photoHeight"));
            }
            catch { }

            // Converts millimetres to pixels at the configured resolution: for example, 25 at 300
            // gives 25 / 25.4 * 300 = 295.27, which is truncated to 295.
            if (sizeUnit == "1")
            {
                double imageResolutionSet = fo.getImageResolutionSetFromConfigfile();
                photoWidth = (int)(photoWidth / 25.4 * imageResolutionSet);
                photoHeight = (int)(photoHeight / 25.4 * imageResolutionSet);
            }

            return new int[]{ photoWidth, photoHeight };
        }

        //上传照片
        private void uploadPhoto(object sender, DoWorkEventArgs e)
        {
            if (!this.window.HasAiNetworkConsent())
            {
                this.isStep1Success = false;
                return;
            }

            int[] widthHeight = this.getImageWidthHeightfromConfigFile();
            int photoWidth = widthHeight[0];
            int photoHeight = widthHeight[1];
            bool isCrop = this.imageOutput.isCuttingPhoto;
            bool isClear = this.imageOutput.isClearPhoto;

            // 过滤出未命中本地缓存、需要AI抠图处理的学生
            bool matting = this.imageOutput.selectIndex != 0;
            List<RALNERA.Student> stuList = this.window.students.ToList<RALNERA.Student>();
            System.Collections.ObjectModel.ObservableCollection<RALNERA.Student> needProcessStuList = new System.Collections.ObjectModel.ObservableCollection<RALNERA.Student>();

            // The cache key uses the MD5 of the student's UUID plus a fixed suffix, together with
            // the photo file's write time, so a retaken photo misses the cache even for the same
            // student.
            foreach (RALNERA.Student stu in stuList)
            {
                if (stu.studentState)
                {
                    string photoAdress = this.fo.getPictureAdress(stu, this.crypto);
                    if (File.Exists(photoAdress))
                    {
                        string ext_uuid = stu.UUID + "vx";
                        string photoMd5 = this.crypto.getMd5Hash(ext_uuid);
                        
                        if (!AiCacheManager.HasCache(photoMd5, photoAdress, isCrop, isClear, photoWidth, photoHeight, matting))
                        {
                            needProcessStuList.Add(stu);
                        }
                    }
                }
            }

            int totalCount = needProcessStuList.Count;
            int processedCount = 0;
            int havePhotoCount = 0;
            int requestCnt = 0;

            this.isContinueGetClipCountPersent = true;
            this.pendingAiQuotaChargeCount = 0;
            this.isAiQuotaCharged = false;

            // When nothing needs processing, the cloud stage is skipped: isFullyCachedLocally
            // tells doAiProcess to show the details at once, and no quota is pending because the
            // count was just reset to zero.
            if (totalCount == 0)
            {
                this.isFullyCachedLocally = true; //全部命中本地缓存
                this.uploadWorker.ReportProgress(100, "全部照片已在本地命中缓存...");
                System.Threading.Thread.Sleep(500);
                this.isStep1Success = true;
                return;
            }

            // 先上传班级信息 JSON
            this.uploadWorker.ReportProgress(0, $"正在同步班级数据结构...");
            // Only the students that missed the cache go into the JSON; a failure reports -1,
            // which updateStep1Progressbar turns into isStep1Success = false.
            bool jsonSuccess = this.uploadJsonFile(crypto, needProcessStuList);
            if (!jsonSuccess)
            {
                this.uploadWorker.ReportProgress(-1);
                this.isContinueGetClipCountPersent = false;
                return;
            }

            // 初始化进度条提示
            int uploadTotalPhotosTarget = getHavePhotoedNumber(this.window.students.ToList<RALNERA.Student>());
            // totalCount is positive, so at least one student is photographed and this target is
            // at least 1, which keeps the divisions below finite.
            this.uploadWorker.ReportProgress(1, $"准备同步照片 (0/{uploadTotalPhotosTarget})");

            int uploadedProgressCount = 0;

            // Walks the live student list rather than needProcessStuList so that progress covers
            // every photographed student; cached students are counted but not sent.
            for (int i = 0; i < this.window.students.Count && isContinueGetClipCountPersent; i++)
            {
                if (!this.window.HasAiNetworkConsent())
                {
                    this.uploadWorker.ReportProgress(-1);
                    this.isContinueGetClipCountPersent = false;
                    this.window.uploadState = false;
                    return;
                }

                RALNERA.Student stu = this.window.students[i];
                if (stu.studentState)
                {
                    string photoAdress = this.fo.getPictureAdress(stu, this.crypto);
                    if (File.Exists(photoAdress) && this.fo.getPictureState(stu, this.crypto))
                    {
                        // Cached students advance the counter but report only on every 15th step
                        // or on the last one, to limit UI updates.
                        if (!needProcessStuList.Contains(stu))
                        {
                            havePhotoCount++;
                            uploadedProgressCount++;
                            // Progress runs from 2 to 100; for example, 25 of 50 gives 2 + 0.5 *
                            // 98 = 51.
                            int tempPercent = 2 + (int)((double)uploadedProgressCount / uploadTotalPhotosTarget * 98);
                            if (tempPercent > 100) tempPercent = 100;

                            if (uploadedProgressCount % 15 == 0 || uploadedProgressCount == uploadTotalPhotosTarget)
                            {
                                this.uploadWorker.ReportProgress(tempPercent, $"正在同步照片 ({uploadedProgressCount}/{uploadTotalPhotosTarget})");
                            }
                            continue;
                        }
                        
                        // Before sending, the label shows the number of the photo about to go,
                        // while the percent reflects only the photos already done.
                        int displayProgressCount = uploadedProgressCount + 1;
                        int currentLoopPercent = 2 + (int)((double)uploadedProgressCount / uploadTotalPhotosTarget * 98);
                        if (currentLoopPercent > 100) currentLoopPercent = 100;
                        this.uploadWorker.ReportProgress(currentLoopPercent, $"正在同步照片 ({displayProgressCount}/{uploadTotalPhotosTarget})");

                        if (!nw.sendPicturetoStoreServer(photoAdress))
                        {
                            // A failed send retries the same student by stepping i back;
                            // requestCnt counts consecutive failures and resets after each
                            // success, so one student gets at most six attempts before the whole
                            // upload aborts.
                            if (requestCnt < 5)
                            {
                                i--;
                                requestCnt++;
                            }
                            else
                            {
                                this.uploadWorker.ReportProgress(-1);
                                this.isContinueGetClipCountPersent = false;
                                this.window.uploadState = false;
                                return;
                            }
                        }
                        else
                        {
                            havePhotoCount++;
                            // Only successful uploads increase processedCount, which later becomes
                            // the quota charge.
                            processedCount++;
                            uploadedProgressCount++;
                            int newPercent = 2 + (int)((double)uploadedProgressCount / uploadTotalPhotosTarget * 98);
                            if (newPercent > 100) newPercent = 100;
                            this.uploadWorker.ReportProgress(newPercent, $"正在同步照片 ({uploadedProgressCount}/{uploadTotalPhotosTarget})");
                            this.isStep1Success = true;
                            requestCnt = 0;
                        }
                    }
                    else
                    {
                        // A photographed student whose file is missing or whose picture state is
                        // false is counted for progress but never uploaded or charged.
                        uploadedProgressCount++;
                        int tempPercent = 2 + (int)((double)uploadedProgressCount / uploadTotalPhotosTarget * 98);
                        if (tempPercent > 100) tempPercent = 100;
                        if (uploadedProgressCount % 15 == 0 || uploadedProgressCount == uploadTotalPhotosTarget)
                        {
                            this.uploadWorker.ReportProgress(tempPercent, $"正在同步照片 ({uploadedProgressCount}/{uploadTotalPhotosTarget})");
                        }
                    }
                }
            }

            // Reached only when the loop ends normally or is cancelled; the early returns above
            // leave the pending charge at zero.
            this.pendingAiQuotaChargeCount = processedCount;
        }
        private void updateStep1Progressbar(object sender, ProgressChangedEventArgs e)
        {
            // -1 is the worker's failure signal and is never shown on the bar.
            if (e.ProgressPercentage == -1)
            {
                this.isStep1Success = false;
                return;
            }

            if (e.UserState != null)
            {
                this.progressTip.Text = "（1/2）" + e.UserState.ToString();
            }
            else
            {
                this.progressTip.Text = "（1/2）数据正在预处理，请稍候...";
            }

            this.progressBar.Value = e.ProgressPercentage;
            // The integer percent is shown with one decimal, so 51 appears as 51.0%.
            this.progressBarState.Text = e.ProgressPercentage.ToString("#0.0") + "%";
        }
        private void doAiProcess(object sender, RunWorkerCompletedEventArgs e) 
        {
            if (this.isStep1Success)  //发送成功
            {
                // Reached only when no student needed processing; the details are shown unless
                // Cancel was pressed, and nothing is charged.
                if (isFullyCachedLocally)
                {
                    // 全部命中缓存，无需请求云端
                    this.progressTip.Text = "（2/2）全部使用本地AI缓存，开始生成...";
                    this.progressBar.Value = 100d;
                    this.progressBarState.Text = "100%";
                    if (isContinueGetClipCountPersent)
                    {
                        this.imageOutput.showDetailsInfo();
                    }
                    this.Close();
                    return;
                }

                // Cancel was pressed during the upload; the window is already closed.
                if (!this.isContinueGetClipCountPersent)
                {
                    return;
                }

                //发送抠图请求
                this.progressTip.Text = "（2/2）AI服务器数据初始化中，请稍等 ...";
                this.progressBar.Value = 0d;
                this.progressBarState.Text = (0).ToString("#0.0") + "%";

                var color = this.imageOutput.color;
                string colorStr = String.Format("#{0:X2}{1:X2}{2:X2}", color.R, color.G, color.B);
                bool isMatting = this.imageOutput.selectIndex != 0; //0-原图
                // The cloud job takes its size from currentWidth and currentHeight, parsed as
                // doubles and rounded to integers.
                int photoWidth = Convert.ToInt32(Convert.ToDouble(this.fo.getDataFromConfig("currentWidth")));
                int photoHeight = Convert.ToInt32(Convert.ToDouble(this.fo.getDataFromConfig("currentHeight")));

                // A false return from doClip means the job never started, so polling is not begun.
                if (!this.nw.doClip(colorStr, isMatting, this.imageOutput.isCuttingPhoto, this.imageOutput.isClearPhoto, photoWidth, photoHeight))
                {
                    MsgBox.Show("AI任务启动失败，请检查网络连接后稍后重试。", "AI处理失败", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    this.Close();
                    return;
                }

                //查询裁切进度
                this.updateAiPorcess();
            }
            else
            {
                MsgBox.Show("AI服务器初始化失败！  请检查网络连接是否正常或在线客服联系！", "提示", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                this.Close();
            }
        }

        public void updateAiPorcess()
        {
            //查询AI处理进度，更新进度条
            this.aiWorker = new BackgroundWorker();
            this.aiWorker.WorkerReportsProgress = true;
            this.aiWorker.WorkerSupportsCancellation = true;
            this.aiWorker.DoWork += new DoWorkEventHandler(doQueryClipedImageCountPersont);
            this.aiWorker.ProgressChanged += new ProgressChangedEventHandler(updateStep2Progressbar);
            this.aiWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(showDetailsUI);
            this.aiWorker.RunWorkerAsync();
        }

        private void doQueryClipedImageCountPersont(object sender, DoWorkEventArgs e) 
        {

            Thread.Sleep(500);
            this.clipedPhotoPecent = 0;
            // Ticks divided by 10000 gives milliseconds, which the stall timer below uses.
            long lastUpdateTime = DateTime.Now.Ticks / 10000;
            int maxNumber = 0;
            while (this.isContinueGetClipCountPersent && (this.clipedPhotoPecent < 100)) 
            {
                double clipPercent;
                // Three unparseable replies in a row, about a second apart, mark the server busy
                // and end polling; a good reply resets the count.
                if (!double.TryParse(this.nw.getCipedImgPercent(), out clipPercent))
                {
                    maxNumber++;
                    if (maxNumber >= 3)
                    {
                        isAiServerBusy = true;
                        return;
                    }
                    Thread.Sleep(1000);
                    continue;
                }
                maxNumber = 0;
                // Values are clamped to the range 0 to 100, and reaching 100 ends the loop.
                if (clipPercent < 0)
                    clipPercent = 0;
                if (clipPercent > 100)
                    clipPercent = 100;
                // Only a changed value is reported and restarts the stall timer, so 60 seconds
                // without change, even at a steady valid value, marks the server busy.
                if (this.clipedPhotoPecent != clipPercent)
                {
                    this.clipedPhotoPecent = clipPercent;
                    this.aiWorker.ReportProgress((int)this.clipedPhotoPecent);
                    lastUpdateTime = DateTime.Now.Ticks / 10000;
                }
                Thread.Sleep(1000);
                if ((DateTime.Now.Ticks / 10000 - lastUpdateTime) > 60000)
                {
                    this.isAiServerBusy = true;
                    return;
                }
            }
        }

        private void updateStep2Progressbar(object sender, ProgressChangedEventArgs e)
        {
            this.progressBar.Value = e.ProgressPercentage;
            // The bar receives the truncated integer while the label shows the exact value, so
            // 37.5 gives a bar of 37 and the text 37.5%.
            this.progressBarState.Text = this.clipedPhotoPecent.ToString("#0.0") + "%";
            if (e.ProgressPercentage > 0)
            {
                this.progressTip.Text = "（2/2）请稍等片刻，喝杯水，AI服务器正在全速处理图像 ...";
            }
        }

        private async void showDetailsUI(object sender, RunWorkerCompletedEventArgs e)
        {
            // Checks run in order: worker error, busy server, then, unless cancelled, an
            // unfinished percentage; only a run that reaches 100 charges quota and shows details,
            // and every path closes the window.
            if (e.Error != null)
            {
                MsgBox.Show("AI处理异常，请稍后重试。", "AI处理失败", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                this.Close();
                return;
            }

            if (this.isAiServerBusy)
            {
                MsgBox.Show("AI服务器繁忙，换背景功能异常。请错峰使用，稍后再试! 目前可导出“原色”照片！", "服务器繁忙", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                this.Close();
                return;
            }
            if (this.isContinueGetClipCountPersent)
            {
                if (this.clipedPhotoPecent < 100)
                {
                    MsgBox.Show("AI处理未完成，请稍后重试。", "AI处理失败", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    this.Close();
                    return;
                }

                // Quota is deducted before the details are shown, and the await keeps the window
                // open until the request completes.
                await this.DeductAiQuotaForCloudResultAsync();
                this.imageOutput.showDetailsInfo(); //展示详情 
            }
            this.Close();
        }

        private async System.Threading.Tasks.Task DeductAiQuotaForCloudResultAsync()
        {
            if (GuideRuntime.IsGuideMode)
                return;
            // Nothing is charged in guide mode, a second time for one run, for zero uploads,
            // without a licence profile, below 100% or for identity types under 2.
            if (this.isAiQuotaCharged || this.pendingAiQuotaChargeCount <= 0)
                return;
            if (this.window == null || this.window.licenseManager == null || this.window.licenseManager._currentProfile == null)
                return;
            if (this.clipedPhotoPecent < 100)
                return;
            if (this.window.licenseManager._currentProfile.IdentityType < 2)
                return;

            // The flag is set before the await, so a second call made during the request cannot
            // charge again.
            this.isAiQuotaCharged = true;
            await this.window.licenseManager.DecreaseAiQuotaAsync(this.pendingAiQuotaChargeCount);
        }
    }
}
