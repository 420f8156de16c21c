/*
 * Identifies the log source: its OS, user name and application name.
 */
namespace HSFrameWork.Interface.IOC {
	public interface IALiCloudLogSourceAgent {
		string OS { get; }
		string UserName { get; }
		string ApplicationName { get; }
	}
}
