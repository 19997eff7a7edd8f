/*
 * The main WPF window edits the settings held by one DeviceConfigurator and starts exchanges with
 * the device. Bound properties raise PropertyChanged through Notify. The six RL properties read
 * and write relay bits inside hw for the slot chosen by SelectedMTZ and SelectedFunc, and
 * ReloadRLs refreshes them whenever the data under them is replaced. Each device action builds a
 * dictionary of described steps, each a Func<string> whose null or empty result counts as success,
 * and hands it to a modal CommWindow. A timer refreshes the serial port list every three seconds,
 * and the chosen port and journal mode are saved to user settings when the window closes.
 */
using RALBELIA.HW;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using DalreRia;

namespace RALBELIA
{
    /// <summary>
    /// Логика взаимодействия для MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
    {

        public event PropertyChangedEventHandler PropertyChanged;
        public LogService log { get; protected set; } = new LogService();

        /// <summary>
        /// CallerMemberName supplies the calling property's name, so setters call Notify() bare;
        /// handlers pass an explicit name when they announce a different property.
        /// </summary>
        protected void Notify([CallerMemberName] string propName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));

        /// <summary>
        /// The same instance is passed to JournalWindow and CommWindow, so every window works on
        /// one set of settings.
        /// </summary>
        public DeviceConfigurator hw { get; protected set; }

        /// <summary>
        /// список последовательных портов
        /// </summary>
        public List<string> ComPortList { get; set; }

        #region привязанные поля для интерфейса
        /// <summary>
        /// Started in the constructor and stopped in Window_Closed.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer SerialPortsUpdate = new System.Windows.Threading.DispatcherTimer();
        private SolidColorBrush _timeSyncIndicatorBrush = Brushes.DarkGray;
        /// <summary>
        /// индикатор синхронизации времени прибора: серый = не синхронизировано, зеленый = время синхронизировано
        /// </summary>
        public SolidColorBrush TimeSyncIndicatorBrush
        {
            get => _timeSyncIndicatorBrush;
            set
            {
                _timeSyncIndicatorBrush = value;
                Notify();
            }
        }
        private DateTime _selectedDateTime;
        /// <summary>
        /// выбранная дата-время для загрузки в устройство
        /// </summary>
        public DateTime SelectedDateTime
        {
            get => _selectedDateTime;
            set
            {
                _selectedDateTime = value;
                Notify();
            }
        }
        private byte _mtzSelected;
        /// <summary>
        /// выбранное МТЗ для просмотра выходных реле
        /// </summary>
        public byte SelectedMTZ
        {
            get => _mtzSelected;
            set
            {
                _mtzSelected = value;
                Notify();
                ReloadRLs();
            }
        }
        private byte _funcSelected;
        /// <summary>
        /// выбраная функция для просмотра выходных реле
        /// </summary>
        public byte SelectedFunc
        {
            get => _funcSelected;
            set
            {
                _funcSelected = value;
                Notify();
                ReloadRLs();
            }
        }

