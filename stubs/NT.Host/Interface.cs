// 替代品：宿主程序的 NT.Interface 程序集，只含插件用到的成员。
using NT.Entity;
using System;
using System.Collections.Generic;

namespace NT.Interface
{
    /// <summary>
    /// 宿主程序加载的插件
    /// </summary>
    public interface IPlugin
    {
        string Name { get; }
        string Version { get; }
        void OnLogin(IDetectionUser detectionUser);
        void OnLogout(IDetectionUser detectionUser);
        void OnChangeActionGroup(NTActionGroup actionGroup);
        void OnUpdateActionGroup(NTActionGroupCollection actionGroups);
        void OnLostDetectionUser();
        void OnTracedDetectionUser();
        void OnDetectionStop(IDetectionInfo detectionInfo);
        void OnDetectionStart(IDetectionInfo detectionInfo);
        void OnDetectionFinish(IDetectionInfo detectionInfo);
        void OnUploadDetection(IDetectionInfo detectionInfo);
        void OnUploadDetectionFailed(IDetectionInfo detectionInfo);
        void OnOpenDetectionReport(IDetectionInfo detectionInfo);
        void OnCloseDetectionReport(IDetectionInfo detectionInfo);
        void OnDetectionActionStart(IDetectionAction detectionAction);
        void OnDetectionActionFinish(IDetectionAction detectionAction);
        void OnReceivedGestureSignal(IGestureSignal gestureSignal);
        void OnReceivedFaceFrameDescription(IFaceFrameDescription faceFrameDescription);
        void StopTask();
        void StartExecuteTask(Object taskParam);
        void OnPrepareUploadDetectionResult(IDetectionInfo detectionInfo, string zipFileFullPath, Dictionary<string, string> extraParameters);
    }

    /// <summary>
    /// 一次检测
    /// </summary>
    public interface IDetectionInfo
    {
        string ID { get; }
    }

    /// <summary>
    /// 检测中的一个动作
    /// </summary>
    public interface IDetectionAction
    {
        IDetectionInfo DetectionInfo { get; }
        NTActionInfo ActionInfo { get; }
    }

    /// <summary>
    /// 收到一条消息的内容
    /// </summary>
    public delegate void ReceivedMessageContent(byte[] messageContent);

    /// <summary>
    /// 消息监听
    /// </summary>
    public interface IMonitor
    {
        void BeginListen(ReceivedMessageContent receivedMessage);
        void StopListen();
    }

    public interface IDetectionUser { }
    public interface IGestureSignal { }
    public interface IFaceFrameDescription { }
    public interface IBaseWindow { }
    public interface IWorkspaceRuntime { }
}
