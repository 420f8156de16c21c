/*
 * Connection and destination settings for the Aliyun log client and the log target.
 */
namespace HSFrameWork.Common
{
	public interface IALiCloudBasicSettings
	{
		string EndPoint { get; }
		string AccesskeyId { get; }
		string AccessKey { get; }
		string Project { get; }
		string LogStore { get; }
	}
}
