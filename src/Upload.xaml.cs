/*
 * Uploads the roster data and then each student's photo to the server, showing progress in this
 * window. The button handler onUpdateProgessBar first sends the student list through
 * MainWindow.uploadJsonFile on a background task, with up to three attempts. Only if that succeeds
 * does it run uploadPhotosAsync on another task, which passes every UI change back through the
 * Dispatcher; updateProgressBar is a synchronous version of the same photo loop. Both loops send
 * only students whose photo FileOperate reports as present, retry a failed photo before giving up,
 * and record the outcome in window.uploadState.
 */
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System;

namespace RALNERA
{
    /// <summary>
    /// Upload.xaml 的交互逻辑
    /// </summary>
    public partial class Upload : Window
    {
        private MainWindow window;
        private FileOperate fo;
        private Crypto crypto;
        public Upload(MainWindow window, FileOperate fo, Crypto crypto)
        {
            InitializeComponent();
            this.window = window;
            this.fo = fo;
            this.crypto = crypto;
        }

        /// <summary>
        /// 取消上传
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void onCancelUpload(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        #region 100%
        /// <summary>
        /// 更新进度条
        /// </summary>
        /// <param name="window">调用的窗体</param>
        /// <returns></returns>
        public bool updateProgressBar(MainWindow window, FileOperate fo, Crypto crypto)
        {
            // Progress is based on the loop index over all students, including those skipped for
            // having no photo, so with 40 students, finishing index 9 shows 25.0%.
            int count = window.students.Count;
            NetWork network = new NetWork(window, crypto);
            int errTimes = 0;
            //需把ObservableCollection改为List，防止线程往里面Add元素报错
            List<Student> student = window.students.ToList();
            for (int i = 0; i < count; i++)
            {
                string pictureAdress = "";
                // Students for whom getPictureState returns false are skipped without any request.
                if (fo.getPictureState(student[i], crypto))
                {
                    pictureAdress = fo.getPictureAdress(student[i], crypto);   //获取照片地址
                    if (!network.sendPicturetoServer(pictureAdress))
                    {
                        if (errTimes < 3)
                        {
                            // Decrementing i makes the loop send the same photo again. errTimes
                            // allows three retries, so a photo gets four attempts before the
                            // upload is abandoned, and any success resets the count for the next
                            // photo.
                            i--;
                            ++errTimes;
                        }
                        else
                        {
                            MsgBox.Show("服务器连接失败！请检查网络连接是否正常或与客服联系。", "提示", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                            this.Close();
                            window.uploadState = false;
                            return false;
                        }
                    }
                    else
                    {
                        // The bar value is set through the Dispatcher at Background priority, but
                        // the percentage text is set directly, so this method has to run on the
                        // window's own thread.
                        progressBar.Dispatcher.Invoke(new Action<DependencyProperty, object>(progressBar.SetValue), System.Windows.Threading.DispatcherPriority.Background, System.Windows.Controls.Primitives.RangeBase.ValueProperty, (((double)(i + 1) / count) * 100));//此UI线程收到请求与上述后台线程完全独立，丝毫不影响界面响应                
                        progressBarState.Text = (((double)(i + 1) / count) * 100).ToString("#0.0") + "%";
                        errTimes = 0;
                    }
                }
            }
            this.Close();//上传完毕自动关闭进度界面
            window.uploadState = true;
            return true;
        }

        /// <summary>
        /// 获取已拍照数量
        /// </summary>
        /// <param name="students">学生信息</param>
        /// <returns></returns>
        public int getHavePhotoedNumber(List<Student> students)
        {
            // Counts students whose studentState is true; an empty list gives 0.
            int photoedNum = 0;
            for (int i = 0; i < students.Count; i++)
            {
                if (students[i].studentState == true)
                    ++photoedNum;
            }
            return photoedNum;
        }
        #endregion

        /// <summary>
        /// 同时进行照片的上传和数据的上传以及进度条的变化
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void onUpdateProgessBar(object sender, RoutedEventArgs e)
        {
            // 演示模式：直接显示进度条，不发起真实上传
            if (GuideRuntime.IsGuideMode)
            {
                // Guide mode shows a fixed 42% and reports the demo state to MainWindow without
                // contacting the server.
                progressBar.Value = 42;
                progressBarState.Text = "42%";
                window?.SetGuideAutomationState("Ready:UploadProgressDemo;NoUpload=true");
                return;
            }
             //禁用触发上传的按钮
             if (sender is Button)
            {
                (sender as Button).IsEnabled = false;
            }

            // The data upload has to succeed before any photo is sent; on failure the window
            // closes without changing uploadState.
            if (!await Task.Run<bool>(() => { return uploadJsonFile(crypto, window.students); }))
            {
                MsgBox.Show("服务器连接失败！请检查网络连接是否正常或与客服联系。", "提示", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                this.Close();
                return;
            }

            // Running the photo loop on a task keeps the UI thread free to handle the Dispatcher
            // calls the loop makes.
            await Task.Run(() => 
            { 
                uploadPhotosAsync(); 
            });
        }

        /// <summary>
        /// 同步方法执行照片上传
        /// </summary>
        private void uploadPhotosAsync()
        {
            // count is read before the copy is taken, and the loop indexes studentsCopy with it,
            // so both must have the same length.
            int count = window.students.Count;
            NetWork network = new NetWork(window, crypto);

            // 获取学生列表的副本以避免跨线程问题
            List<Student> studentsCopy = null;
            // The list is copied on the UI thread, so the loop walks a snapshot instead of the
            // bound collection.
            this.Dispatcher.Invoke(() => 
            {
                studentsCopy = window.students.ToList();
            });

            int errTimes = 0;

            for (int i = 0; i < count; i++)
            {
                string pictureAdress = "";
                if (fo.getPictureState(studentsCopy[i], crypto))
                {
                    pictureAdress = fo.getPictureAdress(studentsCopy[i], crypto);   //获取照片地址
                    if (!network.sendPicturetoServer(pictureAdress))
                    {
                        if (errTimes < 3)
                        {
                            i--;
                            ++errTimes;
                        }
                        else
                        {
                            // 在UI线程上显示消息框
                            this.Dispatcher.Invoke(() =>
                            {
                                MsgBox.Show("服务器连接失败！请检查网络连接是否正常或与客服联系。", "提示", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                                this.Close();
                                window.uploadState = false;
                            });
                            // Returning after the failure dialog leaves uploadState false and
                            // sends no further photos.
                            return;
                        }
                    }
                    else
                    {
                        errTimes = 0;
                        double progress = ((double)(i + 1) / count) * 100d;
                        
                        // 通过Dispatcher更新UI线程中的进度条
                        this.Dispatcher.Invoke(() =>
                        {
                            // progress is computed on the worker thread and captured by the
                            // lambda; 3 of 12 students gives 25 and the text "25.0%".
                            progressBar.Value = progress;
                            progressBarState.Text = progress.ToString("#0.0") + "%";
                        });
                    }
                }
            }
            
            // 在UI线程上关闭窗口
            this.Dispatcher.Invoke(() =>
            {
                // uploadState is set to true for a finished run even when some students had no
                // photo to send.
                window.uploadState = true;
                this.Close();//上传完毕自动关闭进度界面
            });
        }

        /// <summary>
        /// 上传数据 - 需要通过学生列表来上传数据
        /// </summary>
        /// <param name="students"></param>
        /// <returns></returns>
        private bool uploadJsonFile(Crypto crypto, System.Collections.ObjectModel.ObservableCollection<Student> students )
        {
            int count = 0;  //避免网络卡段，再次发送
            bool flag = false;
            // Calls window.uploadJsonFile at most three times and stops at the first call that
            // returns true; the result of the last attempt is returned.
            for (; count < 3; count++)    //不行就再试两次
            {
                flag = window.uploadJsonFile(crypto, window.students, true);    //使用相同的按钮调用这个方法，避免了跨线程问题
                if (flag)
                {
                    break;
                }
            }
            return flag;
        }

    }
}
