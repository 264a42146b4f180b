/*
 * Runs a photo export on a background worker. For each student who has a photo and is in the
 * output scope, it picks either the original image or a background-processed one. It resizes and
 * crops that image to the configured size, watermarks it, compresses it under the size limit and
 * writes it into a class folder under "1. 照片". It then writes the spreadsheets, the check-sheet
 * PDF and the printing guide. doCopyFile must be called to start the export, and the worker body
 * creates the NetWork instance that getClipedPhotoAddress needs. The shared compressGrade carries
 * the quality chosen for one photo over as the starting guess for the next, and the cancel button
 * sets a flag that the loop polls once per student.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using NPOI.HSSF.UserModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QRCoder;
using Microsoft.VisualBasic;
using PdfSharp.Pdf.IO;

namespace RALNERA
{
    /// <summary>
    /// 下载文件
    /// </summary>
    /// 
    public partial class CopyFile : Window
    {
        private MainWindow window;
        private FileOperate fo;
        private Crypto crypto;
        private string selectFolder;
        private NetWork netWork;
        private ImageOutput imageOutput;
        /// <summary>
        /// Counts only photos actually handed to copyPhotos in the current export; students whose
        /// image path is empty or whose file is missing are not counted.
        /// </summary>
        public int CompletedExportPhotoCount { get; private set; }
        private bool isCompress = true;
        /// <summary>
        /// Starting JPEG quality for the next photo. Each copyPhotos call overwrites it with the
        /// quality the previous photo ended at, or with 95 after a failure.
        /// </summary>
        private long compressGrade = 100;//图片压缩质量
        public BackgroundWorker copyFileWorker = new BackgroundWorker();
        /// <summary>
        /// Set on the UI thread by onCancelUpload and read by the worker after each student.
        /// </summary>
        public bool isCopyFileCancel = false;
        private bool isPhotoCopyFailed = false;
        /// <summary>
        /// Set on the worker when a spreadsheet or the check-sheet PDF could not be written;
        /// showDoworkResult then tells the user.
        /// </summary>
        private bool isInfoFileFailed = false;
        /// <summary>
        /// Default value; the full constructor replaces it with the suffix from FileOperate, and it
        /// is only used when building fallback file names.
        /// </summary>
        private string photoSuffix = ".jpg";

        public CopyFile()
        {
            InitializeComponent();
            if (this.fo == null) this.fo = new FileOperate();
        }

        public CopyFile(ImageOutput imageOutput, MainWindow window, FileOperate fo, Crypto crypto, string selectFolder, bool isCompress = true)
        {
            InitializeComponent();
            this.imageOutput = imageOutput;
            this.window = window;
            this.fo = fo ?? new FileOperate();
            this.selectFolder = selectFolder;
            this.crypto = crypto;
            this.isCompress = isCompress;
            // Marks the export as unfinished and clears the pass flag before work starts;
            // showDoworkResult and the end of updateProgressBar set them again.
            window.isPhotoCopyCompleted = false;
            imageOutput.isPass360 = false;
            photoSuffix = this.fo.getPhotoSuffix();
        }

        public void doCopyFile()
        {
            // Resets the cancel flag and wires the work, progress and completion handlers before
            // RunWorkerAsync; ReportProgress throws unless WorkerReportsProgress is true.
            isCopyFileCancel = false;
            copyFileWorker.WorkerReportsProgress = true;
            copyFileWorker.WorkerSupportsCancellation = true;
            copyFileWorker.DoWork += doCopyFile;
            copyFileWorker.ProgressChanged += updateProgressUi;
            copyFileWorker.RunWorkerCompleted += showDoworkResult;
            copyFileWorker.RunWorkerAsync();
        }

        private void doCopyFile(object sender, DoWorkEventArgs e)
        {
            // Runs on the worker thread. NetWork is only created here, so getClipedPhotoAddress
            // can download processed photos only after this has run.
            netWork = new NetWork(window, crypto);
            if (fo ==null)fo = new FileOperate();
            updateProgressBar(window, fo, selectFolder, isCompress);
        }
        private void updateProgressUi(object sender, ProgressChangedEventArgs e)
        {
            // Values above 100 leave the bar unchanged. Exactly 100 means every expected photo is
            // done and the check-sheet stage begins.
            if (e.ProgressPercentage <= 100)
            {
                this.progressBar.Value = e.ProgressPercentage;
                this.progressBarState.Text = e.ProgressPercentage.ToString() + "%";
            }
            if (e.ProgressPercentage == 100)
            {
                this.progressBarTip.Text = "进度（ 2/2 ）学生信息核对表生成中...";
            }
        }
        private void showDoworkResult(object sender, RunWorkerCompletedEventArgs e)
        {
            // Closes the dialog and marks completion unless the export was cancelled; an export
            // that stopped on an error is completed without a pass, so the caller asks for a retry.
            this.Close();
            window.isPhotoCopyCompleted = !isCopyFileCancel;
            if (isInfoFileFailed && !isCopyFileCancel)
            {
                MsgBox.Show("照片已导出，但学生信息表或确认表等文件生成失败，请退出360后重新导出！", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        private void onCancelUpload(object sender, RoutedEventArgs e)
        {
            // The loop sees the flag only after its current student, so one more photo may still
            // be written.
            this.isCopyFileCancel = true;
            this.Close();
            if (window != null) window.isPhotoCopyCompleted = false;
        }

        //copy照片到选择目录中。
        public void updateProgressBar(MainWindow window, FileOperate fo, string selectFolder, bool isCompress)
        {
            copyFileWorker.ReportProgress(0);
            // Works on a copied list, so changes to window.students during the export do not
            // affect the loop or the PDF.
            List<Student> students = window.students.ToList();

            // Denominator for both the progress percentage and the final pass check; it comes from
            // ImageOutput and is not recounted here.
            int allStuDentsNumber = imageOutput.getHavePhotoedStudentsNumber(students);
            int havePhotoedNumber = 0;
            this.CompletedExportPhotoCount = 0;
            isPhotoCopyFailed = false;
            char[] invalidChars = new char[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' };
            //将照片及信息表copy到所选目录
            for (int i = 0; i < students.Count; i++)
            {
                // Only students with a recorded picture state who fall inside the selected output
                // scope are exported; every other student still triggers the progress report
                // below.
                if (fo.getPictureState(students[i], crypto)&&imageOutput.isStudentInOutputScope(students[i]))
                {
                    string photoAdress = "";
                    // selectIndex 0 uses the original photo. Any other value goes through
                    // background processing, which either reads the local cache or downloads from
                    // the server.
                    if (imageOutput.selectIndex == 0) { 
                        //不扣底，检查原图路径
                        photoAdress = fo.getPictureAdress(students[i], crypto);
                    }
                    else
                    {
                        //扣底或换底，检查处理后的图片路径
                        photoAdress = getClipedPhotoAddress(students[i], crypto);
                    }
                    //需要确认photoAdress不为空，且文件实际存在，否则跳过图片。
                    if (String.IsNullOrEmpty(photoAdress) || !System.IO.File.Exists(photoAdress))
                    {
                        if (isCopyFileCancel) return;
                        continue;
                    }
                    // Counting after the existence check means the running number follows the
                    // order of export, and both the trial watermark decision and the fallback
                    // names use it.
                    havePhotoedNumber++;
                    this.CompletedExportPhotoCount = havePhotoedNumber;
                    bool applyTrialWatermark = imageOutput.ShouldApplyTrialWatermark(havePhotoedNumber);
                    string headPhotoName = students[i].DisplayNameMain;
                    if (string.IsNullOrWhiteSpace(headPhotoName))
                    {
                        // Only this fallback name gets photoSuffix appended; for example, the
                        // third exported photo without a display name becomes "未命名 3" plus the
                        // suffix.
                        headPhotoName = "未命名 " + havePhotoedNumber.ToString() + photoSuffix;
                    }
                    else
                    {
                        // Characters Windows forbids in file names become '-'; for example, "A/B"
                        // is written as "A-B".
                        foreach (char c in invalidChars) headPhotoName = headPhotoName.Replace(c, '-');
                    }
                    string headPhotoFolder = "\\1. 照片";
                    copyPhotos(headPhotoName, students[i], photoAdress, selectFolder + headPhotoFolder, applyTrialWatermark);
                }

                // Example: 12 of 40 expected photos reports 12 * 100 / 40 = 30. When zero photos
                // are expected, nothing is reported, which avoids a division by zero.
                if (allStuDentsNumber > 0) copyFileWorker.ReportProgress(havePhotoedNumber * 100 / allStuDentsNumber);
                // A cancel returns here, before any spreadsheet or PDF is written.
                if (isCopyFileCancel) return;
            }

            /*学生信息照片*/
            string excelAdress = selectFolder + "\\2. 信息";
            if (!System.IO.Directory.Exists(excelAdress)) System.IO.Directory.CreateDirectory(excelAdress);
            //excel创建类
            copyFileWorker.ReportProgress(0);
            // One timestamp is shared by all three generated files, so files from the same export
            // can be matched.
            string timeSymble = System.DateTime.Now.ToString("yyyyMMddHHmmss");
            DoExcel excelOutput = new DoExcel();
            /*生成未拍照学生信息表*/
            string noPhotoInfoAdress = excelAdress + "\\2. 未拍照学生_" + timeSymble + ".xls";
            // The no-photo sheet is written only when at least one student in the window still
            // lacks a photo.
            if (window.students.Count - window.getHavePhotoedNumber(window.getStudents()) > 0)
            {
                // Each output has its own catch, which only notes the failure for the end of the
                // export, so a failure in one spreadsheet or in the PDF does not stop the others.
                try
                {
                    HSSFWorkbook noPhotoStudentWorkBook = excelOutput.exportNoPhotoedStudents(window.students);
                    using (FileStream fs = System.IO.File.OpenWrite(noPhotoInfoAdress))
                    {
                        noPhotoStudentWorkBook.Write(fs);	//向打开的这个xls文件中写入mySheet表并保存。
                    }
                }
                catch {
                    isInfoFileFailed = true;
                }
            }

            /*班内学生信息表*/
            string allStudentInfoAdress = excelAdress + "\\3. 所有学生_" + timeSymble + ".xls";
            try
            {
                HSSFWorkbook allStudentExcel = excelOutput.exportAllStudentsForUser(window.students);
                using (FileStream fs = System.IO.File.OpenWrite(allStudentInfoAdress))
                {
                    allStudentExcel.Write(fs);	//向打开的这个xls文件中写入mySheet表并保存。
                }
            }
            catch
            {
                isInfoFileFailed = true;
            }

            try
            {
                /*生成Pdf*/
                string workBookAdress = excelAdress + "\\1. 照片信息确认表_" + timeSymble + ".pdf";
                PDF pdf = new PDF();
                // The PDF is built from the same copied list and expected count as the photo loop.
                if (!pdf.creatPdf(this, workBookAdress, students, allStuDentsNumber, fo, crypto, imageOutput)) isInfoFileFailed = true;

                //复制照片打印指南pdf
                string photoPrintGuidePdfAdress = System.AppDomain.CurrentDomain.BaseDirectory + "\\洗照片说明.pdf";
                string targetPhotoPrintGuidePath = selectFolder + "\\3.洗照片.pdf";
                // The printing guide is copied from the application directory, overwriting any
                // earlier copy, and is silently skipped when the source file is absent.
                if (System.IO.File.Exists(photoPrintGuidePdfAdress))
                {
                    System.IO.File.Copy(photoPrintGuidePdfAdress, targetPhotoPrintGuidePath, true);
                }
                
            }

            catch
            {
                isInfoFileFailed = true;
            }

            // isPass360 becomes true only when every expected photo was exported; a single skipped
            // student leaves it false.
            if (havePhotoedNumber == allStuDentsNumber && !isPhotoCopyFailed)
            {
                imageOutput.isPass360 = true;
            }
            else
            {
                imageOutput.isPass360 = false;
            }
        }

        //通过图片地址获取图片，文件名获取名字，学生实例获取照片的存储地址
        public void copyPhotos(string photoName, Student student, string photoAdress, string selectFolder, bool applyTrialPreviewWatermark = false)
        {
            // Photos land in <selectFolder>\<className>, or in \未命名班级 when the class name is
            // blank; the folder is created on first use.
            string target = selectFolder;
            string myClass = student.className;
            if (string.IsNullOrWhiteSpace(myClass))
            {
                target += "\\未命名班级";
            }
            else
            {
                foreach (char c in Path.GetInvalidFileNameChars()) myClass = myClass.Replace(c, '-');
                target += "\\" + myClass;
            }

            //如果根目录中没有班级文件夹，则创建。
            if (!System.IO.Directory.Exists(target)) System.IO.Directory.CreateDirectory(target);
            // The limit passed is imageMaxSize minus 5, and savePresetCompressImage subtracts 5
            // again. A limit of 100 therefore gives a target window of 85 to 90 KB. The returned
            // quality becomes the starting guess for the next photo.
            try
            {
                //图片的具体复制
                compressGrade = savePresetCompressImage(photoAdress, target + "\\" + photoName, compressGrade, window.imageMaxSize - 5, student, applyTrialPreviewWatermark);
            }
            catch
            {
                // Any failure skips this photo without writing a file and resets the next photo's
                // starting quality to 95.
                compressGrade = 95;
                isPhotoCopyFailed = true;
            }
        }
        //尺寸调整后的图片文件保存
        public long savePresetCompressImage(string imageMd5Adress, string imageAdress, long compressionGrade, int photoMaxSize, Student student = null, bool applyTrialPreviewWatermark = false)
        {
            // The image is resized and watermarked once, then re-encoded in memory at different
            // qualities until the size fits. The quality actually used is returned so copyPhotos
            // can store it as the next starting guess.
            int[] wh = getImageWidthHeightfromConfigFile();
            int width = wh[0], height = wh[1];

            if (fo == null) fo = new FileOperate();
            ImageCodecInfo codecInfo = fo.getEncoderInfo("image/jpeg");
            System.Drawing.Imaging.Encoder encoder = System.Drawing.Imaging.Encoder.Quality;
            EncoderParameters encoderParams = new EncoderParameters(1);
            // Example: photoMaxSize 95 gives adc_maxSize 90 and adc_minSize 85. The lower bound
            // applies only to the first attempt.
            long adc_maxSize = photoMaxSize - 5;
            if (adc_maxSize <= 0) adc_maxSize = photoMaxSize; // fallback
            long adc_minSize = adc_maxSize - 5;

            Bitmap sizeAdjustedImage = adjustImageSize(imageMd5Adress, width, height);
            // An unreadable source writes nothing, marks the export as failed and returns the
            // incoming quality unchanged.
            if (sizeAdjustedImage == null)
            {
                isPhotoCopyFailed = true;
                return compressionGrade;
            }
            using (sizeAdjustedImage)
            using (Bitmap watermarkedImage = WatermarkProcessor.ProcessStudentPhoto(sizeAdjustedImage, student, applyTrialPreviewWatermark)) // 水印后处理
            {
            // bestQualityBytes stays null until some encoding fits, and each later stage runs only
            // while it is still null.
            byte[] bestQualityBytes = null;
            long currentQuality = compressionGrade;

                // 限制初始质量范围在[45,95]，低于45易出现色块，超过95文件过大
                long currentTargetQuality = compressionGrade;
                if (currentTargetQuality < 45) currentTargetQuality = 45;
                if (currentTargetQuality > 95) currentTargetQuality = 95;
                
                // 先测试当前质量
                encoderParams.Param[0] = new EncoderParameter(encoder, currentTargetQuality);
                using (System.IO.MemoryStream testStream = new System.IO.MemoryStream())
                {
                    watermarkedImage.Save(testStream, codecInfo, encoderParams);
                    // Integer division truncates, so an encoding of 90.9 KB counts as 90.
                    long testKB = testStream.Length / 1024;
                    // The first attempt is kept only if it lands inside the window. A result
                    // smaller than adc_minSize falls through to the search so that a higher
                    // quality can be used.
                    if (testKB <= adc_maxSize && testKB >= adc_minSize)
                    {
                        bestQualityBytes = testStream.ToArray();
                        currentQuality = currentTargetQuality;
                    }
                }

                // 如果当前质量未达标，进行二分查找优化
                if (bestQualityBytes == null)
                {
                    // Binary search for the highest quality from 45 to 95 whose output is at most
                    // adc_maxSize; the lower bound is ignored here. Trace: mid 70 fits, so low
                    // becomes 71; mid 83 is too big, so high becomes 82; this continues until low
                    // passes high, and the last fitting encoding is kept.
                    long low = 45, high = 95;
                    
                    long lowestQuality = 45; // 记录不超过上限的最高质量

                    while (low <= high)
                    {
                        long mid = (low + high) / 2;
                        encoderParams.Param[0] = new EncoderParameter(encoder, mid);
                        using (System.IO.MemoryStream testStream = new System.IO.MemoryStream())
                        {
                            watermarkedImage.Save(testStream, codecInfo, encoderParams);
                            long currentKB = testStream.Length / 1024;
                            
                            if (currentKB <= adc_maxSize)
                            {
                                bestQualityBytes = testStream.ToArray();
                                lowestQuality = mid; // 记录可行质量
                                low = mid + 1;
                            }
                            else
                            {
                                high = mid - 1;
                            }
                        }
                    }
                    
                    // lowestQuality holds the last quality that fit, which is the highest one
                    // tried. If none fit it stays 45, but the next stage then overwrites it.
                    currentQuality = lowestQuality;
                }

                // 兜底机制：如果45质量仍超过上限，在45以下寻找可行质量
                if (bestQualityBytes == null)
                {
                    // Runs the same search over 1 to 44, only when even quality 45 is over the
                    // limit.
                    long low = 1, high = 44; // 确保在45以下寻找
                    long bestLowQuality = 1;
                    
                    while (low <= high)
                    {
                        long mid = (low + high) / 2;
                        encoderParams.Param[0] = new EncoderParameter(encoder, mid);
                        using (System.IO.MemoryStream testStream = new System.IO.MemoryStream())
                        {
                            watermarkedImage.Save(testStream, codecInfo, encoderParams);
                            long currentKB = testStream.Length / 1024;
                            
                            if (currentKB <= adc_maxSize)
                            {
                                bestLowQuality = mid;
                                bestQualityBytes = testStream.ToArray();
                                low = mid + 1;
                            }
                            else
                            {
                                high = mid - 1;
                            }
                        }
                    }
                    currentQuality = bestLowQuality;
                }

                // 记录低质量警告
                if (currentQuality < 45) 
                {
                    // The warning only goes to the console; the image is still written.
                    Console.WriteLine("图片压缩低于推荐质量，可能出现色块");
                }

                // 最终兜底方案
                if (bestQualityBytes == null)
                {
                    // If no quality from 1 upward fits, quality 1 is written anyway, so the file
                    // can exceed the limit.
                    encoderParams.Param[0] = new EncoderParameter(encoder, 1);
                    using (System.IO.MemoryStream finalStream = new System.IO.MemoryStream())
                    {
                        watermarkedImage.Save(finalStream, codecInfo, encoderParams);
                        bestQualityBytes = finalStream.ToArray();
                        currentQuality = 1;
                    }
                }

                // 保存图片
                try
                {
                    if (bestQualityBytes != null)
                    {
                        System.IO.File.WriteAllBytes(imageAdress, bestQualityBytes);
                    }
                    // Returns the quality used; a write failure instead returns the caller's
                    // starting quality, so the next photo begins from it.
                    return currentQuality;
                }
                catch (Exception e)
                {
                    Console.WriteLine("保存图片IO异常: " + e.Message);
                    isPhotoCopyFailed = true;
                    return compressionGrade;
                }
            }
        }
        //获取照片像素宽高
        private int[] getImageWidthHeightfromConfigFile()
        {
            // The defaults 307×378 apply when a setting is missing or not an integer. If
            // photoWidth parses but photoHeight does not, the width from the file is kept with the
            // default height.
            int width = 307;
            int height = 378;
            string unit = fo.getDataFromConfig("SizeUnit");
            try
            {
                width = int.Parse(fo.getDataFromConfig("photoWidth"));
                height = int.Parse(fo.getDataFromConfig("photoHeight"));
            }
            catch
            {

            }
            //mm转像素
            if (unit == "1")
            {
                // SizeUnit "1" means the stored values are millimetres, which are converted to
                // pixels at the configured resolution; any other value is taken as pixels.
                width = (int)convertImageSizeMMtoPixel((double)width);
                height = (int)convertImageSizeMMtoPixel((double)height);
            }

            return new int[] { width, height };
        }
        //mm宽高转像素
        private double convertImageSizeMMtoPixel(double mmValue)
        {
            double resolutionValue = fo.getImageResolutionSetFromConfigfile();
            // Example: 26 mm at 300 dpi is 26 / 25.4 * 300 ≈ 307.09, which the caller truncates to
            // 307.
            return mmValue * 1.0 / 25.4 * resolutionValue;
        }
        /// <summary>
        /// Copies the file into memory so that GDI+ does not keep the source file open;
        /// FileShare.ReadWrite allows reading a file that another process holds. The MemoryStream
        /// is left open because a Bitmap needs its stream for its whole lifetime. Returns null on
        /// any failure.
        /// </summary>
        private Bitmap LoadImageWithoutLocking(string path)
        {
            try
            {
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    var memory = new MemoryStream();
                    stream.CopyTo(memory);
                    memory.Position = 0;
                    return new Bitmap(memory);
                }
            }
            catch
            {
                return null;
            }
        }
        /*尺寸调整*/
        public Bitmap adjustImageSize(string imageAdress, int width, int height)
        {
            // The loaded image is disposed when this block ends. The returned bitmap is new, and
            // the caller owns and disposes it.
            using (System.Drawing.Image image = LoadImageWithoutLocking(imageAdress))
            {
                if (image == null) return null;

                //重设宽高
                if (width == 0 && height == 0)
                {
                    // If both sizes are zero, the source size is kept. If only one is zero, it is
                    // derived from the aspect ratio with integer math; for example, height 378
                    // with a 600×800 source gives width 378 * 600 / 800 = 283.
                    width = image.Width;
                    height = image.Height;
                }
                else if (width == 0)
                {
                    width = height * image.Width / image.Height;
                }
                else if (height == 0)
                {
                    height = width * image.Height / image.Width;
                }

                //尺寸压缩
                Bitmap bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb);
                // The output is 24-bit RGB with no alpha channel, so the white clear shows through
                // any transparent areas. Its DPI comes from the config and falls back to 300 on
                // error.
                int imageResultion = 300;
                if (fo == null) fo = new FileOperate();
                try
                {
                    imageResultion = fo.getImageResolutionSetFromConfigfile();
                }
                catch { }
                bitmap.SetResolution(imageResultion, imageResultion);
                using (Graphics graphics = Graphics.FromImage(bitmap))
                {
                    //设置
                    graphics.CompositingMode = CompositingMode.SourceCopy; // 替代SourceOver模式
                    graphics.CompositingQuality = CompositingQuality.HighQuality;
                    graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    graphics.SmoothingMode = SmoothingMode.None; // 关闭抗锯齿
                    graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                    graphics.Clear(Color.White);

                    using (ImageAttributes wrapMode = new ImageAttributes())
                    {
                        // TileFlipXY mirrors edge pixels during bicubic sampling, so the borders
                        // do not blend with empty space outside the source.
                        wrapMode.SetWrapMode(WrapMode.TileFlipXY);

                        //去除EXIF中的缩略图数据
                        try
                        {
                            image.RemovePropertyItem(0x501B);
                        }
                        catch { }

                        // 计算防止拉伸的裁剪区域 (保持比例)
                        float targetAspect = (float)width / height;
                        // Crops the source to the target aspect instead of stretching it. Example:
                        // a 307×378 target (0.812) from a 600×800 source (0.75) keeps the full
                        // width and the top 600 / 0.812 ≈ 739 rows. From a 1000×800 source (1.25)
                        // it keeps the full height and a centred width of about 650, starting at x
                        // ≈ 175.
                        float srcAspect = (float)image.Width / image.Height;
                        
                        float srcX = 0, srcY = 0;
                        float srcW = image.Width, srcH = image.Height;

                        // Aspect ratios within 0.001 of each other are drawn whole, without
                        // cropping.
                        if (Math.Abs(targetAspect - srcAspect) > 0.001f)
                        {
                            if (targetAspect > srcAspect)
                            {
                                // 目标比较宽
                                srcW = image.Width;
                                srcH = image.Width / targetAspect;
                                srcX = 0;
                                srcY = 0;
                            }
                            else
                            {
                                // 目标比较窄
                                srcH = image.Height;
                                srcW = image.Height * targetAspect;
                                srcY = 0;
                                srcX = (image.Width - srcW) / 2;
                            }
                        }

                        graphics.DrawImage(image, new Rectangle(0, 0, width, height), srcX, srcY, srcW, srcH, GraphicsUnit.Pixel, wrapMode);
                    }

                }

                return bitmap;
            }
        }
        //返回扣底或换底后的照片路径。
        private string getClipedPhotoAddress(Student student, Crypto crypto)
        {
            // Returns the path of a .vph file holding the processed photo composited on the chosen
            // background colour. Any failure returns null, which makes the export loop skip the
            // student.
            try
            {
                // 创建用于存放处理后图片的目录
                string outputDir = Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "photos", crypto.getCurrentYear(), "cliped");
                if (!Directory.Exists(outputDir))
                    Directory.CreateDirectory(outputDir);

                // The name is an MD5 hash derived from the student's UUID, so each student maps to
                // one fixed output and cache name, and reruns overwrite the same file.
                string md5Str = student.UUID+"vx";
                string random_id = crypto.getMd5Hash(md5Str);
                string outputPath = Path.Combine(outputDir, random_id + ".vph");
                string aiResultName = random_id + ".png";

                // 核心逻辑切换：优先读取本地缓存
                int[] wh = getImageWidthHeightfromConfigFile();
                bool needCutting = imageOutput.isCuttingPhoto;
                bool needClear = imageOutput.isClearPhoto;
                bool cropFill = (imageOutput.selectIndex != 0); // 获取填充模式
                string originalPath = fo.getPictureAdress(student, crypto);
                // The cache is looked up by that name together with the original path, the cut and
                // clear flags, the target size and the fill mode, so changing any of these misses
                // the cache. cropFill is always true here, because the export loop calls this only
                // when selectIndex is not 0.
                Bitmap cachedBmp = AiCacheManager.LoadCacheBitmap(random_id, originalPath, needCutting, needClear, wh[0], wh[1], cropFill);
                
                if (cachedBmp != null)
                {
                    using (cachedBmp)
                    using (Bitmap myphoto = imageOutput.getPhotoWithBackGround(cachedBmp, imageOutput.color))
                    {
                        fo.savePicture(outputPath, myphoto);
                    }
                    return outputPath;
                }

                // 缓存未命中：调用云端API进行扣底 / 换底
                byte[] bytes = netWork.getClipedImg(aiResultName);
                if (bytes == null || bytes.Length == 0)
                    return null;

                // The downloaded bytes are cached before the background is applied, and the colour
                // is not part of the cache key, so a later export with another colour reuses them.
                AiCacheManager.SaveCache(random_id, originalPath, needCutting, needClear, wh[0], wh[1], cropFill, bytes);

                using (MemoryStream stream = new MemoryStream(bytes))
                using (Bitmap image = new Bitmap(stream))
                using (Bitmap myphoto = imageOutput.getPhotoWithBackGround(image, imageOutput.color))
                {
                    fo.savePicture(outputPath, myphoto);
                }
                return outputPath;
            }
            catch
            {
                return null;
            }
        }

    }
}
