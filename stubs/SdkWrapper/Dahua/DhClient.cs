// Stand-in for the Dahua network client SDK (DhClient of the wrapper assembly SdkWrapper).
namespace SdkWrapper.Dahua
{
    using System;
    using System.Text;

    public static class DhClient
    {
        public static void Init(FDisConnect cbDisConnect) { throw new NotImplementedException(); }
        public static void Cleanup() { throw new NotImplementedException(); }
        public static void SetDvrMessCallBack(FMessCallBack cbMessage) { throw new NotImplementedException(); }
        public static int StartSearchDevices(FSearchDevices cbSearchDevices) { throw new NotImplementedException(); }
        public static void StopSearchDevices(int searchHandle) { throw new NotImplementedException(); }
        public static int Login(string ip, ushort port, string userName, string password, out NetDeviceInfo netDeviceInfo) { throw new NotImplementedException(); }
        public static int StartLogin(string ip, ushort port, string userName, string password, FHaveLogin cbHaveLogin) { throw new NotImplementedException(); }
        public static void StopLogin(int startLoginId) { throw new NotImplementedException(); }
        public static void Logout(int loginId) { throw new NotImplementedException(); }
        public static string GetLoginErrorMessage(int error) { throw new NotImplementedException(); }
        public static void StartListenEx(int loginId) { throw new NotImplementedException(); }
        public static void StopListen(int loginId) { throw new NotImplementedException(); }
        public static void QueryChannelName(int loginId, byte[] buffer, out int channelCount, int waitTime) { throw new NotImplementedException(); }
        public static int QuerySystemInfo(int loginId, SystemAbilityTypes abilityType, IntPtr buffer, int bufferSize, int waitTime) { throw new NotImplementedException(); }
        public static DhProductionDefinition QueryProductionDefinition(int loginId) { throw new NotImplementedException(); }
        public static uint GetDevConfig(int loginId, DevConfigCommand command, int channel, IntPtr buffer, uint bufferSize, int waitTime) { throw new NotImplementedException(); }
        public static bool SetDevConfig(int loginId, DevConfigCommand command, int channel, IntPtr buffer, uint bufferSize, int waitTime) { throw new NotImplementedException(); }
        public static bool GetNewDevConfig(int loginId, string command, int channel, StringBuilder outBuffer, ref int error) { throw new NotImplementedException(); }
        public static bool SetNewDevConfig(int loginId, string command, int channel, StringBuilder inBuffer, ref int error, ref int restart) { throw new NotImplementedException(); }
        public static bool ParseData(string command, StringBuilder inBuffer, IntPtr outBuffer, uint outBufferSize, ref int returnLength) { throw new NotImplementedException(); }
        public static bool PacketData(string command, IntPtr inBuffer, uint inBufferSize, StringBuilder outBuffer) { throw new NotImplementedException(); }
        public static int RealPlayEx(int loginId, int channel, IntPtr hWnd, RealplayTypes realplayType) { throw new NotImplementedException(); }
        public static void StopRealPlayEx(int playId) { throw new NotImplementedException(); }
        public static void SetRealDataCallBack(int playId, FRealDataCallBack cbRealData) { throw new NotImplementedException(); }
        public static void SaveRealData(int playId, string fileName) { throw new NotImplementedException(); }
        public static void StopSaveRealData(int playId) { throw new NotImplementedException(); }
        public static int FindFile(int loginId, int channel, RecordFileTypes fileType, IntPtr cardId, NetTime timeStart, NetTime timeEnd) { throw new NotImplementedException(); }
        public static bool FindNextFile(int findHandle, out DhNetRecordFileInfo fileInfo) { throw new NotImplementedException(); }
        public static void FindClose(int findHandle) { throw new NotImplementedException(); }
        public static void QueryRecordStatus(int loginId, int channel, RecordFileTypes fileType, NetTime month, out NetRecordStatus recordStatus) { throw new NotImplementedException(); }
        public static int PlayBackByRecordFileEx(int loginId, DhNetRecordFileInfo fileInfo, IntPtr hWnd, FDownloadPosCallBack cbDownloadPos, FRealDataCallBack cbData) { throw new NotImplementedException(); }
        public static int PlayBackByTimeEx(int loginId, int channel, NetTime timeStart, NetTime timeEnd, IntPtr hWnd, FDownloadPosCallBack cbDownloadPos, FRealDataCallBack cbData) { throw new NotImplementedException(); }
        public static void StopPlayBack(int playbackId) { throw new NotImplementedException(); }
        public static void SeekPlayBack(int playbackId, uint offsetTime, uint offsetByte) { throw new NotImplementedException(); }
        public static void PlayBackControlDirection(int playbackId, bool backward) { throw new NotImplementedException(); }
        public static void PausePlayBack(int playbackId, bool pause) { throw new NotImplementedException(); }
        public static void FastPlayBack(int playbackId) { throw new NotImplementedException(); }
        public static void SlowPlayBack(int playbackId) { throw new NotImplementedException(); }
        public static void NormalPlayBack(int playbackId) { throw new NotImplementedException(); }
        public static void StepPlayBack(int playbackId, bool stop) { throw new NotImplementedException(); }
        public static int DownloadByTime(int loginId, int channel, NetTime timeStart, NetTime timeEnd, string fileName, FTimeDownloadPosCallBack cbDownloadPos) { throw new NotImplementedException(); }
        public static void StopDownload(int downloadId) { throw new NotImplementedException(); }
        public static void DhPtzControlEx(int loginId, int channel, DhPtzCommands command, int param1, int param2, int param3, bool stop) { throw new NotImplementedException(); }
    }
}
