/*
 * Connects a websocket stream of ECG patch messages to the host workspace. StartExecuteTask
 * receives the host objects, places a MelnoraHeartRateControl in the given grid, reads the listen
 * URL from the assembly config and starts a Fleck monitor. Each message is UTF-8 JSON with "type"
 * and "content" and is routed by type to the control's battery, connection, heart-rate or signal
 * update. Between OnDetectionActionStart and OnDetectionActionFinish every such message is also
 * recorded under _detectingLocker, and on finish the recording is written to the detection's
 * result folder on a background task.
 */
using Newtonsoft.Json.Linq;
using NT.Basic;
using NT.Configuration;
using NT.Entity;
using NT.Helper;
using NT.Interface;
using NT.WebsocketMonitor;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace NT.Plugins.Melnora
{
    public class Melnora_CHE1_Plugin : IPlugin
    {
        /// <summary>
        /// Listens on all interfaces, port 12306, unless the config supplies a non-empty value.
        /// </summary>
        private string _serviceURL = "ws://0.0.0.0:12306";
        /// <summary>
        /// WSS配置
        /// </summary>
        private string _serviceURL_KEY = "serviceURL";
        /// <summary>
        /// 设备名称
        /// </summary>
        public string Name => "示例心电贴";
        /// <summary>
        /// 设备版本
        /// </summary>
        public string Version
        {
            get
            {
                // Produces "CH-E1 " followed by the executing assembly's version.
                var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;

                return String.Format("CH-E1 {0}", v);
            }
        }

        public void OnLogin(IDetectionUser detectionUser)
        {
        }

        public void OnLogout(IDetectionUser detectionUser)
        {
        }

        /// <summary>
        /// 当选择动作组
        /// </summary>
        /// <param name="actionGroup"></param>
        public void OnChangeActionGroup(NTActionGroup actionGroup)
        {
        }
        /// <summary>
        /// 当主动从服务器端拷贝下动作组
        /// </summary>
        /// <param name="actionGroups"></param>
        public void OnUpdateActionGroup(NTActionGroupCollection actionGroups)
        {
        }

        public void OnLostDetectionUser()
        {
        }

        public void OnTracedDetectionUser()
        {
        }

        public void OnDetectionStop(IDetectionInfo detectionInfo)
        {
        }

        public void OnDetectionStart(IDetectionInfo detectionInfo)
        {
        }

        public void OnDetectionFinish(IDetectionInfo detectionInfo)
        {
        }

        public void OnUploadDetection(IDetectionInfo detectionInfo)
        {
        }

        public void OnUploadDetectionFailed(IDetectionInfo detectionInfo)
        {
        }

        public void OnOpenDetectionReport(IDetectionInfo detectionInfo)
        {
        }

        public void OnCloseDetectionReport(IDetectionInfo detectionInfo)
        {
        }

        /// <summary>
        /// The flag and the array are read and changed together under _detectingLocker. Messages
        /// are recorded only while the flag is true.
        /// </summary>
        private volatile bool _detectingAction;
        private JArray _detectingActionMelnoraData;
        private object _detectingLocker = new object();

        /// <summary>
        /// A null action does nothing, so recording does not start. A fresh array also discards
        /// messages from an earlier start that never finished.
        /// </summary>
        public void OnDetectionActionStart(IDetectionAction detectionAction)
        {
            if (detectionAction != null)
            {
                lock (this._detectingLocker)
                {
                    this._detectingAction = true;
                    this._detectingActionMelnoraData = new JArray();
                }
            }
        }

        /// <summary>
        /// The flag is cleared inside the lock, so no message can be added after the snapshot is
        /// taken. A later start creates a new array rather than reusing this one, so the background
        /// save serializes a list that is no longer written to.
        /// </summary>
        public void OnDetectionActionFinish(IDetectionAction detectionAction)
        {
            if (detectionAction != null)
            {
                ActionMelnoraData data;
                lock (this._detectingLocker)
                {
                    this._detectingAction = false;
                    if (this._detectingActionMelnoraData != null)
                    {
                        data = new ActionMelnoraData()
                        {
                            MelnoraData = this._detectingActionMelnoraData,
                            DetectionAction = detectionAction
                        };

                        // Writes the file on the thread pool, so the caller does not wait for disk
                        // I/O.
                        Task.Run(() =>
                        {
                            SaveDetectionActionMelnoraData(data);
                        });
                    }
                }
            }
        }

        /// <summary>
        /// DetectionAction is typed as Object; SaveDetectionActionMelnoraData checks that it is an
        /// IDetectionAction before using it.
        /// </summary>
        public class ActionMelnoraData
        {
            public JArray MelnoraData { get; set; }
            public Object DetectionAction { get; set; }
        }

        public void OnReceivedGestureSignal(IGestureSignal gestureSignal)
        {
        }

        public void OnReceivedFaceFrameDescription(IFaceFrameDescription faceFrameDescription)
        {
        }

        IMonitor _monitor;
        /// <summary>
        /// Stops only the websocket listener. The control's timer stops through its Unloaded
        /// handler.
        /// </summary>
        public void StopTask()
        {
            if (this._monitor != null)
            {
                this._monitor.StopListen();
            }
        }

        ILogger _logger;
        IBaseWindow _baseWindow;
        IWorkspaceRuntime _workspaceRuntime;
        NTAppSetting _appSetting;
        ReceivedMessageContent _receivedMessage;
        Grid _grid;
        public void StartExecuteTask(Object taskParam)
        {
            // Expects exactly five objects in the order Grid, ILogger, NTAppSetting, IBaseWindow,
            // IWorkspaceRuntime. Any other shape is ignored without a message, and an element of
            // the wrong type throws InvalidCastException.
            if (taskParam != null && taskParam is object[])
            {
                var p = (object[])taskParam;
                if (p.Length == 5)
                {
                    this._grid = (Grid)p[0];
                    this._logger = (ILogger)p[1];
                    this._appSetting = (NTAppSetting)p[2];
                    this._baseWindow = (IBaseWindow)p[3];
                    this._workspaceRuntime = (IWorkspaceRuntime)p[4];

                    //添加心率波形
                    AddHeartRateGraph(this._grid);
                    var serviceURL = _serviceURL;
                    try
                    {
                        // The default is null and the converter returns the raw string. If reading
                        // fails, the error is logged and the default URL stays in use.
                        var serviceURLValue = AssemblyConfigHelper.Instance.ReadConfig<string>(null as string, _serviceURL_KEY, (x) =>
                         {
                             return x;
                         });
                        if (!string.IsNullOrEmpty(serviceURLValue))
                        {
                            serviceURL = serviceURLValue;
                        }
                    }
                    catch (Exception ex)
                    {
                        if (this._logger != null)
                        {
                            this._logger.WriteError("read " + System.Reflection.Assembly.GetExecutingAssembly().Location + ".config failed!");
                            this._logger.WriteException(ex);
                        }
                    }

                    // The control is added before listening starts because the callback drops
                    // every message while _melnoraHeartRateControl is null.
                    this._monitor = new FleckWebsocketMonitor(this._logger, serviceURL);
                    this._receivedMessage = new ReceivedMessageContent(ReceiveMelnoraECGMessageDataCallback);
                    this._monitor.BeginListen(this._receivedMessage);
                }
            }
        }

        private void ReceiveMelnoraECGMessageDataCallback(byte[] receivedMessageContent)
        {
            // Messages that arrive before the control exists are dropped.
            if (receivedMessageContent != null && this._melnoraHeartRateControl != null)
            {
                var result = Encoding.UTF8.GetString(receivedMessageContent);
                if (!string.IsNullOrEmpty(result))
                {
                    try
                    {
                        // Invalid JSON, or a token that fails to convert further down, throws into
                        // the empty catch, so a bad message is silently dropped and the others are
                        // unaffected.
                        var message = JObject.Parse(result);
                        if (message != null)
                        {
                            var type = message.SelectToken("type");
                            var content = message.SelectToken("content");
                            if (type != null && content != null)
                            {
                                // The message is recorded before its type is checked, so types
                                // that are not handled are saved as well.
                                lock (this._detectingLocker)
                                {
                                    if (this._detectingAction && this._detectingActionMelnoraData != null)
                                    {
                                        this._detectingActionMelnoraData.Add(message);
                                    }
                                }
                                var nType = (int)type;
                                // Type codes: 0 is battery, 1 is connection state (read from
                                // "signal"), 3 is heart rate and 2 is ECG samples. Each one also
                                // needs a "timestamp".
                                if (nType == 0)//电量
                                {
                                    var battery = content.SelectToken("battery");
                                    var timestamp = content.SelectToken("timestamp");
                                    if (battery != null && timestamp != null)
                                    {
                                        var valueBattery = (int)battery;
                                        var valueTimestamp = (long)timestamp;

                                        RefreshBatteryValue(_melnoraHeartRateControl, valueTimestamp, valueBattery);
                                    }
                                }
                                else if (nType == 1)//连接状态
                                {
                                    var state = content.SelectToken("signal");
                                    var timestamp = content.SelectToken("timestamp");
                                    if (state != null && timestamp != null)
                                    {
                                        var valueState = (int)state;
                                        var valueTimestamp = (long)timestamp;

                                        RefreshConnectionState(_melnoraHeartRateControl, valueTimestamp, valueState);
                                    }
                                }
                                else if (nType == 3)//心率BPM
                                {
                                    var heartRate = content.SelectToken("heartRate");
                                    var timestamp = content.SelectToken("timestamp");
                                    if (heartRate != null && timestamp != null)
                                    {
                                        var valueHeartRate = (int)heartRate;
                                        var valueTimestamp = (long)timestamp;

                                        RefreshHeartRateValue(_melnoraHeartRateControl, valueTimestamp, valueHeartRate);
                                    }
                                }
                                else if (nType == 2)//心电数据
                                {
                                    var isLost = content.SelectToken("isLost");
                                    var values = content.SelectToken("values");
                                    var timestamp = content.SelectToken("timestamp");
                                    // "values" must be a JArray. If any element cannot be
                                    // converted to int, the whole batch is dropped through the
                                    // catch.
                                    if (isLost != null && values != null && values is JArray && timestamp != null)
                                    {
                                        var valueIsLost = (int)isLost;
                                        var valueTimestamp = (long)timestamp;

                                        var valueList = new List<int>();
                                        var jArrayValues = values as JArray;
                                        foreach (var v in jArrayValues)
                                        {
                                            var valueV = (int)v;
                                            valueList.Add(valueV);
                                        }

                                        RefreshHeartRateSignalGraph(_melnoraHeartRateControl, valueTimestamp, valueIsLost, valueList);
                                    }
                                }
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }

        MelnoraHeartRateControl _melnoraHeartRateControl;
        private void AddHeartRateGraph(Grid grid)
        {
            // Only one control is created per plugin instance, and later calls do nothing.
            // Spanning all rows and columns with top-right alignment places it at the top-right of
            // the whole grid.
            if (grid != null && this._melnoraHeartRateControl == null)
            {
                this._melnoraHeartRateControl = new MelnoraHeartRateControl();
                this._melnoraHeartRateControl.VerticalAlignment = VerticalAlignment.Top;
                this._melnoraHeartRateControl.HorizontalAlignment = HorizontalAlignment.Right;
                grid.Children.Add(this._melnoraHeartRateControl);
                Grid.SetRow(this._melnoraHeartRateControl, 0);
                Grid.SetColumn(this._melnoraHeartRateControl, 0);
                Grid.SetRowSpan(this._melnoraHeartRateControl, grid.RowDefinitions.Count);
                Grid.SetColumnSpan(this._melnoraHeartRateControl, grid.ColumnDefinitions.Count);
            }
        }

        /// <summary>
        /// Writes the recording to &lt;result root&gt;/&lt;detection ID&gt;/melnora-&lt;action
        /// code&gt;.json. For example, code "A01" gives melnora-A01.json, and an existing file of
        /// that name is overwritten. Nothing is written if the ID, the root path or the action code
        /// is missing.
        /// </summary>
        private void SaveDetectionActionMelnoraData(ActionMelnoraData actionMelnoraData)
        {
            if (actionMelnoraData != null && actionMelnoraData.MelnoraData != null && actionMelnoraData.DetectionAction != null && actionMelnoraData.DetectionAction is IDetectionAction)
            {
                var detectionAction = (IDetectionAction)actionMelnoraData.DetectionAction;

                if (detectionAction.DetectionInfo != null)
                {
                    var detectionId = detectionAction.DetectionInfo.ID;

                    var resultPath = NTAppConfig.GetAppResultFilesRootPath(this._appSetting);

                    if (!string.IsNullOrEmpty(detectionId) && !string.IsNullOrEmpty(resultPath))
                    {
                        if (!Directory.Exists(resultPath))
                        {
                            Directory.CreateDirectory(resultPath);
                        }
                        var dir = Path.Combine(resultPath, detectionId);
                        if (!Directory.Exists(dir))
                        {
                            Directory.CreateDirectory(dir);
                        }
                        if (detectionAction.ActionInfo != null && !string.IsNullOrEmpty(detectionAction.ActionInfo.Code))
                        {
                            var actionCode = detectionAction.ActionInfo.Code;
                            var melnoraJSONFile = String.Format("melnora-{0}.json", actionCode);
                            File.WriteAllText(Path.Combine(dir, melnoraJSONFile), actionMelnoraData.MelnoraData.ToString());
                        }
                    }
                }
            }
        }


        /// <summary>
        /// These wrappers skip the update when the control is null; the callback already checks
        /// this before calling them.
        /// </summary>
        private void RefreshBatteryValue(MelnoraHeartRateControl heartRateControl, long timestamp, int battery)
        {
            if (heartRateControl != null)
            {
                heartRateControl.RefreshBattery(timestamp, battery);
            }
        }

        private void RefreshHeartRateValue(MelnoraHeartRateControl heartRateControl, long timestamp, int heartRate)
        {
            if (heartRateControl != null)
            {
                heartRateControl.RefreshHeartRate(timestamp, heartRate);
            }
        }

        private void RefreshConnectionState(MelnoraHeartRateControl heartRateControl, long timestamp, int connectionState)
        {
            if (heartRateControl != null)
            {
                heartRateControl.RefreshConnectionState(timestamp, connectionState);
            }
        }

        private void RefreshHeartRateSignalGraph(MelnoraHeartRateControl heartRateControl, long timestamp, int isLost, List<int> signalValues)
        {
            if (heartRateControl != null)
            {
                heartRateControl.RefreshHeartRateSignal(timestamp, isLost, signalValues);
            }
        }



        public void OnPrepareUploadDetectionResult(IDetectionInfo detectionInfo, string zipFileFullPath, Dictionary<string, string> extraParameters)
        { 
        }
    }
}
