
namespace HSFrameWork.Interface.IOC {
	/// <summary>
	/// This is handed in by the host program, through GLib.Container.
	/// </summary>
	public interface IHSPlatformSupport {
		string HSShortVersion { get; }
		string HSVersion { get; }
	}
}