        #region привязка к текущим битам для просмотра RL1-RL6
        public bool RL1Value
        {
            // The six RL properties read and write straight into hw.OutputsConfig at the slot
            // chosen by SelectedMTZ (0-3 from the combo index) and SelectedFunc (0-3), at bit
            // positions 0-5. They raise no change notice when the selection or the data changes,
            // so ReloadRLs must be called after either.
            get => hw.OutputsConfig[SelectedMTZ][SelectedFunc][0];
            set
            {
                // Notify() here reports only RL1Value; the other five properties read other bits
                // and are unaffected.
                hw.OutputsConfig[SelectedMTZ][SelectedFunc][0] = value;
                Notify();
            }
        }
        public bool RL2Value
        {
            get => hw.OutputsConfig[SelectedMTZ][SelectedFunc][1];
            set
            {
                hw.OutputsConfig[SelectedMTZ][SelectedFunc][1] = value;
                Notify();
            }
        }
        public bool RL3Value
        {
            get => hw.OutputsConfig[SelectedMTZ][SelectedFunc][2];
            set
            {
                hw.OutputsConfig[SelectedMTZ][SelectedFunc][2] = value;
                Notify();
            }
        }
        public bool RL4Value
        {
            get => hw.OutputsConfig[SelectedMTZ][SelectedFunc][3];
            set
            {
                hw.OutputsConfig[SelectedMTZ][SelectedFunc][3] = value;
                Notify();
            }
        }
        public bool RL5Value
        {
            get => hw.OutputsConfig[SelectedMTZ][SelectedFunc][4];
            set
            {
                hw.OutputsConfig[SelectedMTZ][SelectedFunc][4] = value;
                Notify();
            }
        }
        public bool RL6Value
        {
            get => hw.OutputsConfig[SelectedMTZ][SelectedFunc][5];
            set
            {
                hw.OutputsConfig[SelectedMTZ][SelectedFunc][5] = value;
                Notify();
            }
        }
        #endregion
        #endregion
        public MainWindow()
        {
            // hw is created before InitializeComponent, so any binding evaluated while the XAML
            // loads, such as one to an RL property, finds hw already set.
            hw = new DeviceConfigurator(log);
            InitializeComponent();

            // ComPortList is a plain auto-property, so each assignment is followed by an explicit
            // notice.
            ComPortList = NetSerialPort.ComNames; 
            Notify("ComPortList");

            SerialPortsUpdate.Tick += SerialPortsUpdate_Tick;
            SerialPortsUpdate.Interval = new TimeSpan(0, 0, 3);
            SerialPortsUpdate.Start();

            // Restores the journal length mode that Window_Closed saved.
            hw.IsJournalLength128 = Properties.Settings.Default.Is128RecordMode;

            // The saved port is reused only if it is still in the current list. Otherwise the
            // first listed port is taken, and with no ports at all hw.ComPortName keeps whatever
            // DeviceConfigurator gave it.
            if (ComPortList.Contains(Properties.Settings.Default.LastCOMPortName))
            {
                hw.ComPortName = Properties.Settings.Default.LastCOMPortName;
            }
            else if (ComPortList.Count > 0)
            {
                hw.ComPortName = ComPortList[0];
            }
            SelectedDateTime = DateTime.Now;

            // Must run after InitializeComponent, because it walks gridUIRs, which that call
            // creates.
            BindUIRs();
        }

        /// <summary>
        /// периодическое обновления списка доступных последовательных портов
        /// </summary>
        private void SerialPortsUpdate_Tick(object sender, EventArgs e)
        {
            // Replaces the list on each tick and announces it again, so bound controls pick up
            // ports that were added or removed.
            ComPortList = NetSerialPort.ComNames;
            Notify("ComPortList");
        }

        JournalWindow JournalWindow;
        /// <summary>
        /// кнопка открытия журнала устройства
        /// </summary>
        private void OpenJournal_Click(object sender, RoutedEventArgs e)
        {
            // Only one journal window at a time: a visible one is left open, while a closed or
            // never-opened one is replaced with a new instance.
            if (JournalWindow != null && JournalWindow.IsVisible) return;
            JournalWindow = new JournalWindow(hw, log);
            JournalWindow.Show();
        }

        CommWindow CommWindow;
        /// <summary>
        /// запускает синхронизацию времени
        /// </summary>
        private void TimeSync_Click(object sender, RoutedEventArgs e)
        {
            // The first step sets the device clock to the PC clock. The second reads it back and,
            // only on a successful read, copies the device time and sync state into the display.
            Dictionary<string, Func<string>> operations = new Dictionary<string, Func<string>>
            {
                { "Синхронизация времени прибора с ПК.", () => { return hw.SetCurrentTime(DateTime.Now); } },
                { "Чтение времени прибора.", () => {
                    string r = hw.GetCurrentTime(out DateTime time, out bool timesynced);
                    if (string.IsNullOrEmpty(r))
                    {
                        SelectedDateTime = time;
                        // The indicator turns green only when the device reports its time as
                        // synced; otherwise it is gray.
                        TimeSyncIndicatorBrush = timesynced ? Brushes.DarkGreen : Brushes.DarkGray;
                    }
                    return r; } }
            };
            // Kept in a field so that Window_Closed can close it. ShowDialog blocks this handler
            // until the dialog closes.
            CommWindow = new CommWindow(hw, log, operations, "Запрошена синхронизация времени ПК в прибор.");
            CommWindow.ShowDialog();
        }

