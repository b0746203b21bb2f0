// 示例宿主：做宿主程序的那一部分，创建并启动插件，开始、结束一个检测动作，关闭时停止插件。
using NT.Basic;
using NT.Configuration;
using NT.Entity;
using NT.Interface;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace NT.Plugins.Melnora.Example
{
    /// <summary>
    /// Implements IBaseWindow so the window itself can be passed to the plugin among the start
    /// parameters built in MainWindow_Loaded.
    /// </summary>
    public class MainWindow : Window, IBaseWindow
    {
        private Melnora_CHE1_Plugin _plugin = new Melnora_CHE1_Plugin();
        private Grid _grid = new Grid();
        private Button _actionButton = new Button();
        /// <summary>
        /// The results root is a results folder beside the executable, and the record path printed
        /// when an action finishes is built from it.
        /// </summary>
        private NTAppSetting _appSetting = new NTAppSetting { ResultFilesRootPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "results") };
        /// <summary>
        /// One detection ID for the whole run: a 14-digit local timestamp from year to second,
        /// shared by every action started in this window.
        /// </summary>
        private DetectionInfo _detectionInfo = new DetectionInfo { ID = DateTime.Now.ToString("yyyyMMddHHmmss") };
        /// <summary>
        /// This field is non-null exactly while an action is in progress, and ActionButton_Click
        /// uses it to decide between starting and finishing.
        /// </summary>
        private DetectionAction _detectionAction;
        /// <summary>
        /// It is incremented before each start, so action codes run action1, action2 and so on.
        /// </summary>
        private int _actionCount;

        [STAThread]
        public static void Main()
        {
            new Application().Run(new MainWindow());
        }

        public MainWindow()
        {
            this.Title = String.Format("{0} {1}", this._plugin.Name, this._plugin.Version);
            this.Width = 1000;
            this.Height = 700;
            this._actionButton.Content = "开始检测动作";
            this._actionButton.HorizontalAlignment = HorizontalAlignment.Left;
            this._actionButton.VerticalAlignment = VerticalAlignment.Bottom;
            this._actionButton.Margin = new Thickness(10);
            this._actionButton.Click += ActionButton_Click;
            this._grid.Children.Add(this._actionButton);
            this.Content = this._grid;
            // The plugin starts on Loaded, after the grid is already the window's content, and
            // Closed below pairs that start with StopTask.
            this.Loaded += MainWindow_Loaded;
            this.Closed += (sender, e) => this._plugin.StopTask();
        }

        /// <summary>
        /// The start parameter is one positional object array of grid, logger, settings, this
        /// window and a null fifth slot, so its order must match what StartExecuteTask reads.
        /// </summary>
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // 插件只保存 IWorkspaceRuntime，示例不提供
            this._plugin.StartExecuteTask(new object[] { this._grid, new ConsoleLogger(), this._appSetting, this, null });
        }

        /// <summary>
        /// 第一次点击开始检测动作，第二次结束它
        /// </summary>
        private void ActionButton_Click(object sender, RoutedEventArgs e)
        {
            if (this._detectionAction == null)
            {
                this._actionCount += 1;
                this._detectionAction = new DetectionAction
                {
                    DetectionInfo = this._detectionInfo,
                    ActionInfo = new NTActionInfo { Code = "action" + this._actionCount }
                };
                this._plugin.OnDetectionActionStart(this._detectionAction);
                this._actionButton.Content = "结束检测动作";
            }
            else
            {
                this._plugin.OnDetectionActionFinish(this._detectionAction);
                // This only prints the expected record path, built from the same root, detection
                // ID and action code, e.g. results/<ID>/melnora-action1.json for the first action.
                Console.WriteLine("record goes to {0}", Path.Combine(this._appSetting.ResultFilesRootPath, this._detectionInfo.ID, "melnora-" + this._detectionAction.ActionInfo.Code + ".json"));
                // Clearing the field makes the next click start a new action with the next code.
                this._detectionAction = null;
                this._actionButton.Content = "开始检测动作";
            }
        }
    }

    public class ConsoleLogger : ILogger
    {
        public void WriteError(string message)
        {
            Console.WriteLine("ERROR " + message);
        }

        public void WriteException(Exception exception)
        {
            // Writes the exception's ToString, so its type, message and stack trace reach the
            // console.
            Console.WriteLine(exception);
        }
    }

    public class DetectionInfo : IDetectionInfo
    {
        public string ID { get; set; }
    }

    public class DetectionAction : IDetectionAction
    {
        public IDetectionInfo DetectionInfo { get; set; }
        public NTActionInfo ActionInfo { get; set; }
    }
}
