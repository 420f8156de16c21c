/*
 * Static switches read by `ALiCloudLogTargetV1`. Setting `EnumPutLogException` makes every post
 * throw before `PutLogs`, which drives the failure and retry path.
 */
namespace NLog.Targets.Inner {
    public class ALiCloudLogTargetDevTrigger
    {
        // 主动抛异常开关
        public static bool EnumPutLogException = false;
        public static bool EnumPutErrorLogException = false;
    }
}
