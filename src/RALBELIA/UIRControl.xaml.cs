/*
 * Exposes bindable settings as dependency properties, each with its own default: a number
 * UIRNumber, a PollEnable flag, three input function strings and three output enable flags. The
 * code-behind only stores these values. It adds no validation or change callbacks, so any value of
 * the right type is accepted as it is. Because they are dependency properties, bindings on the
 * control update when any of them is set through its wrapper.
 */
using System.Windows;
using System.Windows.Controls;

namespace RALBELIA
{
    /// <summary>
    /// Interaction logic for UIRControl.xaml
    /// </summary>
    public partial class UIRControl : UserControl
    {
        public UIRControl()
        {
            InitializeComponent();
        }

        public uint UIRNumber
        {
            get { return (uint)GetValue(UIRNumberProperty); }
            set { SetValue(UIRNumberProperty, value); }
        }

        /// <summary>
        /// The default is written as 1u because a dependency property's default must match its
        /// registered type. A plain 1 would be a boxed int, and registration would throw.
        /// </summary>
        public static readonly DependencyProperty UIRNumberProperty =
            DependencyProperty.Register("UIRNumber", typeof(uint), typeof(UIRControl), new PropertyMetadata(1u));

        public bool PollEnable
        {
            get { return (bool)GetValue(PollEnableProperty); }
            set { SetValue(PollEnableProperty, value); }
        }

        /// <summary>
        /// Polling is off by default.
        /// </summary>
        public static readonly DependencyProperty PollEnableProperty =
            DependencyProperty.Register("PollEnable", typeof(bool), typeof(UIRControl), new PropertyMetadata(false));


        public string Input1Function
        {
            get { return (string)GetValue(Input1FunctionProperty); }
            set { SetValue(Input1FunctionProperty, value); }
        }

        /// <summary>
        /// Each input function string starts as "x" until it is set or bound.
        /// </summary>
        public static readonly DependencyProperty Input1FunctionProperty =
            DependencyProperty.Register("Input1Function", typeof(string), typeof(UIRControl), new PropertyMetadata("x"));


        public string Input2Function
        {
            get { return (string)GetValue(Input2FunctionProperty); }
            set { SetValue(Input2FunctionProperty, value); }
        }

        public static readonly DependencyProperty Input2FunctionProperty =
            DependencyProperty.Register("Input2Function", typeof(string), typeof(UIRControl), new PropertyMetadata("x"));


        public string Input3Function
        {
            get { return (string)GetValue(Input3FunctionProperty); }
            set { SetValue(Input3FunctionProperty, value); }
        }

        public static readonly DependencyProperty Input3FunctionProperty =
            DependencyProperty.Register("Input3Function", typeof(string), typeof(UIRControl), new PropertyMetadata("x"));


        public bool Output1Enable
        {
            get { return (bool)GetValue(Output1EnableProperty); }
            set { SetValue(Output1EnableProperty, value); }
        }

        /// <summary>
        /// All three outputs default to false, so none is enabled until set.
        /// </summary>
        public static readonly DependencyProperty Output1EnableProperty =
            DependencyProperty.Register("Output1Enable", typeof(bool), typeof(UIRControl), new PropertyMetadata(false));


        public bool Output2Enable
        {
            get { return (bool)GetValue(Output2EnableProperty); }
            set { SetValue(Output2EnableProperty, value); }
        }

        public static readonly DependencyProperty Output2EnableProperty =
            DependencyProperty.Register("Output2Enable", typeof(bool), typeof(UIRControl), new PropertyMetadata(false));


        public bool Output3Enable
        {
            get { return (bool)GetValue(Output3EnableProperty); }
            set { SetValue(Output3EnableProperty, value); }
        }

        public static readonly DependencyProperty Output3EnableProperty =
            DependencyProperty.Register("Output3Enable", typeof(bool), typeof(UIRControl), new PropertyMetadata(false));
    }
}
