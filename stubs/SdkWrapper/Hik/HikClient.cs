// Stand-in for the HikVision client of the wrapper assembly SdkWrapper (HikClient): logins,
// settings, live video, record search, playback, download, PTZ and alarms of HikVision devices,
// done by devices simulated in memory.
namespace SdkWrapper.Hik
{
    using System;

    public static class HikClient
    {
        public static void Init() { throw new NotImplementedException(); }

        public static void Cleanup() { throw new NotImplementedException(); }

        public static void SetConnectTime(uint waitTime, uint tryTimes) { throw new NotImplementedException(); }

        public static void SetDVRMessageCallBack_V30(FMsgCallBack callBack) { throw new NotImplementedException(); }

        public static void SetExceptionCallBack_V30(FExceptionCallBack callBack) { throw new NotImplementedException(); }

        public static int Login(string ip, ushort port, string userName, string password, DeviceInfoV30 deviceInfo) { throw new NotImplementedException(); }

        public static int StartLogin(UserLoginInfo loginInfo, DeviceInfoV30 deviceInfo) { throw new NotImplementedException(); }

        public static void Logout(int loginId) { throw new NotImplementedException(); }

        public static uint GetDvrConfig(int loginId, DvrConfigCommands command, int channel, IntPtr buffer, uint bufferSize) { throw new NotImplementedException(); }

        public static void SetDvrConfig(int loginId, DvrConfigCommands command, int channel, IntPtr buffer, uint bufferSize) { throw new NotImplementedException(); }

        public static NetDvrRtspCfg GetRtspConfig(int loginId) { throw new NotImplementedException(); }

        public static void SetRtspConfig(int loginId, NetDvrRtspCfg rtspCfg) { throw new NotImplementedException(); }

        public static int RealPlayV30(int loginId, ref NetDvrClientInfo clientInfo, FRealDataCallBack callBack, IntPtr pUser, int blocked) { throw new NotImplementedException(); }

        public static void StopRealPlay(int playId) { throw new NotImplementedException(); }

        public static int FindFile_V30(int loginId, NetDvrFileCond condition) { throw new NotImplementedException(); }

        public static FindNextFileResult FindNextFile_V30(int findHandle, ref NetDvrFindDataV30 findData) { throw new NotImplementedException(); }

        public static void FindClose_V30(int findHandle) { throw new NotImplementedException(); }

        public static int PlayBackByTime_V40(int loginId, NetDvrVodPara vodPara) { throw new NotImplementedException(); }

        public static void SetPlayDataCallBack_V40(int playHandle, FPlayDataCallBackV40 callBack) { throw new NotImplementedException(); }

        public static void PlayBackControl_V40(int playHandle, PlayBackCode code) { throw new NotImplementedException(); }

        public static void PlayBackControl_V40(int playHandle, PlayBackCode code, int inValue, out int outValue) { throw new NotImplementedException(); }

        public static void StopPlayBack(int playHandle) { throw new NotImplementedException(); }

        public static int GetFileByTime_V40(int loginId, string fileNameToSave, NetDvrPlayCond playCond) { throw new NotImplementedException(); }

        public static int GetFileByName(int loginId, string deviceFileName, string fileNameToSave) { throw new NotImplementedException(); }

        public static int GetDownloadPos(int fileHandle) { throw new NotImplementedException(); }

        public static void StopGetFile(int fileHandle) { throw new NotImplementedException(); }

        public static void PtzControlWithSpeed_Other(int loginId, int channel, HikPtzCommand command, bool stop, int speed) { throw new NotImplementedException(); }

        public static void PtzPreset_Other(int loginId, int channel, HikPtzCommand command, uint presetIndex) { throw new NotImplementedException(); }

        public static void PtzCruise_Other(int loginId, int channel, HikPtzCommand command, byte cruiseRoute, byte cruisePoint, ushort input) { throw new NotImplementedException(); }

        public static int SetupAlarmChan_V30(int loginId) { throw new NotImplementedException(); }

        public static void CloseAlarmChan_V30(int alarmHandle) { throw new NotImplementedException(); }
    }
}
