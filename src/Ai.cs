/*
 * Builds the AI preview for the first photographed student on a background thread. doAiPrivewWork
 * reads the photo size from config and starts a worker. getAiPrivew uploads the class JSON and
 * that student's picture, then asks the server for an uncropped and then a cropped preview through
 * requestAndSavePreview. getAIPrivewResult hands the outcome back to the main window on the UI
 * thread. The worker and the handler share isJosnUpload and firstPhotoAdress, and network consent
 * is checked again before each step so that withdrawing it stops the work early.
 */
using FlashCap;
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;

namespace RALNERA
{
    class Ai
    {
        MainWindow window;
        private NetWork netWork;
        Crypto crypto;
        /// <summary>
        /// Written by the worker from the JSON upload result and read by getAIPrivewResult to
        /// decide whether the UI is updated at all.
        /// </summary>
        private bool isJosnUpload;
        private ImageOutput imageOutput;
        FileOperate fo = new FileOperate();
        public string firstPhotoAdress = ""; //第一张照片存储地址

        public Ai(ImageOutput imageOutput, MainWindow window, NetWork netWork)
        {
            this.window = window;
            this.netWork = netWork;
            this.imageOutput = imageOutput;
            crypto = new Crypto();
        }

        #region 获取第一张照片AI处理后预览图：用于开启预览
        public void doAiPrivewWork()
        {
            if (!window.HasAiNetworkConsent())
            {
                window.isAiPreviewRuning = false;
                isJosnUpload = false; // 更改了状态
                return;
            }

            window.isAiPreviewRuning = true;
            string photoAdress = fo.getFirstPhotoedStudentAdress(window.students.ToList()); //获取第一张照片地址

            // 获取当前拍照设置的宽高
            int w = 307;
            int h = 378;
            // Either value that is missing or not an integer keeps its default of 307 by 378; if
            // only the height fails, the width already parsed is kept.
            try { 
                w = int.Parse(fo.getDataFromConfig("currentWidth"));
                h = int.Parse(fo.getDataFromConfig("currentHeight"));
            }catch { }

            BackgroundWorker bw = new BackgroundWorker();
            bw.WorkerReportsProgress = false;
            bw.WorkerSupportsCancellation = true;
            bw.DoWork += new DoWorkEventHandler(getAiPrivew);
            bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.getAIPrivewResult);

            AiWorkerArgs args = new AiWorkerArgs() { PhotoAddress = photoAdress, Width = w, Height = h };
            bw.RunWorkerAsync(args);
        }

