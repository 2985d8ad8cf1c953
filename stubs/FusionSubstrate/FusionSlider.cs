// Plain stand-in for the FusionSubstrate fusion engine's FusionSlider: the thin slider a fusion cell
// shows at its edge; it reports its position as a ratio of its range (0..1) and each move as the
// change of that ratio.
using System;
using System.Windows;
using System.Windows.Controls;

namespace FusionSubstrate.Fuser
{
    public class FusionSlider : UserControl
    {
        private readonly Slider _slider;
        private double _lastRatio;
        private Action<double> _ratioChanged, _deltaRatioChanged;

        public FusionSlider(bool isHorizontal, double minimum, double maximum)
        {
            _slider = new Slider { Orientation = isHorizontal ? Orientation.Horizontal : Orientation.Vertical, Minimum = minimum, Maximum = maximum, Value = minimum };
            _slider.ValueChanged += OnValueChanged;
            Content = _slider;
        }

        private double Ratio => _slider.Maximum > _slider.Minimum ? (_slider.Value - _slider.Minimum) / (_slider.Maximum - _slider.Minimum) : 0;

        public void SetRange(double minimum, double maximum)
        {
            _slider.Minimum = minimum;
            _slider.Maximum = maximum;
        }

        /// <summary>Moves the thumb; the change handlers run as for a drag.</summary>
        public void SetRatio(double ratio) => _slider.Value = _slider.Minimum + Math.Max(0, Math.Min(1, ratio)) * (_slider.Maximum - _slider.Minimum);

        public void AddRatioChangedHandler(Action<double> handler) => _ratioChanged += handler;
        public void AddDeltaRatioChangedHandler(Action<double> handler) => _deltaRatioChanged += handler;

        private void OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            double ratio = Ratio, delta = ratio - _lastRatio;
            _lastRatio = ratio;
            _ratioChanged?.Invoke(ratio);
            _deltaRatioChanged?.Invoke(delta);
        }
    }
}
