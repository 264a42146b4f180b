/*
 * Defines ComboBoxItems, a name and integer ID pair that serves as the data item for a ComboBox.
 */
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Drawing.Imaging;
using PdfSharp;
using System.Windows.Media.Media3D;

namespace RALNERA {
    /// <summary>
    /// ComboBox的数据类
    /// </summary>
    public class ComboBoxItems {
        public string Name { get; set; }
        public int ID { get; set; }
    }
}
