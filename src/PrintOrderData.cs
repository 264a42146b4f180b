/*
 * Plain record for one photo-print order: layout and specs, photo count, cut and glue options,
 * unit and total price, receiver details, creation time, a text status code, and the carrier and
 * tracking number. It holds no logic, and each settable property keeps its default until it is
 * filled.
 */
using System;

namespace RALNERA
{
    // 冲印订单数据
    public class PrintOrderData
    {
        public string OrderNo { get; set; }
        public string SnCode { get; set; }
        public string TradeNo { get; set; }
        public int PhotoCount { get; set; }
        public string LayoutName { get; set; }
        public string LayoutSpecs { get; set; }
        public bool IsCut { get; set; }
        public bool IsGlued { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal TotalPrice { get; set; }
        public string ReceiverName { get; set; }
        public string ReceiverPhone { get; set; }
        public string ReceiverAddress { get; set; }
        public string Remark { get; set; }
        public DateTime CreatedAt { get; set; }
        public string Status { get; set; }
        public string LogisticsCompany { get; set; }
        public string LogisticsNo { get; set; }
    }
}
