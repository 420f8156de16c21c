/*
 * Supplies the default Aliyun log connection settings and the values that identify the log source.
 * `DefaultALiCloudBasicSettings` reads app config on every access. `DefaultALiCloudLogSourceAgent`
 * derives the application name from config, the entry assembly or a static override.
 * `FixedAliCloudLogSourceAgent` carries values given at construction. `AliCloudLogBasicBooter`
 * sets the two static overrides these classes consult.
 */
using System;
using System.Reflection;
using GLib;
using HSFrameWork.Common;
using HSFrameWork.Interface.IOC;

namespace HSFrameWork.Common
{
	public class DefaultALiCloudBasicSettings : IALiCloudBasicSettings
	{
		/// <summary>
		/// Each value is read from app config on every access, with the given default when it is
		/// absent. The log store set by AliCloudLogBasicBooter.Do comes before the config.
		/// </summary>
		public virtual        string  EndPoint             => LoadSave.SafeLoadAppConfig("AliCloudLog.EndPoint", "cn-shenzhen.log.aliyuncs.com");
		public virtual        string  AccesskeyId          => LoadSave.SafeLoadAppConfig("AliCloudLog.AccesskeyId", "YOUR_ACCESS_KEY_ID");
		public virtual        string  AccessKey            => LoadSave.SafeLoadAppConfig("AliCloudLog.AccessKey", "YOUR_ACCESS_KEY_SECRET");
		public virtual        string  Project              => LoadSave.SafeLoadAppConfig("AliCloudLog.Project", "YOUR_PROJECT");
		public virtual        string  LogStore             => HSFrameWork.LogBoard.AliLogHelper.LogStoreOverrided ?? LoadSave.SafeLoadAppConfig("AliCloudLog.LogStore", "YOUR_LOGSTORE");
	}

	public class DefaultALiCloudLogSourceAgent : IALiCloudLogSourceAgent {
		public string OS => Environment.OSVersion.Platform.ToString();

		public  string  UserName           => "";

		/// <summary>
		/// Set by `AliCloudLogBasicBooter.Do`. It is consulted only when the config lookup below
		/// yields null.
		/// </summary>
		public static string ApplicationNameOverrided {get;set;}

		/// <summary>
		/// Resolution order: the config key first, with the entry assembly's location-derived name
		/// as its default. Then the static override, then "". With no entry assembly and no config
		/// entry, the override is used.
		/// </summary>
		public  string  ApplicationName {
			get {
				var val = LoadSave.SafeLoadAppConfig("AliCloudLog.ApplicationName", Assembly.GetEntryAssembly()?.Location.NameWithoutExt());
				if (val == null) {
					val = ApplicationNameOverrided;
				}
				if (val == null) {
					val = "";
				}
				return val;
			}
		}
	}
    /// 以指定游戏名填充的source的默认设置，
    /// GameName = ApplicationName
    public class FixedAliCloudLogSourceAgent : IALiCloudLogSourceAgent {

        public string OS {
            get;set;
        }

        public  string  UserName {
            get;set;
        }

        public  string  ApplicationName {
            get;set;
        }

        /// <summary>
        /// Leaves `UserName` null and takes `OS` from the current platform, through the
        /// two-argument constructor.
        /// </summary>
        public FixedAliCloudLogSourceAgent(string gameName)
            : this(null, gameName) {
        }
        public FixedAliCloudLogSourceAgent(string source, string gameName)
            : this(Environment.OSVersion.Platform.ToString(), source, gameName) {
        }
        public FixedAliCloudLogSourceAgent(string os, string source, string gameName) {
            OS = os;
            UserName = source;
            ApplicationName = gameName;
        }
    }
}
