/*
 * Lets the user read, save, load, print and clear the device journal through the
 * DeviceConfigurator passed in at construction. Refresh hands a labelled read operation to a modal
 * CommWindow. Save and Open pass the chosen path to the configurator and show any non-empty
 * returned string as a warning. Print lays out the rows of hw.Journal as tab-separated lines in a
 * FlowDocument. Clear asks for confirmation, then connects, clears, rereads and disconnects, in
 * that order.
 */
using RALBELIA.HW;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace RALBELIA
{
    /// <summary>
    /// Interaction logic for JournalWindow.xaml
    /// </summary>
    public partial class JournalWindow : Window
    {
        public DeviceConfigurator hw { get; protected set; }
        private CommWindow CommWindow;
        private LogService Log { get; set; }
        public JournalWindow(DeviceConfigurator devConfig, LogService logService) : base()
        {
            InitializeComponent();
            hw = devConfig;
            Log = logService;
        }

        /// <summary>
        /// The dictionary pairs a status label with the operation to run. The CommWindow receives
        /// it together with hw and Log, and ShowDialog blocks until that window closes.
        /// </summary>
        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            Dictionary<string, Func<string>> op = new Dictionary<string, Func<string>>()
            {
                { "Загрузка журнала.", () => hw.ReadJournal() }
            };

            CommWindow = new CommWindow(hw, Log, op, "Начинаем считывание журнала из прибора.");
            CommWindow.ShowDialog();
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog dlg = new SaveFileDialog() { Title = "Сохранить файл журнала", DefaultExt = "txt", Filter = "Файл журнала (*.txt)|*.txt"
            };

            if (dlg.ShowDialog() == true)
            {
                // An empty answer means success. Any other text is shown to the user as a warning.
                string answer = hw.SaveJournalToFile(dlg.FileName);
                if (answer != "")
                    MessageBox.Show(answer, "Сохранение журнала", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void Open_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog() { Title = "Открыть файл журнала", DefaultExt = "txt", Filter = "Файл журнала (*.txt)|*.txt"
            };

            if (dlg.ShowDialog() == true)
            {
                string answer = hw.LoadJournalFromFile(dlg.FileName);
                if (answer != "")
                    MessageBox.Show(answer, "Чтение журнала", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void Print_Click(object sender, RoutedEventArgs e)
        {
            FlowDocument flowDocument = new FlowDocument();

            #region AddingReportToDocument

            // i is a 1-based row counter for the printout and does not depend on rec.RecordNumber.
            int i = 1;
            // All rows are added to one Run, so the whole journal becomes a single paragraph.
            Run reportRun = new Run();
            reportRun.Text += "п/н\tЗапись\t          Время/дата          \tУИР\t      Событие      \n";
            reportRun.Text += "========================================================================\n";

            foreach (var rec in hw.Journal)
            {

                reportRun.Text += $"{i}\t{rec.RecordNumber}\t{rec.STime}\t{rec.UIRNumber}\t{rec.Message}\n";
                i += 1;
            }

            flowDocument.Blocks.Add(new Paragraph(reportRun));

            #endregion

            #region Print dialog

            PrintDialog printDialog = new PrintDialog();
            if (printDialog.ShowDialog() == true)
            {
                // The page is sized only after the user confirms the dialog. If the user cancels,
                // the built document is discarded.
                flowDocument.PageHeight = printDialog.PrintableAreaHeight;
                flowDocument.PageWidth = printDialog.PrintableAreaWidth;
                flowDocument.PagePadding = new Thickness(25);
                flowDocument.ColumnGap = 0;
                // Each column is as wide as the usable page, so the text flows in one column. For
                // example, a 793-unit page minus 0 gap and 25 + 25 padding gives 743.
                flowDocument.ColumnWidth = (flowDocument.PageWidth - flowDocument.ColumnGap - flowDocument.PagePadding.Left - flowDocument.PagePadding.Right);

                printDialog.PrintDocument(((IDocumentPaginatorSource)flowDocument).DocumentPaginator, "Печать журнала");
            }
                #endregion
        }

        private void Clear_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show("Вы уверены что хотите безвозвратно удалить записи журнала регистратора из прибора?", "Вопрос", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            // Each early return below leaves the device untouched unless the port was opened.
            if (!hw.Connect())
            {
                MessageBox.Show("Не удалось открыть порт", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // A failed clear closes the port opened above before returning.
            if (!hw.ClearRegistrator())
            {
                hw.Disconnect();
                MessageBox.Show("Не удалось удалить записи журнала регистратора.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // The journal is reread while the port is still open, and the port is closed only
            // after that.
            hw.ReadJournal();
            hw.Disconnect();

            MessageBox.Show("Журнала регистратора очищен", "Очистка журнала", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