        // 辅助函数：请求并轮询获取 AI 预览图并保存直接保存到目标缓存（无需额外 IO）
        private bool requestAndSavePreview(string bgColor, bool isMatting, bool isCrop, bool isClear, int w, int h, string tag, Action<Bitmap> saveCacheAction)
        {
            // Returns true only after a reply longer than 100 bytes has been decoded and passed to
            // saveCacheAction; a withdrawn consent, a refused start, an exception or 25 empty
            // polls all give false.
            try
            {
                if (!window.HasAiNetworkConsent())
                {
                    return false;
                }

                bool isBuildingPreview = netWork.doPreviewClip(bgColor, isMatting, isCrop, isClear, w, h, tag);
                if (!isBuildingPreview)
                {
                    return false;
                }

                // 轮询获取服务端预览结果，最多等待约25秒
                for (int i = 0; i < 25; i++)
                {
                    if (!window.HasAiNetworkConsent())
                    {
                        return false;
                    }

                    // Each pass sleeps one second before it asks, so the 25 passes span about 25
                    // seconds; a fetch or decode error only skips that pass.
                    Thread.Sleep(1000);
                    try
                    {
                        byte[] imgData = netWork.getPreviewClipedImg(tag);
                        if (imgData != null && imgData.Length > 100)
                        {
                            using (var ms = new MemoryStream(imgData))
                            using (var fullImg = new Bitmap(ms))
                            {
                                // The bitmap and its stream are disposed as soon as the callback
                                // returns, so the callback must finish saving or copying the image
                                // before then.
                                saveCacheAction(fullImg);
                            }
                            return true;
                        }
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("AI 预览请求异常 (tag=" + tag + "): " + ex.Message);
            }
            return false;
        }

        private void getAiPrivew(object sender, DoWorkEventArgs e)
        {
            AiWorkerArgs args = e.Argument as AiWorkerArgs;
            // Recorded before any upload, so the completion handler passes the address to the
            // window even when the preview fails.
            this.firstPhotoAdress = args.PhotoAddress; //将当前照片地址传给外界
            bool isPreviewCachedSuccessfully = false;
            bool isCropPreviewCachedSuccessfully = false;

            try
            {
                isJosnUpload = window.uploadJsonFile(crypto, window.students, false);

                if (isJosnUpload)
                {
                    if (!window.HasAiNetworkConsent())
                    {
                        return;
                    }

                    if (string.IsNullOrEmpty(args.PhotoAddress))
                    {
                        return;
                    }

                    // 3.1 发送第一张照片到 AI 服务器
                    string newName = args.PhotoAddress + new Random().Next(100, 999);
                    // The upload uses a copy whose name is the original path plus a random number
                    // from 100 to 998, and any error deleting that copy afterwards is ignored; a
                    // path that does not exist is passed to the upload unchanged.
                    if (File.Exists(args.PhotoAddress))
                    {
                        File.Copy(args.PhotoAddress, newName, true);
                        netWork.sendPicturetoStoreServer(newName);
                        try { File.Delete(newName); } catch { }
                    }
                    else
                    {
                        netWork.sendPicturetoStoreServer(args.PhotoAddress);
                    }

                        // 3.2 构建参数
                        string bgColorHex = imageOutput != null ? String.Format("#{0:X2}{1:X2}{2:X2}", imageOutput.color.R, imageOutput.color.G, imageOutput.color.B) : "#438EDB";
                        // With no imageOutput, the fixed colour is used and sharpening is off;
                        // otherwise the colour is written as #RRGGBB, so R=255, G=0, B=16 gives
                        // #FF0010.
                        bool isClear = imageOutput != null ? imageOutput.isClearPhoto : false;

                        // 3.3 预览 1: 请求【无切割缓存】图
                        isPreviewCachedSuccessfully = requestAndSavePreview(bgColorHex, true, false, isClear, args.Width, args.Height, "nocrop", (fullImg) => {
                            fo.saveClipCash(fullImg);
                        });
                    Console.WriteLine("预览缓存[抠图无裁切]: " + (isPreviewCachedSuccessfully ? "成功" : "失败"));

                        // 3.4 预览 2: 请求【有切割缓存】图
                        isCropPreviewCachedSuccessfully = requestAndSavePreview(bgColorHex, true, true, isClear, args.Width, args.Height, "crop", (fullImg) => {
                            // The cropped request starts only after polling for the uncropped one
                            // has ended, so the two together can take about 50 seconds; matting is
                            // requested both times.
                            fo.saveClipCashCrop(fullImg);
                        });
                    Console.WriteLine("预览缓存[抠图有裁切]: " + (isCropPreviewCachedSuccessfully ? "成功" : "失败"));
                }

                // 3.5 设置最终结果：只要有一个预览成功即可
                e.Result = isPreviewCachedSuccessfully || isCropPreviewCachedSuccessfully;
            }
            catch (Exception ex)
            {
                Console.WriteLine("AI 预览处理异常: " + ex.Message);
            }
        }

        // 参数类
        private class AiWorkerArgs
        {
            public string PhotoAddress { get; set; }
            public int Width { get; set; }
            public int Height { get; set; }
        }

        private void getAIPrivewResult(object sender, RunWorkerCompletedEventArgs e)
        {
            // If the JSON upload failed and an output view exists, the handler only clears
            // isAiPreviewRuning and hides the loading indicator before returning, so the other
            // preview flags keep their current values; without an output view it goes on and
            // records the result.
            if (!isJosnUpload && this.imageOutput != null) // Ensure isJosnUpload prevents premature UI updates
            {
                window.isAiPreviewRuning = false;
                imageOutput.LoadingClip.Visibility = System.Windows.Visibility.Hidden;
                if (GuideRuntime.IsGuideMode)
                {
                    this.window.SetGuideAutomationState("Error:AiPreviewFailed;Reason=JsonUpload");
                }
                return; //没请求成功，不执行回调
            }

            // Only a worker that finished without error and returned the boolean true counts; an
            // error, a null result or false all give false.
            bool isPreviewCachedSuccessfully = (e.Error == null && e.Result is bool result && result);
            window.firstPhotoAdress = this.firstPhotoAdress; //将获取图片实际地址传递过去
            window.isAiPreviewRuning = false;
            window.isHavePreviewCliped = isPreviewCachedSuccessfully; //预览已缓存

            if (this.imageOutput != null)
            {
                imageOutput.showImageSize(window.students.ToList()); //默认显示1寸照的尺寸
                imageOutput.LoadingClip.Visibility = System.Windows.Visibility.Hidden;
                imageOutput.updateImageBackColor(); //不传参数，刷新为拍摄的图片
                
                if (GuideRuntime.IsGuideMode)
                {
                    string state = isPreviewCachedSuccessfully
                        ? $"Ready:AiPreviewReady;Crop={(imageOutput.isCuttingPhoto ? "true" : "false")}"
                        : "Error:AiPreviewFailed;Reason=PreviewCache";
                    this.window.SetGuideAutomationState(state);
                }
            }
        }
        #endregion
    }
}
