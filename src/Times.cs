/*
 * Runs five-minute countdowns shown on payment and activation windows, and builds order numbers
 * and timestamps for them. Times writes the remaining time into the Pay window's alipayTimes text
 * block and calls pay.reFreshQrcode each time the count reaches zero, then starts again from five
 * minutes; TimesForActive does the same with an Active window and a text block passed in. The
 * timer exists only after countTimeDown has been called, and stopping Times also clears the Pay
 * window's query flag. Both classes build order numbers from a letter prefix, the current local
 * time and a three-digit random number.
 */
using System;
using System.Windows.Threading;

namespace RALNERA
{
    /// <summary>
    /// 微信扫码支付的计时器
    /// </summary>
    /// 
    public class Times
    {
        private TimeSpan oneSecond = new TimeSpan(0, 0, 1);  //增量
        private TimeSpan span;  //设置倒计时时间
        private DispatcherTimer dispatcherTimer;  //计时
        private Pay pay;
        private Crypto crypto = new Crypto();
        public Times(Pay pay)
        {
            this.pay = pay;
        }

        /// <summary>
        /// 注册计时器事件
        /// </summary>
        public void countTimeDown()
        {
            dispatcherTimer = new DispatcherTimer();
            dispatcherTimer.Tick += new EventHandler(dispatcherTimer_Tick);
            dispatcherTimer.Interval = new TimeSpan(0, 0, 1);
            // The countdown starts at 5:00; the first tick, one second later, shows "4分59秒".
            span = new TimeSpan(0, 5, 0);
            dispatcherTimer.Start();
        }

        /// <summary>
        /// 停止倒计时器
        /// </summary>
        public void stopCountTimeDown()
        {
            if (dispatcherTimer != null)
                dispatcherTimer.Stop();

            if(pay != null)
            {
                // Clearing isContinueQueryPayResult here means one call stops both the countdown
                // and the flag on the Pay window.
                pay.isContinueQueryPayResult = false;
            }
        }

        /// <summary>
        /// 倒计时控件实现
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            span = span.Subtract(oneSecond);
            pay.alipayTimes.Text = span.Minutes.ToString() + "分" + span.Seconds.ToString("D2") + "秒";
            // Seconds are zero-padded, so 65 seconds left shows "1分05秒". At "0分00秒" the span
            // resets to five minutes and the QR code is refreshed, so the countdown repeats
            // instead of stopping.
            if (span.Minutes == 0 && span.Seconds == 0)  //倒计时结束
            {
                span = new TimeSpan(0, 5, 0);
                pay.reFreshQrcode();    //刷新二维码
            }
        }

        /// <summary>
        /// 获取交易流水号
        /// </summary>
        /// <returns></returns>
        public string getTrade_no(bool flag = true)
        {
            string WIDout_trade_no;
            // Random.Next excludes its upper bound, so the suffix is 100 to 998. With the 14-digit
            // timestamp, a number is 19 characters with the "VX" prefix or 18 with "D".
            string randmNumber = new Random().Next(100, 999).ToString();
            string nowTime = DateTime.Now.ToString("yyyyMMddHHmmss");
            if (flag == true)
            {
                WIDout_trade_no = "VX" + nowTime + randmNumber;
            }
            else
            {
                WIDout_trade_no = "D" + nowTime + randmNumber;
            }

            return WIDout_trade_no;
        }

        /// <summary>
        /// 获取交易时间
        /// </summary>
        /// <returns></returns>
        public string getTradeDate()
        {
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        }
    }

    /// <summary>
    /// 激活码激活
    /// </summary>
    /// 
    internal class TimesForActive
    {
        private TimeSpan oneSecond = new TimeSpan(0, 0, 1);  //增量
        private Active active;
        private System.Windows.Controls.TextBlock textBlock;
        private TimeSpan span;  //设置倒计时时间
        private DispatcherTimer dispatcherTimer;  //计时
        public TimesForActive() { }

        public TimesForActive(Active active, System.Windows.Controls.TextBlock textBlock)
        {
            this.active = active;
            this.textBlock = textBlock;
        }

        /// <summary>
		/// 注册计时器事件
		/// </summary>
		public void countTimeDown()
        {
            dispatcherTimer = new DispatcherTimer();
            dispatcherTimer.Tick += new EventHandler(dispatcherTimer_Tick);
            dispatcherTimer.Interval = new TimeSpan(0, 0, 1);
            span = new TimeSpan(0, 5, 0);
            dispatcherTimer.Start();
        }

        /// <summary>
        /// 停止倒计时器
        /// </summary>
        public void stopCountTimeDown()
        {
            // Uses the same five-minute cycle as Times, but stopping it changes no other window.
            if (dispatcherTimer != null)
                dispatcherTimer.Stop();
        }

        /// <summary>
        /// 倒计时控件实现
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            span = span.Subtract(oneSecond);
            textBlock.Text = span.Minutes.ToString() + "分" + span.Seconds.ToString("D2") + "秒";
            if (span.Minutes == 0 && span.Seconds == 0)  //倒计时结束
            {
                span = new TimeSpan(0, 5, 0);
                active.reFreshQrcode();
            }
        }

        /// <summary>
        /// 获取交易流水号
        /// </summary>
        /// <returns></returns>
        public string getTrade_no()
        {
            string randmNumber = new Random().Next(100, 999).ToString();
            string nowTime = DateTime.Now.ToString("yyyyMMddHHmmss");
            // Activation numbers use the "A" prefix and are 18 characters long.
            return "A" + nowTime + randmNumber;
        }

        /// <summary>
        /// 获取交易时间
        /// </summary>
        /// <returns></returns>
        public string getTradeDate()
        {
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        }
    }

}
