/*
 * Holds a bounded integer Value that the four handlers step up or down by tens or hundreds,
 * clamping at MaxValue or MinValue instead of overshooting. Value, Label, MinValue and MaxValue
 * are dependency properties, so each can be bound or styled. Label is the control's content
 * property, so content placed inside the element in markup becomes the Label. The handlers read
 * and write Value through its wrapper, so every change goes through SetValue and reaches any
 * binding.
 */
using System.Windows;
using System.Windows.Controls;

namespace RALBELIA
{
    [System.Windows.Markup.ContentProperty("Label")]
    /// <summary>
    /// Interaction logic for FlipInput.xaml
    /// </summary>
    public partial class FlipInput : UserControl
    {
        public FlipInput()
        {
            InitializeComponent();
        }

        public int Value
        {
            get { return (int)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }
        /// <summary>
        /// Value starts at 0 unless it is set or bound.
        /// </summary>
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register("Value", typeof(int), typeof(FlipInput), new PropertyMetadata(default(int)));

        public object Label
        {
            get { return GetValue(LabelProperty); }
            set { SetValue(LabelProperty, value); }
        }

        public static readonly DependencyProperty LabelProperty =
            DependencyProperty.Register("Label", typeof(object), typeof(FlipInput), new PropertyMetadata(null));

        public int MinValue
        {
            get { return (int)GetValue(MinValueProperty); }
            set { SetValue(MinValueProperty, value); }
        }

        public static readonly DependencyProperty MinValueProperty =
            DependencyProperty.Register("MinValue", typeof(int), typeof(FlipInput), new PropertyMetadata(default(int)));


        public int MaxValue
        {
            get { return (int)GetValue(MaxValueProperty); }
            set { SetValue(MaxValueProperty, value); }
        }

        public static readonly DependencyProperty MaxValueProperty =
            DependencyProperty.Register("MaxValue", typeof(int), typeof(FlipInput), new PropertyMetadata(500));


        /// <summary>
        /// If a step would pass MaxValue, Value is set to MaxValue. For example, with Value 450 and
        /// MaxValue 500, 550 exceeds 500, so Value becomes 500.
        /// </summary>
        private void IncreaseHundreds(object sender, RoutedEventArgs e)
        {
            if (Value + 100 <= MaxValue)
                Value = Value + 100;
            else
                Value = MaxValue;
        }

        private void IncreaseTens(object sender, RoutedEventArgs e)
        {
            if (Value + 10 <= MaxValue)
                Value = Value + 10;
            else
                Value = MaxValue;
        }

        /// <summary>
        /// If a step would go below MinValue, Value is set to MinValue. For example, with Value 30
        /// and MinValue 0, -70 is below 0, so Value becomes 0.
        /// </summary>
        private void DecreaseHundreds(object sender, RoutedEventArgs e)
        {
            if (Value - 100 >= MinValue)
                Value = Value - 100;
            else
                Value = MinValue;
        }

        private void DecreaseTens(object sender, RoutedEventArgs e)
        {
            if (Value - 10 >= MinValue)
                Value = Value - 10;
            else
                Value = MinValue;
        }
    }
}
