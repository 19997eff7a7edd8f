using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace RALBELIA
{
    /// <summary>
    /// Логика взаимодействия для CommWindow.xaml
    /// </summary>
    public partial class CommWindow : Window
    {
        public HW.DeviceConfigurator hw { get; protected set; }
        private LogService Log { get; set; }

        private Dictionary<string, Func<string>> Requests; //словарь в "видом" для отправки/получения байт данных 
        /// <summary>
        /// Captured when the window is built on the UI thread; the background job posts all control
        /// updates through it.
        /// </summary>
        private readonly SynchronizationContext GuiContext = SynchronizationContext.Current; //для обновления Gui (потока отправки/получения байт данных)
        private Task CommJobTask; //задача для потока отправки/получения
        private CancellationTokenSource cancelSource = new CancellationTokenSource(); //для завершения потока в случае нажатия окна отправки/получения


        public CommWindow(HW.DeviceConfigurator devConfig, LogService logService, Dictionary<string, Func<string>> requests, string startupMessage)
        {
            InitializeComponent();
            hw = devConfig;
            Log = logService;

            Log.NewLogMessage += Log_NewLogMessage;
            Requests = requests;
            // One progress step per request, so the bar is full once every request has run.
            pbProgress.Maximum = requests.Count;
            AddMessage(startupMessage);

            // The job runs off the UI thread; the token only stops the task if it has not yet
            // started, so later cancellation is checked inside the loop.
            CommJobTask = Task.Factory.StartNew(delegate { CommJob(); }, cancelSource.Token);
        }

        private void Log_NewLogMessage(LogMessage obj)
        {
            AddMessage(obj.Message);
        }

        /// <summary>
        /// Метод увеличения прогрес бара
        /// </summary>
        private void AddProgress()
        {
            this.GuiContext.Post(delegate (object _)
            {
                this.pbProgress.Value += 1.0;
            }, null);
        }
        /// <summary>
        /// Метод добавления сообщения о ходе процесса
        /// </summary>
        /// <param name="message"></param>
        private void AddMessage(string message)
        {
            this.GuiContext.Post(delegate (object obj)
            {
                rtbParagraph.Inlines.Add(new System.Windows.Documents.Run(string.Format("[{0:dd.MM.yyyy HH:mm:ss}] : {1}\n", DateTime.Now, message)));
            }, null);

        }
        /// <summary>
        /// Метод выполнения запросов и записи выгруженных данных
        /// </summary>
        private void CommJob()
        {

            AddMessage("Открываем сеанс связи с прибором.");
            if (hw.Connect())
            {
                foreach (var request in Requests)
                {
                    // Cancellation is checked only between requests; a running request always
                    // completes first.
                    if (cancelSource.Token.IsCancellationRequested)
                    {
                        AddMessage("Сеанс связи прерван пользователем.");
                        break;
                    }

                    AddMessage(request.Key);
                    var err = request.Value();

                    if (!String.IsNullOrEmpty(err))
                        AddMessage(err);
                    AddProgress();

                }
                // Runs after a cancel as well, so the port is always closed once it was opened.
                hw.Disconnect();
                AddMessage("Сеанс связи завершён.");
                ChangeStopButtonName();
            }
            else
                AddMessage("Не удалось выполнить загрузку-выгрузку из БССДЗ. Не удалось открыть порт.");
        }
        /// <summary>
        /// Метод смены "Остановить процесс" на "Закрыть"
        /// </summary>
        private void ChangeStopButtonName()
        {
            this.GuiContext.Post(delegate (object _)
            {
                this.bStopOrClose.Content = "Закрыть";
            }, null);
        }

        private void bStopOrClose_Click(object sender, RoutedEventArgs e)
        {
            // While the job runs, the button cancels and blocks the UI thread until the current
            // request ends.
            if (CommJobTask.Status.Equals(TaskStatus.Running))
            {
                cancelSource.Cancel();
                CommJobTask.Wait();
            }
            else
                Close();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Closing the window also stops the job, waits for it and leaves the shared log.
            cancelSource.Cancel();
            CommJobTask.Wait();
            Log.NewLogMessage -= Log_NewLogMessage;
        }
    }
}
