// Stand-in for SignaturePad.Forms (not served by the package registry): only the members this app uses.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;

namespace SignaturePad.Forms
{
    /// <summary>
    /// Only Png exists in this stub; the real SignaturePad.Forms enum also offers Jpeg.
    /// </summary>
    public enum SignatureImageFormat { Png }

    /// <summary>
    /// Keeps the drawn strokes in <see cref="Points"/>, one list with <see cref="Point.Zero"/> between strokes.
    /// The device user draws with <see cref="AddStroke"/>.
    /// </summary>
    public class SignaturePadView : Grid
    {
        public static readonly BindableProperty StrokeColorProperty = Create(nameof(StrokeColor), typeof(Color), Color.Black);
        public static readonly BindableProperty StrokeWidthProperty = Create(nameof(StrokeWidth), typeof(float), 2f);
        /// <summary>
        /// In this stub the signature line, prompt, caption and clear-label properties are only
        /// stored, because nothing is drawn. The real view uses them to colour and label its
        /// signature line, prompt, caption and clear button.
        /// </summary>
        public static readonly BindableProperty SignatureLineColorProperty = Create(nameof(SignatureLineColor), typeof(Color), Color.Default);
        public static readonly BindableProperty PromptTextColorProperty = Create(nameof(PromptTextColor), typeof(Color), Color.Default);
        public static readonly BindableProperty CaptionTextProperty = Create(nameof(CaptionText), typeof(string), null);
        public static readonly BindableProperty CaptionTextColorProperty = Create(nameof(CaptionTextColor), typeof(Color), Color.Default);
        public static readonly BindableProperty ClearTextProperty = Create(nameof(ClearText), typeof(string), null);
        public static readonly BindableProperty ClearTextColorProperty = Create(nameof(ClearTextColor), typeof(Color), Color.Default);
        public static readonly BindableProperty ClearFontSizeProperty = Create(nameof(ClearFontSize), typeof(double), 14d);
        public static readonly BindableProperty ClearedCommandProperty = Create(nameof(ClearedCommand), typeof(ICommand), null);

        static BindableProperty Create(string name, Type type, object defaultValue) => BindableProperty.Create(name, type, typeof(SignaturePadView), defaultValue);

        List<Point> points = new List<Point>();

        public event EventHandler StrokeCompleted;

        public Color StrokeColor { get => (Color)GetValue(StrokeColorProperty); set => SetValue(StrokeColorProperty, value); }
        public float StrokeWidth { get => (float)GetValue(StrokeWidthProperty); set => SetValue(StrokeWidthProperty, value); }
        public Color SignatureLineColor { get => (Color)GetValue(SignatureLineColorProperty); set => SetValue(SignatureLineColorProperty, value); }
        public Color PromptTextColor { get => (Color)GetValue(PromptTextColorProperty); set => SetValue(PromptTextColorProperty, value); }
        public string CaptionText { get => (string)GetValue(CaptionTextProperty); set => SetValue(CaptionTextProperty, value); }
        public Color CaptionTextColor { get => (Color)GetValue(CaptionTextColorProperty); set => SetValue(CaptionTextColorProperty, value); }
        public string ClearText { get => (string)GetValue(ClearTextProperty); set => SetValue(ClearTextProperty, value); }
        public Color ClearTextColor { get => (Color)GetValue(ClearTextColorProperty); set => SetValue(ClearTextColorProperty, value); }
        public double ClearFontSize { get => (double)GetValue(ClearFontSizeProperty); set => SetValue(ClearFontSizeProperty, value); }
        public ICommand ClearedCommand { get => (ICommand)GetValue(ClearedCommandProperty); set => SetValue(ClearedCommandProperty, value); }

        public IEnumerable<Point> Points
        {
            get => points.ToArray();
            set => points = value?.ToList() ?? new List<Point>();
        }

        public bool IsBlank => points.Count == 0;

        public void Clear()
        {
            points.Clear();
            if (ClearedCommand?.CanExecute(null) == true)
                ClearedCommand.Execute(null);
        }

        /// <summary>Draws one stroke, as a finger on the pad would, and raises <see cref="StrokeCompleted"/>.</summary>
        public void AddStroke(IEnumerable<Point> stroke)
        {
            if (points.Count > 0)
                points.Add(Point.Zero);
            points.AddRange(stroke);
            StrokeCompleted?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>A PNG of the strokes (cropped to them when <paramref name="shouldCrop"/> or not laid out), null when blank.</summary>
        public Task<Stream> GetImageStreamAsync(SignatureImageFormat format, Color strokeColor, Color fillColor, bool shouldCrop = true, bool keepAspectRatio = true)
        {
            if (IsBlank)
                return Task.FromResult<Stream>(null);
            var strokes = new List<List<Point>> { new List<Point>() };
            foreach (Point p in points)
            {
                if (p == Point.Zero)
                    strokes.Add(new List<Point>());
                else
                    strokes[strokes.Count - 1].Add(p);
            }
            Rectangle area = shouldCrop || Width <= 0 || Height <= 0 ? Rectangle.Zero : new Rectangle(0, 0, Width, Height);
            return Task.FromResult<Stream>(SignatureImage.DrawPng(strokes, area, StrokeWidth, strokeColor, fillColor));
        }
    }
}