        /// <summary>
        /// запускает загрузку параметров из прибора
        /// </summary>
        private void Download_Click(object sender, RoutedEventArgs e)
        {
            // Reads the UIR, relay and UROV settings and the device time. Only the relay step
            // calls ReloadRLs, and only on success. The time step updates the clock display as in
            // TimeSync_Click.
            Dictionary<string, Func<string>> operations = new Dictionary<string, Func<string>>
            {
                { "Запрос параметров УИР.", () => { return hw.ReadUIRConfig(); } },
                { "Запрос параметров ЦБ.", () => { var r = hw.ReadOutputsConfig(); if (string.IsNullOrEmpty(r)) { ReloadRLs(); } return r; } },
                { "Запрос параметров УРОВ.", () => { return hw.ReadUROV(); } },
                { "Запрос времени из прибора.", () => {
                    string r = hw.GetCurrentTime(out DateTime time, out bool timesynced);
                    if (string.IsNullOrEmpty(r))
                    {
                        SelectedDateTime = time;
                        TimeSyncIndicatorBrush = timesynced ? Brushes.DarkGreen : Brushes.DarkGray;
                    }
                    return r; } }
            };
            CommWindow = new CommWindow(hw, log, operations, "Начинаем загрузку параметров из прибора.");
            CommWindow.ShowDialog();
        }

        /// <summary>
        /// запускает выгрузку параметров в прибор
        /// </summary>
        private void Upload_Click(object sender, RoutedEventArgs e)
        {
            // Sends the UIR, relay and UROV settings currently held in hw; the device time is not
            // written here.
            Dictionary<string, Func<string>> operations = new Dictionary<string, Func<string>>
            {
                { "Отправка параметров УИР.", () => { return hw.WriteUIRConfig(); } },
                { "Отправка параметров ЦБ.", () => { return hw.WriteOutputsConfig(); } },
                { "Отправка параметров УРОВ.", () => { return hw.WriteUROV(); } }
            };
            CommWindow = new CommWindow(hw, log, operations, "Начинаем загрузку новых значений параметров в прибор.");
            CommWindow.ShowDialog();
        }

