/*
 * Starts the WPF application and handles its crashes. Startup checks the OS, hooks three global
 * exception handlers, applies a pending software-rendering flag, shows a splash screen outside
 * guide mode, and then opens the main window. The nested RenderCompatHelper keeps a small JSON
 * state file in the user's local application data. The UI exception handler writes that file when
 * it detects a render-thread failure, and the next startup reads it, forces software rendering,
 * and deletes it once the main window has been shown, so the fallback lasts for one launch only.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

namespace RALNERA
{
    public partial class App : Application
    {
        /// <summary>
        /// This is async void, so the awaited splash delay hands control back to the dispatcher
        /// while the rest of startup waits.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            ConfigureNetworkSecurity();
            System.Diagnostics.PresentationTraceSources.DataBindingSource.Switch.Level = System.Diagnostics.SourceLevels.Critical;

            // Relative paths then resolve against the executable's folder, whatever folder the
            // process was started from.
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            // Runs before LaunchProjectPath and IsGuideMode are read below, since both come from
            // GuideRuntime.
            GuideRuntime.Initialize(e.Args);
            base.OnStartup(e);
            // Any failure while reading the OS version is swallowed, so the check can only block
            // startup and never crash it.
            try
            {
                var os = Environment.OSVersion;
                if (os.Version.Major == 6 && os.Version.Minor == 1)
                {
                    // ServicePack can be null, so it becomes "" and then counts as missing SP1.
                    var sp = os.ServicePack ?? "";
                    if (!sp.Contains("Service Pack 1") && !sp.Contains("SP1"))
                    {
                        MessageBox.Show("Windows 7 需要安装 Service Pack 1 才能运行本软件（.NET Framework 4.6.2）。", "环境不满足", MessageBoxButton.OK, MessageBoxImage.Warning);
                        // Shutdown happens before any exception handler is hooked or any window is
                        // created, so nothing else runs.
                        Shutdown();
                        return;
                    }
                }
            }
            catch { }
            string vxpFilePath = GuideRuntime.LaunchProjectPath;

            DispatcherUnhandledException += OnDispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += OnCurrentDomainUnhandledException;
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += OnTaskSchedulerUnobservedTaskException;
            if (!GuideRuntime.IsGuideMode)
            {
                // Guide mode skips uploading any pending logs.
                LogReporter.FlushPendingInBackground();
            }

            bool renderCompatApplied = false;
            try
            {
                string lastCode;
                // This runs before any window is created here, so the forced SoftwareOnly mode
                // already applies to the splash and main windows.
                renderCompatApplied = RenderCompatHelper.TryApplySoftwareRendering(out lastCode);
                if (renderCompatApplied)
                {
                    LogReporter.ReportDiagnostic(
                        "RenderCompat_Startup",
                        "已启用一次性软件渲染兼容模式。",
                        RenderCompatHelper.BuildContext(null, true, lastCode));
                }
            }
            catch (Exception compatEx)
            {
                LogReporter.ReportHandled(
                    "RenderCompat_Exception",
                    "启用渲染兼容模式时发生未预期异常。",
                    compatEx,
                    RenderCompatHelper.BuildContext(compatEx, false, ""));
            }

            SplashWindow splash = null;
            if (!GuideRuntime.IsGuideMode)
            {
                splash = new SplashWindow();
                splash.Show();

                // The awaited delay keeps the splash visible for at least 1.5 seconds while the
                // dispatcher stays free to draw it.
                await Task.Run(async () =>
                {
                    await Task.Delay(1500);
                });
            }

            MainWindow mainWindow = new MainWindow();

            // An empty or null path opens the main window with no project loaded.
            if (!string.IsNullOrEmpty(vxpFilePath))
            {
                mainWindow.LoadProjectFromPath(vxpFilePath);
            }

            this.MainWindow = mainWindow;
            mainWindow.Show();
            // The flag is cleared only after the main window is shown. If startup fails before
            // this point, the next launch uses software rendering again.
            if (renderCompatApplied)
            {
                try
                {
                    RenderCompatHelper.ClearPendingSoftwareRendering();
                }
                catch (Exception clearEx)
                {
                    LogReporter.ReportHandled(
                        "RenderCompat_Exception",
                        "清理渲染兼容标记时发生未预期异常。",
                        clearEx,
                        RenderCompatHelper.BuildContext(clearEx, true, ""));
                }
            }
            // The splash closes after the main window is visible, so there is no moment with no
            // window on screen.
            if (splash != null)
            {
                splash.Close();
            }
        }

        private static void ConfigureNetworkSecurity()
        {
            try
            {
                // The OR adds TLS 1.2 and keeps whatever protocols were already enabled.
                System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
                System.Net.ServicePointManager.Expect100Continue = false;
            }
            catch { }
        }

        /// <summary>
        /// Render-thread failures get a separate path: schedule software rendering, report, tell
        /// the user, mark the exception handled and shut down. All other UI exceptions are reported
        /// and the app keeps running.
        /// </summary>
        private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            if (RenderCompatHelper.IsRenderThreadFailure(e.Exception))
            {
                var ctx = RenderCompatHelper.BuildContext(e.Exception, false, "");
                try
                {
                    RenderCompatHelper.MarkSoftwareRenderingForNextLaunch(e.Exception);
                    // The report context records whether writing the flag file succeeded, and
                    // holds the error message when it failed.
                    ctx["compatFlagScheduled"] = true;
                }
                catch (Exception markEx)
                {
                    ctx["compatFlagScheduled"] = false;
                    ctx["compatFlagError"] = markEx.Message;
                }

                LogReporter.ReportHandled(
                    "UI_RenderThread",
                    "检测到图形渲染异常，下次启动将自动切换到兼容模式。",
                    e.Exception,
                    ctx);

                try
                {
                    // A failure to show the message box is ignored, so Handled and Shutdown below
                    // still run.
                    MessageBox.Show(
                        "程序遇到图形渲染异常。已记录日志，并将在下次启动时自动切换到兼容模式。请关闭后重新打开软件。",
                        "图形兼容提示",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
                catch { }

                e.Handled = true;
                Shutdown();
                return;
            }

            // Setting Handled lets the app continue after the error dialog.
            LogReporter.Report(e.Exception, "UI_Thread");
            MessageBox.Show("程序发生意外错误：\n" + e.Exception.Message + "\n\n错误日志已保存，并将自动上传给开发者。", "抱歉", MessageBoxButton.OK, MessageBoxImage.Error);
            e.Handled = true;
        }
        private void OnCurrentDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject need not be an Exception. In that case nothing is logged and no
            // message is shown.
            var unhandledException = e.ExceptionObject as Exception;
            if (unhandledException != null)
            {
                LogReporter.Report(unhandledException, "Non_UI_Thread");
                MessageBox.Show("程序遇到严重错误，即将关闭。\n\n错误日志已保存，并将自动上传给开发者。", "致命错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        private void OnTaskSchedulerUnobservedTaskException(object sender, System.Threading.Tasks.UnobservedTaskExceptionEventArgs e)
        {
            LogReporter.Report(e.Exception, "Task_Thread");
            // Marks the exception observed once it has been logged.
            e.SetObserved();
        }

        private static class RenderCompatHelper
        {
            private const string RenderCompatFileName = "render_compat.json";
            /// <summary>
            /// The unchecked cast is needed because the unsigned value is above int.MaxValue.
            /// </summary>
            private const int RenderThreadFailureHResult = unchecked((int)0x88980406);

            private static readonly string RenderCompatDirectory =
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "学籍拍照助手");

            private static readonly string RenderCompatPath =
                Path.Combine(RenderCompatDirectory, RenderCompatFileName);

            /// <summary>
            /// A match is found either by HResult or by the error name or hex code appearing in the
            /// message, compared case-insensitively.
            /// </summary>
            public static bool IsRenderThreadFailure(Exception ex)
            {
                if (ex == null)
                {
                    return false;
                }

                if (ex.HResult == RenderThreadFailureHResult)
                {
                    return true;
                }

                var message = ex.Message ?? "";
                return message.IndexOf("UCEERR_RENDERTHREADFAILURE", StringComparison.OrdinalIgnoreCase) >= 0
                    || message.IndexOf("0x88980406", StringComparison.OrdinalIgnoreCase) >= 0;
            }

            public static bool TryApplySoftwareRendering(out string lastErrorCode)
            {
                lastErrorCode = "";
                var state = ReadState();
                // A missing, empty or unreadable file, or a false flag, leaves the rendering mode
                // unchanged.
                if (state == null || !state.ForceSoftwareOnlyNextLaunch)
                {
                    return false;
                }

                lastErrorCode = state.LastErrorCode ?? "";
                RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
                return true;
            }

            /// <summary>
            /// Overwrites any existing state, so only the latest failure's code and time are kept.
            /// </summary>
            public static void MarkSoftwareRenderingForNextLaunch(Exception ex)
            {
                EnsureDirectory();

                var state = new RenderCompatState
                {
                    ForceSoftwareOnlyNextLaunch = true,
                    LastErrorCode = GetErrorCode(ex),
                    LastErrorTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                };

                File.WriteAllText(
                    RenderCompatPath,
                    Newtonsoft.Json.JsonConvert.SerializeObject(state, Newtonsoft.Json.Formatting.Indented));
            }

            /// <summary>
            /// A missing file is not an error, so calling this twice is harmless.
            /// </summary>
            public static void ClearPendingSoftwareRendering()
            {
                if (File.Exists(RenderCompatPath))
                {
                    File.Delete(RenderCompatPath);
                }
            }

            /// <summary>
            /// A null exception gives errorCode "", and a null recordedErrorCode is stored as "".
            /// </summary>
            public static Dictionary<string, object> BuildContext(
                Exception ex,
                bool compatModeApplied,
                string recordedErrorCode)
            {
                // WPF keeps the tier level in the high word, so Tier 0x00020000 >> 16 gives 2. The
                // raw value is logged next to it.
                return new Dictionary<string, object>
                {
                    { "renderTier", RenderCapability.Tier >> 16 },
                    { "renderTierRaw", RenderCapability.Tier },
                    { "processRenderMode", RenderOptions.ProcessRenderMode.ToString() },
                    { "compatModeApplied", compatModeApplied },
                    { "compatStatePath", RenderCompatPath },
                    { "recordedErrorCode", recordedErrorCode ?? "" },
                    { "errorCode", GetErrorCode(ex) }
                };
            }

            /// <summary>
            /// Any I/O or JSON error returns null, so a corrupt file means no compatibility mode
            /// rather than a startup crash.
            /// </summary>
            private static RenderCompatState ReadState()
            {
                try
                {
                    if (!File.Exists(RenderCompatPath))
                    {
                        return null;
                    }

                    var content = File.ReadAllText(RenderCompatPath);
                    if (string.IsNullOrWhiteSpace(content))
                    {
                        return null;
                    }

                    return Newtonsoft.Json.JsonConvert.DeserializeObject<RenderCompatState>(content);
                }
                catch
                {
                    return null;
                }
            }

            private static string GetErrorCode(Exception ex)
            {
                // X8 prints the HResult as eight hex digits in two's complement: HResult 5 gives
                // "0x00000005" and -1 gives "0xFFFFFFFF".
                return ex == null ? "" : string.Format("0x{0:X8}", ex.HResult);
            }

            private static void EnsureDirectory()
            {
                if (!Directory.Exists(RenderCompatDirectory))
                {
                    Directory.CreateDirectory(RenderCompatDirectory);
                }
            }

            /// <summary>
            /// These are the properties written to the state file and read back from it. The string
            /// defaults keep them non-null when the JSON leaves them out.
            /// </summary>
            private sealed class RenderCompatState
            {
                public bool ForceSoftwareOnlyNextLaunch { get; set; }
                public string LastErrorCode { get; set; } = "";
                public string LastErrorTime { get; set; } = "";
            }
        }
    }
}
