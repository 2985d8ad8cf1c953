// Plain stand-in for the FusionSubstrate fusion engine's PopupThresholdSlider (FusionSubstrate.Views):
// one shared popup with a slider and its value, shown at a screen point, that closes by itself
// after the given time unless the mouse is on it.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;

namespace FusionSubstrate.Views
{
    public class PopupThresholdSlider
    {
        private static PopupThresholdSlider _instance;
        private readonly Popup _popup;
        private readonly Slider _slider = new Slider { Width = 200, Margin = new Thickness(6) };
        private readonly TextBlock _label = new TextBlock { Foreground = Brushes.White, MinWidth = 70, Margin = new Thickness(6), VerticalAlignment = VerticalAlignment.Center };
        private readonly DispatcherTimer _timer = new DispatcherTimer();
        private Action<double> _valueChanged;
        private string _unit = string.Empty;
        private double _intervalMs;

        public static PopupThresholdSlider GetInstance() => _instance ?? (_instance = new PopupThresholdSlider());

        private PopupThresholdSlider()
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal, Background = new SolidColorBrush(Color.FromRgb(0x35, 0x35, 0x35)) };
            panel.Children.Add(_slider);
            panel.Children.Add(_label);
            panel.MouseEnter += (s, e) => _timer.Stop();
            panel.MouseLeave += (s, e) => RestartTimer();
            _popup = new Popup { Child = panel, Placement = PlacementMode.AbsolutePoint, StaysOpen = true };
            _slider.ValueChanged += (s, e) =>
            {
                ShowValue();
                _valueChanged?.Invoke(e.NewValue);
            };
            _timer.Tick += (s, e) => Close();
        }

        /// <summary>Range, value and unit (e.g. "SUV", "HU") of the slider.</summary>
        public void ConfigureParams(double minimum, double maximum, double value, string unit)
        {
            _unit = unit ?? string.Empty;
            _slider.Minimum = minimum;
            _slider.Maximum = maximum;
            _slider.Value = value;
            ShowValue();
        }

        public void SetValueChangedHandler(Action<double> handler) => _valueChanged = handler;
        public void ClearValueChangedHandler() => _valueChanged = null;
        public double GetValue() => _slider.Value;

        /// <summary>Opens the popup (at a screen point if given) for intervalMs; zero or less keeps it open.</summary>
        public void Show(double intervalMs, Point? screenPosition)
        {
            if (screenPosition.HasValue) SetPosition(screenPosition.Value);
            _intervalMs = intervalMs;
            _popup.IsOpen = true;
            RestartTimer();
        }

        public void SetPosition(Point screenPosition)
        {
            _popup.HorizontalOffset = screenPosition.X;
            _popup.VerticalOffset = screenPosition.Y;
        }

        public void Close()
        {
            _timer.Stop();
            _popup.IsOpen = false;
        }

        private void ShowValue() => _label.Text = _slider.Value.ToString("0.00") + " " + _unit;

        private void RestartTimer()
        {
            _timer.Stop();
            if (_intervalMs <= 0 || !_popup.IsOpen) return;
            _timer.Interval = TimeSpan.FromMilliseconds(_intervalMs);
            _timer.Start();
        }
    }
}