        /// <summary>
        /// команда "Сохранить настройки.."
        /// </summary>
        private void SaveConfig_Click(object sender, RoutedEventArgs e)
        {
            // A null or empty result from hw means the file was written; any other text is shown
            // as the error.
            SaveFileDialog fileDialog = new SaveFileDialog() { Title = "Сохранить настройки", DefaultExt = "bin", Filter = "Файл настроек (*.bin)|*.bin" };
            if (fileDialog.ShowDialog() == true)
            {
                var r = hw.SaveDeviceConfigToFile(fileDialog.FileName);
                if (!string.IsNullOrEmpty(r))
                {
                    MessageBox.Show(r, "Ошибка сохранения", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// команда "Загрузить настройки..."
        /// </summary>
        private void OpenConfig_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog fileDialog = new OpenFileDialog() { Title = "Загрузить настройки", DefaultExt = "bin", Filter = "Файл настроек (*.bin)|*.bin" };
            if (fileDialog.ShowDialog() == true)
            {
                var r = hw.LoadDeviceConfigFromFile(fileDialog.FileName);
                // On success, the RL view is refreshed because the loaded relay bits replace the
                // ones under the current selection.
                if (!string.IsNullOrEmpty(r))
                {
                    MessageBox.Show(r, "Ошибка подключения", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                {
                    ReloadRLs();
                }
            }
        }

        /// <summary>
        /// команда устанавливает уставки по-умолчанию для всех УИР, ЦБ и УРОВ
        /// </summary>
        private void DefaultConfig_Click(object sender, RoutedEventArgs e)
        {
            // Resets the settings in hw, then refreshes the RL view so it shows the new relay
            // bits.
            hw.SetDefaultConfig();
            ReloadRLs();
        }

        private void UploadManualDateTimeInput_Click(object sender, RoutedEventArgs e)
        {
            // Writes SelectedDateTime, the value the user last entered, instead of the PC clock.
            Dictionary<string, Func<string>> operations = new Dictionary<string, Func<string>>
            {
                { "Запись пользовательской даты-времени.", () => { return hw.SetCurrentTime(SelectedDateTime); } }
            };
            CommWindow = new CommWindow(hw, log, operations, "Установка даты и времени прибора вручную.");
            CommWindow.ShowDialog();
        }

        /// <summary>
        /// обновляет привязку отображения RL1-RL6 выбранных реле для просмотра
        /// </summary>
        private void ReloadRLs()
        {
            // Raises a notice for each of the six RL names, so bindings re-read the bits for the
            // current slot and data.
            foreach (string s in new string[] { "RL1Value", "RL2Value", "RL3Value", "RL4Value", "RL5Value", "RL6Value" })
            {
                Notify(s);
            }
        }

        private void tbDateTime_LostFocus(object sender, RoutedEventArgs e)
        {
            // Starts from the parts of the current SelectedDateTime, so any part not overwritten
            // by the parsing below keeps its present value.
            int D = SelectedDateTime.Day, M = SelectedDateTime.Month, Y = SelectedDateTime.Year, h = SelectedDateTime.Hour, m = SelectedDateTime.Minute, s = SelectedDateTime.Second;

            // A non-numeric or too-large entry stops the parsing at that box. The message is shown
            // and SelectedDateTime is announced again, so bound boxes show the stored value.
            try
            {
                D = int.Parse(tbDay.Text);
                M = int.Parse(tbMonth.Text);
                Y = int.Parse(tbYear.Text);
                h = int.Parse(tbHour.Text);
                m = int.Parse(tbMinute.Text);
                s = int.Parse(tbSecond.Text);
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException)
            {
                MessageBox.Show("Ошибка ввода даты времени.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                Notify("SelectedDateTime");
            }

            try
            {
                // The constructor rejects impossible dates, such as day 31 in month 2, with
                // ArgumentOutOfRangeException. A manually entered time is not synced with the
                // device, so the indicator turns gray.
                SelectedDateTime = new DateTime(Y, M, D, h, m, s);
                TimeSyncIndicatorBrush = Brushes.DarkGray;
            }
            catch (ArgumentOutOfRangeException)
            {
                MessageBox.Show("Ошибка ввода даты времени.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                Notify("SelectedDateTime");
            }
        }

        private void BindUIRs()
        {
            // Each entry names a source property, picks the object that holds it from a
            // UIRSetting, and gives the UIRControl dependency property it feeds: the poll flag
            // sits on the setting itself, and the function text and output flag sit on each of the
            // three inputs.
            var bindings = new List<(string, Func<UIRSetting, object>, DependencyProperty)>
            {
                ("IsPollEnabled", uirSetting => uirSetting, UIRControl.PollEnableProperty),
                ("FunctionS", uirSetting => uirSetting.InputsSettings[0], UIRControl.Input1FunctionProperty),
                ("FunctionS", uirSetting => uirSetting.InputsSettings[1], UIRControl.Input2FunctionProperty),
                ("FunctionS", uirSetting => uirSetting.InputsSettings[2], UIRControl.Input3FunctionProperty),
                ("IsUIROutputEnabledWhenInputIsActive", uirSetting => uirSetting.InputsSettings[0], UIRControl.Output1EnableProperty),
                ("IsUIROutputEnabledWhenInputIsActive", uirSetting => uirSetting.InputsSettings[1], UIRControl.Output2EnableProperty),
                ("IsUIROutputEnabledWhenInputIsActive", uirSetting => uirSetting.InputsSettings[2], UIRControl.Output3EnableProperty),
            };

            // Children of the grid that are not UIRControl are skipped.
            foreach (object obj in gridUIRs.Children)
            {
                if (obj is UIRControl)
                {
                    UIRControl u = obj as UIRControl;

                    foreach (var binding in bindings)
                    {
                        // UIRNumber is 1-based, so control 1 binds to hw.UIR[0]. TwoWay sends
                        // edits made in the control back through the setters, including FunctionS
                        // with its "x" or 0-3 rule.
                        Binding b = new Binding(binding.Item1)
                        {
                            Source = binding.Item2(hw.UIR[(int)u.UIRNumber - 1]),
                            Mode = BindingMode.TwoWay
                        };
                        BindingOperations.SetBinding(u, binding.Item3, b);
                    }
                }
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Stops the timer, saves the current port and journal mode for the next start, then
            // closes any open child windows; the null checks cover windows that were never opened.
            SerialPortsUpdate.Stop();
            Properties.Settings.Default.LastCOMPortName = hw.ComPortName;
            Properties.Settings.Default.Is128RecordMode = hw.IsJournalLength128;
            Properties.Settings.Default.Save();
            JournalWindow?.Close();
            CommWindow?.Close();
        }
    }
}
