/*
 * Holds the editable settings of one watermark layer and raises change notifications so a WPF
 * editor can bind to them. Colours are stored as hex strings. Brushes, thicknesses, corner radius
 * and font weight and style are computed each time they are read. Because of that, every setter
 * that feeds a computed property also raises a notification under that property's name; without
 * it, bound views would keep showing the old value. The GDI+ renderer in this document reads only
 * the hex strings and plain numbers, never the computed brushes.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;

namespace RALNERA
{
    /// <summary>
    /// 单个水印图层数据模型
    /// </summary>
    public class WatermarkLayer : INotifyPropertyChanged
    {
        /// <summary>
        /// Generated once per instance; there is no setter, so the Id cannot change after
        /// construction.
        /// </summary>
        private string _id = Guid.NewGuid().ToString();
        private string _text = "新水印";
        /// <summary>
        /// The renderer uses X and Y directly as pixel coordinates of the top-left corner of the
        /// layer's box on the photo.
        /// </summary>
        private double _x = 50;
        private double _y = 50;
        private bool _isSelected;

        // 字体相关
        private FontFamily _fontFamily;
        /// <summary>
        /// The renderer creates the font with GraphicsUnit.Pixel, so this is a size in image
        /// pixels, not points.
        /// </summary>
        private double _fontSize = 24;
        private string _colorHex = "#000000"; // 默认黑色
        /// <summary>
        /// Keep this within 0 to 1. The renderer multiplies it by 255 for the alpha of text,
        /// stroke, background and border alike, so 0.5 becomes alpha 127.
        /// </summary>
        private double _opacity = 1.0;   // 透明度
        private bool _isBold;
        private bool _isItalic;

        // 外描边
        private bool _strokeEnabled;
        /// <summary>
        /// Pen width of the text outline; the default of 0 draws almost nothing even when the
        /// outline is enabled.
        /// </summary>
        private double _strokeThickness;
        private string _strokeColorHex = "#FFFFFF"; // 默认白色

        // 背景
        private bool _bgEnabled;
        private string _bgColorHex = "#FFFFFF";     // 默认白色
        /// <summary>
        /// Added on all four sides between the text and the box edge, so the default of 5 makes the
        /// box 10 pixels wider and 10 taller than the text.
        /// </summary>
        private double _padding = 5;

        // 边框
        private bool _borderEnabled;
        private string _borderColorHex = "#FF0000"; // 默认红色
        private double _borderWidth = 2;
        /// <summary>
        /// 0 means square corners; the renderer caps any larger value at half the shorter side of
        /// the box.
        /// </summary>
        private double _borderRadius;

        public WatermarkLayer()
        {
            // Stored as a WPF FontFamily. The renderer rebuilds a GDI+ family from its Source name
            // and falls back when that name cannot be created.
            _fontFamily = new FontFamily("Microsoft YaHei UI");
        }

        // 唯一ID
        public string Id => _id;

        // 水印文本
        public string Text
        {
            get => _text;
            set { _text = value; OnPropertyChanged(); }
        }

        // 坐标
        public double X
        {
            get => _x;
            set { _x = value; OnPropertyChanged(); }
        }

        public double Y
        {
            get => _y;
            set { _y = value; OnPropertyChanged(); }
        }

        // 选中状态
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                _isSelected = value;
                OnPropertyChanged();
                // SelectionBorderBrush is computed from IsSelected, so it needs its own
                // notification to refresh.
                OnPropertyChanged(nameof(SelectionBorderBrush));
            }
        }

        // 选中状态下的边框颜色
        public SolidColorBrush SelectionBorderBrush => IsSelected ? Brushes.Gray : Brushes.Transparent;

        // 字体
        public FontFamily FontFamily
        {
            get => _fontFamily;
            set { _fontFamily = value; OnPropertyChanged(); }
        }

        public double FontSize
        {
            get => _fontSize;
            set { _fontSize = value; OnPropertyChanged(); }
        }

        public string ColorHex
        {
            get => _colorHex;
            set
            {
                _colorHex = value;
                OnPropertyChanged();
                // BrushColor parses ColorHex on every read and returns a new brush each time.
                OnPropertyChanged(nameof(BrushColor));
            }
        }

        // WPF 绘制用颜色
        public SolidColorBrush BrushColor => GetBrushFromHex(ColorHex);

        // 透明度属性
        public double Opacity
        {
            get => _opacity;
            set { _opacity = value; OnPropertyChanged(); }
        }

        // 粗体/斜体
        public bool IsBold
        {
            get => _isBold;
            // FontWeight is derived from IsBold, so bindings to it must be told it changed too.
            set { _isBold = value; OnPropertyChanged(); OnPropertyChanged(nameof(FontWeight)); }
        }
        public FontWeight FontWeight => IsBold ? FontWeights.Bold : FontWeights.Normal;

        public bool IsItalic
        {
            get => _isItalic;
            set { _isItalic = value; OnPropertyChanged(); OnPropertyChanged(nameof(FontStyle)); }
        }
        public FontStyle FontStyle => IsItalic ? FontStyles.Italic : FontStyles.Normal;

        // 外描边属性
        public bool StrokeEnabled
        {
            get => _strokeEnabled;
            set { _strokeEnabled = value; OnPropertyChanged(); }
        }

        public double StrokeThickness
        {
            get => _strokeThickness;
            set { _strokeThickness = value; OnPropertyChanged(); }
        }

        // 描边颜色 (Hex)
        public string StrokeColorHex
        {
            get => _strokeColorHex;
            set
            {
                _strokeColorHex = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(StrokeBrush)); // 通知 WPF 刷新画笔
                // Both the brush and the Color are derived from this hex string, so both are
                // re-announced.
                OnPropertyChanged(nameof(StrokeMediaColor)); // 通知刷新颜色
            }
        }

        // WPF 绘制用画笔
        public SolidColorBrush StrokeBrush => GetBrushFromHex(StrokeColorHex);

        // 描边颜色 (Color)
        public System.Windows.Media.Color StrokeMediaColor
        {
            get
            {
                try
                {
                    // Null, empty and unparseable strings all give black, so reading this property
                    // never throws.
                    if (string.IsNullOrEmpty(StrokeColorHex)) return Colors.Black;
                    // 使用 WPF 原生解析 #RRGGBB
                    return (System.Windows.Media.Color)ColorConverter.ConvertFromString(StrokeColorHex);
                }
                catch
                {
                    return Colors.Black; // 解析失败兜底
                }
            }
        }

        // 背景
        public bool BgEnabled
        {
            get => _bgEnabled;
            // When disabled, BackgroundBrush becomes transparent, so toggling must refresh it even
            // though the colour is unchanged.
            set { _bgEnabled = value; OnPropertyChanged(); OnPropertyChanged(nameof(BackgroundBrush)); }
        }

        // 背景颜色 (Hex)
        public string BgColorHex
        {
            get => _bgColorHex;
            set
            {
                _bgColorHex = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(BackgroundBrush)); // 刷新 WPF 背景色
            }
        }

        // WPF 绘制用背景色 (XAML 绑定用)
        public SolidColorBrush BackgroundBrush => BgEnabled ? GetBrushFromHex(BgColorHex) : Brushes.Transparent;

        public double Padding
        {
            get => _padding;
            set { _padding = value; OnPropertyChanged(); OnPropertyChanged(nameof(RealPadding)); }
        }

        // 边框
        public bool BorderEnabled
        {
            get => _borderEnabled;
            // RealBorderThickness is 0 while the border is disabled, yet BorderWidth keeps its
            // value for when it is turned back on.
            set { _borderEnabled = value; OnPropertyChanged(); OnPropertyChanged(nameof(RealBorderThickness)); }
        }

        public double BorderWidth
        {
            get => _borderWidth;
            set { _borderWidth = value; OnPropertyChanged(); OnPropertyChanged(nameof(RealBorderThickness)); }
        }

        // 边框颜色 (Hex)
        public string BorderColorHex
        {
            get => _borderColorHex;
            set
            {
                _borderColorHex = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(BorderBrushColor));
            }
        }

        // WPF 绘制用边框色
        public SolidColorBrush BorderBrushColor => GetBrushFromHex(BorderColorHex);

        public double BorderRadius
        {
            get => _borderRadius;
            set { _borderRadius = value; OnPropertyChanged(); OnPropertyChanged(nameof(RealCornerRadius)); }
        }

        /// <summary>
        /// Padding is applied uniformly to all four sides.
        /// </summary>
        public Thickness RealPadding => new Thickness(Padding);

        public Thickness RealBorderThickness => BorderEnabled ? new Thickness(BorderWidth) : new Thickness(0);

        public CornerRadius RealCornerRadius => new CornerRadius(BorderRadius);

        // 辅助方法: Hex -> WPF Brush（给 XAML 绑定用）
        private SolidColorBrush GetBrushFromHex(string hex)
        {
            try
            {
                if (string.IsNullOrEmpty(hex)) return Brushes.Black;
                // Any conversion failure, or a result that is not a SolidColorBrush, falls back to
                // black rather than breaking the binding.
                return (SolidColorBrush)new BrushConverter().ConvertFrom(hex);
            }
            catch { return Brushes.Black; }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name; computed properties are announced
        /// by passing their names explicitly.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
