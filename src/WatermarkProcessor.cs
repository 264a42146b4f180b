/*
 * Draws watermark layers onto a copy of a photo with GDI+. A caller passes either a student
 * record, which becomes a dictionary of placeholders with today's date added, or a ready-made
 * dictionary. The configured layers are deep-copied through JSON so that filling in placeholders
 * never changes the saved settings. The copies are then drawn in list order over the original
 * image, so later layers land on top. An optional red trial banner is drawn last, above every
 * layer, and can also be drawn onto a caller's own Graphics. The source bitmap is only read; the
 * caller owns and disposes the returned new bitmap.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using Newtonsoft.Json; // 用于深拷贝
using RALNERA; // 引用 ConfigManager

namespace RALNERA
{
    /// <summary>
    /// 水印绘制核心处理器 (GDI+)
    /// </summary>
    public static class WatermarkProcessor
    {
            /// <summary>
            /// [入口] 使用学生数据生成水印照片
            /// </summary>
            /// <param name="addTrialPreviewWatermark">是否在试用期间添加预览水印（覆盖在照片上）</param>
            public static Bitmap ProcessStudentPhoto(Bitmap sourceBmp, Student student, bool addTrialPreviewWatermark = false)
            {
                // 1. 准备变量字典
                var variables = new Dictionary<string, string>();
                // With no student, only the date placeholder is filled, and the other placeholders
                // stay as literal text in the output.
                if (student != null)
                {
                    // Null fields become empty strings, so their placeholders disappear instead of
                    // remaining visible.
                    variables.Add("[姓名]", student.studentName ?? "");
                    variables.Add("[班级]", student.className ?? "");
                    variables.Add("[班号]", student.classID ?? "");
                    variables.Add("[照片名称1]", student.photoName ?? "");
                    variables.Add("[照片名称2]", student.photoName2 ?? "");
                    variables.Add("[学校标识码]", student.schoolID ?? "");
                }
                // 当天日期作为变量
                variables.Add("[日期]", DateTime.Now.ToString("yyyy-MM-dd"));

                // 2. 调用底层处理
                return ProcessBitmap(sourceBmp, variables, addTrialPreviewWatermark);
            }

            /// <summary>
            /// [入口] 使用变量字典生成水印照片
            /// </summary>
            /// <param name="addTrialPreviewWatermark">是否在试用期间添加预览水印（覆盖在照片上）</param>
            public static Bitmap ProcessBitmap(Bitmap sourceBmp, Dictionary<string, string> variables, bool addTrialPreviewWatermark = false)
            {
                // 1. 获取并克隆水印图层
                var layers = PrepareLayersWithVariables(variables);

                // 2. 执行绘图
                return ApplyWatermarks(sourceBmp, layers, addTrialPreviewWatermark);
            }
        #region 内部逻辑

        // 准备图层：深拷贝配置 + 变量替换（支持多变量）
        private static List<WatermarkLayer> PrepareLayersWithVariables(Dictionary<string, string> variables)
        {
            // 获取设置
            var originalLayers = ConfigManager.Settings.Watermarks;
            // With no layers configured, drawing still proceeds and returns a plain copy of the
            // photo.
            if (originalLayers == null || originalLayers.Count == 0)
                return new List<WatermarkLayer>();

            // 深拷贝
            string json = JsonConvert.SerializeObject(originalLayers);
            // The serialise and deserialise round trip yields fresh objects each call, so the Text
            // replacement below only touches these copies.
            var layers = JsonConvert.DeserializeObject<List<WatermarkLayer>>(json);

            // 替换变量
            if (variables != null && variables.Count > 0)
            {
                // Keys are applied in dictionary order. A value that itself contains a placeholder
                // key can therefore be replaced again by a later key.
                foreach (var layer in layers)
                {
                    if (!string.IsNullOrEmpty(layer.Text))
                    {
                        foreach (var kvp in variables)
                        {
                            // Replace substitutes every occurrence, so a text such as "[姓名]/[姓名]"
                            // gets both filled.
                            if (layer.Text.Contains(kvp.Key))
                            {
                                layer.Text = layer.Text.Replace(kvp.Key, kvp.Value);
                            }
                        }
                    }
                }
            }

            return layers;
        }

        // 核心绘图逻辑
        private static Bitmap ApplyWatermarks(Bitmap sourceBmp, IEnumerable<WatermarkLayer> layers, bool addTrialPreviewWatermark)
        {
            // 创建副本
            Bitmap result = new Bitmap(sourceBmp.Width, sourceBmp.Height);
            // 保持原图分辨率
            result.SetResolution(sourceBmp.HorizontalResolution, sourceBmp.VerticalResolution);

            // All drawing targets the new bitmap; the Graphics is disposed when the block ends,
            // while the bitmap is kept.
            using (Graphics g = Graphics.FromImage(result))
            {
                // 开启抗锯齿
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // These quality settings must be set before the DrawImage below, because they
                // govern how the photo is copied as well as how text is drawn.
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                g.TextRenderingHint = TextRenderingHint.AntiAlias;
                g.CompositingQuality = CompositingQuality.HighQuality;

                // 绘制原图
                g.DrawImage(sourceBmp, 0, 0, sourceBmp.Width, sourceBmp.Height);

                // 逐层绘制用户自定义水印
                if (layers != null)
                {
                    // Each layer is painted over the previous ones, so list order decides
                    // stacking.
                    foreach (var layer in layers)
                    {
                        DrawSingleLayer(g, layer);
                    }
                }

                // 试用期内，绘制一条红色预览水印条纹（覆盖在照片上）
                if (addTrialPreviewWatermark)
                {
                    // The banner is drawn after the user layers so that it always covers them.
                    DrawTrialPreviewWatermark(g, result.Width, result.Height);
                }
            }
            // The caller owns this bitmap; sourceBmp is left untouched.
            return result;
        }

        /// <summary>
        /// 在已有的 Graphics 上绘制试用水印（供批量处理复用）
        /// </summary>
        public static void DrawTrialWatermarkOnGraphics(Graphics g, int width, int height)
        {
            // Exposes the same banner drawing for callers that already hold a Graphics, so they
            // need not go through ApplyWatermarks.
            DrawTrialPreviewWatermark(g, width, height);
        }

        /// <summary>
        /// 在照片中间绘制红色预览水印条纹（覆盖在照片上）
        /// </summary>
        private static void DrawTrialPreviewWatermark(Graphics g, int width, int height)
        {
            // The banner text is fixed and is not subject to placeholder replacement.
            string text = "试用水印 · 购买后消失";
            
            // 横幅位置：靠上稍低，不遮挡想看的人像
            float y = height * 0.30f;
            // 横幅高度加大，给文字提供足够的上下空白
            float bannerHeigh = height * 0.17f;
            // The banner starts at 30% of the height and is 17% of the height tall, with a minimum
            // of 24. A 600-pixel photo gives y 180 and height 102; a 100-pixel photo gives 17,
            // which is raised to 24.
            if (bannerHeigh < 24f)
                bannerHeigh = 24f;

            // The banner always spans the full width of the image.
            RectangleF banner = new RectangleF(0, y, width, bannerHeigh);

            // 1. 绘制红色半透明底色，提供稳定背景
            using (SolidBrush bgBrush = new SolidBrush(Color.FromArgb(190, 200, 30, 30)))
            {
                g.FillRectangle(bgBrush, banner);
            }

            // 2. 在条幅内绘制杂色、波浪线、闪电涂鸦（模拟复杂的固定位置涂鸦）
            var oldState = g.Save();
            // The clip keeps the spots and thin waves inside the banner; the saved state is
            // restored once they are drawn.
            g.SetClip(banner);

            // 绘制随机斑点
            var rand = new Random();
            // A new Random is created on each call, so the pattern differs from photo to photo.
            // Spots are red-dominant: red 150–255, green and blue 0–59, alpha 30–89.
            for (int i = 0; i < 12; i++)
            {
                int r = 150 + rand.Next(106);
                int gg = rand.Next(60);
                int b = rand.Next(60);
                int alpha = 30 + rand.Next(60);

                // Each ellipse is centred on a random point in the banner and is 0.3 to 1.1 banner
                // heights wide.
                float x = (float)(rand.NextDouble() * width);
                float yy = y + (float)(rand.NextDouble() * bannerHeigh);
                float w = bannerHeigh * (0.3f + (float)rand.NextDouble() * 0.8f);
                float h = bannerHeigh * (0.2f + (float)rand.NextDouble() * 0.5f);

                using (SolidBrush brush = new SolidBrush(Color.FromArgb(alpha, r, gg, b)))
                {
                    g.FillEllipse(brush, x - w / 2, yy - h / 2, w, h);
                }
            }

            // 绘制深红色随机波浪线
            for (int i = 0; i < 8; i++)
            {
                // Each of the eight waves gets its own colour, width, frequency, phase, amplitude
                // and base height within the middle 70% of the banner.
                int alpha = 35 + rand.Next(65);
                int r = 150 + rand.Next(106);
                float thickness = 0.8f + (float)rand.NextDouble() * 2.5f;
                double frequency = 0.03 + rand.NextDouble() * 0.06;
                double phase = rand.NextDouble() * Math.PI * 2;
                double amplitude = bannerHeigh * (0.08 + rand.NextDouble() * 0.15);

                using (Pen pen = new Pen(Color.FromArgb(alpha, r, rand.Next(50), rand.Next(50)), thickness))
                {
                    var points = new List<PointF>();
                    float initialY = y + bannerHeigh * (0.15f + (float)rand.NextDouble() * 0.7f);
                    // Points run from -5 to past the right edge in random steps of 5 to 9 pixels,
                    // so the curve crosses the whole width; a width of 400 gives about 60 points.
                    for (float xx = -5; xx < width + 10; xx += 5 + rand.Next(5))
                    {
                        float yOffset = (float)(Math.Sin(xx * frequency + phase) * amplitude);
                        // Adds up to one pixel of random jitter so the waves are not perfectly
                        // smooth.
                        yOffset += (float)(rand.NextDouble() * 2 - 1);
                        points.Add(new PointF(xx, initialY + yOffset));
                    }
                    // DrawCurve needs at least two points, which a very narrow image might not
                    // produce.
                    if (points.Count >= 2)
                    {
                        g.DrawCurve(pen, points.ToArray(), 0.6f);
                    }
                }
            }

            // Restoring the saved state also brings back whatever clip was set before the banner
            // was drawn.
            g.ResetClip();
            g.Restore(oldState);

            // 绘制大面积上下浪涌动线条（大弧线，非字纹）
            // 提高对比度：上下边缘采用深红 + 极深红混合随机动线
            for (int w = 0; w < 3; w++)
            {
                // These three faint waves are drawn without a clip, along the top edge, the bottom
                // edge and the middle. With an amplitude of 25–40% of the banner height, they
                // spill above and below it.
                int alpha = 18 + rand.Next(22);
                int r = 180 + rand.Next(76);
                float thickness = 0.6f + (float)rand.NextDouble() * 1.0f;
                double frequency = 0.02 + rand.NextDouble() * 0.04;
                double phase = rand.NextDouble() * Math.PI * 2;
                double amplitude = bannerHeigh * (0.25 + rand.NextDouble() * 0.15);

                using (Pen pen = new Pen(Color.FromArgb(alpha, r, rand.Next(30), rand.Next(30)), thickness))
                {
                    var points = new List<PointF>();
                    // Picks the base line: 0 for the top edge, 1 for the bottom edge, 2 for the
                    // middle.
                    float baseLine = w == 0 ? y : (w == 1 ? y + bannerHeigh : y + bannerHeigh * 0.5f);
                    for (float xx = -5; xx < width + 10; xx += 6 + rand.Next(5))
                    {
                        float yOffset = (float)(Math.Sin(xx * frequency + phase) * amplitude);
                        points.Add(new PointF(xx, baseLine + yOffset));
                    }
                    if (points.Count >= 2)
                    {
                        g.DrawCurve(pen, points.ToArray(), 0.5f);
                    }
                }
            }

            // 3. 使用 Clip 限制，绘制叠在红底上的斜纹涂鸦
            GraphicsState s2 = g.Save();
            // The diagonal stripes are clipped to the banner again.
            g.SetClip(banner);

            // 绘制红色斜纹干扰
            for (int i = 0; i < 6; i++)
            {
                int alpha = 20 + rand.Next(40);
                // Each stripe starts between -10% and 110% of the width, so stripes can enter from
                // either side.
                float x = (float)(rand.NextDouble() * width * 1.2f) - width * 0.1f;
                float thickness = 2 + (float)rand.NextDouble() * 4f;
                float shift = (float)(rand.NextDouble() * 20 - 10);
                    using (SolidBrush scribbleBrush = new SolidBrush(Color.FromArgb(alpha, 255, rand.Next(80), rand.Next(80))))
                {
                    // A parallelogram 2 to 6 pixels wide: the top is shifted by +shift and the
                    // bottom by -shift, so the stripe slants by up to 20 pixels in total.
                    PointF[] p = new PointF[]
                    {
                        new PointF(x + shift, y),
                        new PointF(x + thickness + shift, y),
                        new PointF(x + thickness - shift, y + bannerHeigh),
                        new PointF(x - shift, y + bannerHeigh)
                    };
                    g.FillPolygon(scribbleBrush, p);
                }
            }

            g.ResetClip();
            g.Restore(s2);

            // 4. 红色边框
            using (Pen borderPen = new Pen(Color.FromArgb(220, 180, 20, 20), 2f))
            {
                // The border is drawn with no clip, so its 2-pixel pen straddles the banner's
                // edge.
                g.DrawRectangle(borderPen, banner.X, banner.Y, banner.Width, banner.Height);
            }

            // 5. 使用白色汉字（小而粗），自动适配宽度：标准粗字体
            float textPadding = bannerHeigh * 0.2f;
            // Text is laid out in the banner inset by 20% of its height on every side.
            RectangleF textRect = new RectangleF(banner.X + textPadding, banner.Y + textPadding,
                                                 banner.Width - textPadding * 2, banner.Height - textPadding * 2);

            // 初始白字大小：标题更小，建议为条幅高度的~28%
            float fontSize = bannerHeigh * 0.28f;
            // Font size starts at 28% of the banner height, with a minimum of 8; a 102-pixel
            // banner gives about 28.6.
            if (fontSize < 8)
                fontSize = 8f;

            // 字体粗
            Font whiteFont = new Font("Microsoft YaHei", fontSize, FontStyle.Bold);
            var sizeWhite = g.MeasureString(text, whiteFont);

            // 若宽度不够，缩放至适合宽度
            if (sizeWhite.Width > textRect.Width)
            {
                // Shrinks the font to 95% of the fitting size. A measured width of 500 against 400
                // available gives a scale of 0.76.
                float scale = (textRect.Width / sizeWhite.Width) * 0.95f;
                whiteFont.Dispose();
                fontSize *= scale;
                // The floor of 6 keeps the text legible; anything that still overruns is cut by
                // the banner clip set below.
                if (fontSize < 6) fontSize = 6;
                whiteFont = new Font("Microsoft YaHei", fontSize, FontStyle.Bold);
                sizeWhite = g.MeasureString(text, whiteFont);
            }

            // This disposes whichever font is current, including the replacement created above.
            using (whiteFont)
            using (SolidBrush whiteBrush = new SolidBrush(Color.FromArgb(255, 255, 255, 255)))
            {
                g.SetClip(banner);
                // Sets the text hint again before drawing, even though ApplyWatermarks already set
                // it.
                g.TextRenderingHint = TextRenderingHint.AntiAlias;

                // Centres the measured string in the inset rectangle both horizontally and
                // vertically.
                float tx = textRect.X + (textRect.Width - sizeWhite.Width) / 2f;
                float ty = textRect.Y + (textRect.Height - sizeWhite.Height) / 2f;
                g.DrawString(text, whiteFont, whiteBrush, tx, ty);

                g.ResetClip();
            }
        }

        // 绘制单个图层
        private static void DrawSingleLayer(Graphics g, WatermarkLayer layer)
        {
            // An empty text skips the whole layer, including its background and border.
            if (string.IsNullOrEmpty(layer.Text)) return;

            // 1. 准备字体
            FontStyle fontStyle = FontStyle.Regular;
            if (layer.IsBold) fontStyle |= FontStyle.Bold;
            if (layer.IsItalic) fontStyle |= FontStyle.Italic;

            // 安全获取 FontFamily
            System.Drawing.FontFamily fontFamily;
            try
            {
                // GDI+ throws when the WPF family name is not an installed font, so the catch
                // substitutes a fallback family.
                fontFamily = new System.Drawing.FontFamily(layer.FontFamily.Source);
            }
            catch
            {
                fontFamily = new System.Drawing.FontFamily("Arial"); // 兜底
            }

            // Pixel units make FontSize match image pixels whatever the bitmap's DPI.
            using (fontFamily)
            using (Font font = new Font(fontFamily, (float)layer.FontSize, fontStyle, GraphicsUnit.Pixel))
            {
                // 2. 准备颜色
                // 正确转换 WPF Hex "#FFFFFF" 为 GDI+ Color
                System.Drawing.Color textColor = System.Drawing.ColorTranslator.FromHtml(layer.ColorHex);

                // 应用透明度
                int alpha = (int)(layer.Opacity * 255);
                // The alpha replaces any alpha in the hex colour; an opacity of 0.8 gives 204.
                textColor = System.Drawing.Color.FromArgb(alpha, textColor);

                // 3. 测量
                SizeF textSize = g.MeasureString(layer.Text, font);
                float pad = (float)layer.Padding;

                // The box is the measured text plus padding on both sides; text measuring 120×32
                // with padding 5 gives a 130×42 box.
                float contentW = textSize.Width + pad * 2;
                float contentH = textSize.Height + pad * 2;
                float startX = (float)layer.X;
                float startY = (float)layer.Y;

                // 4. 绘制背景
                if (layer.BgEnabled)
                {
                    // The background uses the same opacity-based alpha as the text.
                    System.Drawing.Color bgC = System.Drawing.ColorTranslator.FromHtml(layer.BgColorHex);
                    using (Brush bgBrush = new SolidBrush(System.Drawing.Color.FromArgb(alpha, bgC)))
                    {
                        // A positive radius routes drawing through DrawRoundedRect, which may
                        // shrink that radius to fit the box.
                        if (layer.BorderRadius > 0)
                            DrawRoundedRect(g, bgBrush, null, startX, startY, contentW, contentH, (float)layer.BorderRadius);
                        else
                            g.FillRectangle(bgBrush, startX, startY, contentW, contentH);
                    }
                }

                // 5. 绘制边框
                if (layer.BorderEnabled)
                {
                    System.Drawing.Color bC = System.Drawing.ColorTranslator.FromHtml(layer.BorderColorHex);
                    // The pen is centred on the box outline, so half of BorderWidth falls outside
                    // the box.
                    using (Pen borderPen = new Pen(System.Drawing.Color.FromArgb(alpha, bC), (float)layer.BorderWidth))
                    {
                        if (layer.BorderRadius > 0)
                            DrawRoundedRect(g, null, borderPen, startX, startY, contentW, contentH, (float)layer.BorderRadius);
                        else
                            g.DrawRectangle(borderPen, startX, startY, contentW, contentH);
                    }
                }

                // 6. 绘制文字 & 描边
                float textX = startX + pad;
                // Text starts inside the padding, matching the box measured above.
                float textY = startY + pad;

                if (layer.StrokeEnabled)
                {
                    using (GraphicsPath path = new GraphicsPath())
                    {
                        // FontSize is passed as the em size in world units, matching the
                        // pixel-sized font used for measuring.
                        path.AddString(layer.Text, fontFamily, (int)fontStyle, (float)layer.FontSize, new PointF(textX, textY), StringFormat.GenericDefault);

                        // 描边颜色
                        System.Drawing.Color strokeC = System.Drawing.ColorTranslator.FromHtml(layer.StrokeColorHex);

                        using (Pen strokePen = new Pen(System.Drawing.Color.FromArgb(alpha, strokeC), (float)layer.StrokeThickness))
                        {
                            // Round joins keep sharp glyph corners from producing spikes in thick
                            // outlines.
                            strokePen.LineJoin = LineJoin.Round;
                            // The outline is drawn before the fill, so the fill covers the inner
                            // half of the stroke and only the outer half shows.
                            g.DrawPath(strokePen, path);
                        }
                        using (Brush fillBrush = new SolidBrush(textColor))
                        {
                            g.FillPath(fillBrush, path);
                        }
                    }
                }
                else
                {
                    using (Brush fillBrush = new SolidBrush(textColor))
                    {
                        // Without an outline, the text is drawn at the same padded origin used for
                        // the box.
                        g.DrawString(layer.Text, font, fillBrush, textX, textY);
                    }
                }
            }
        }

        private static void DrawRoundedRect(Graphics g, Brush brush, Pen pen, float x, float y, float width, float height, float radius)
        {
            // The radius is capped at half the shorter side: a 130×42 box with radius 30 is drawn
            // with radius 21.
            radius = Math.Min(radius, Math.Min(width / 2, height / 2));
            if (radius <= 0)
            {
                if (brush != null) g.FillRectangle(brush, x, y, width, height);
                if (pen != null) g.DrawRectangle(pen, x, y, width, height);
                return;
            }
            using (GraphicsPath path = new GraphicsPath())
            {
                float d = radius * 2;
                // Four quarter arcs run clockwise from the top-left corner; CloseFigure and the
                // gaps between the arcs become the straight edges.
                path.AddArc(x, y, d, d, 180, 90);
                path.AddArc(x + width - d, y, d, d, 270, 90);
                path.AddArc(x + width - d, y + height - d, d, d, 0, 90);
                path.AddArc(x, y + height - d, d, d, 90, 90);
                path.CloseFigure();
                // Either a brush or a pen may be null, so a single path serves both filling and
                // outlining.
                if (brush != null) g.FillPath(brush, path);
                if (pen != null) g.DrawPath(pen, path);
            }
        }

        private static int Clamp(int value, int min, int max)
        {
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }

        #endregion
    }
}
