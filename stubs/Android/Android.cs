// Plain stand-ins for the Android framework classes the bridges reach (not the real thing):
// the activity (one object serves as activity and application context; it keeps the intents it
// was asked to start), the package manager (package name and version from AndroidSettings),
// Uri.parse and Intent(action, uri).
using System;
using System.Collections.Generic;

namespace android.app
{
	public class Activity
	{
		public List<android.content.Intent> started = new List<android.content.Intent>();

		public Activity getApplicationContext()
		{
			return this;
		}

		public string getPackageName()
		{
			return AndroidSettings.packageName;
		}

		public android.content.pm.PackageManager getPackageManager()
		{
			return new android.content.pm.PackageManager();
		}

		public void startActivity(android.content.Intent intent)
		{
			started.Add(intent);
		}
	}
}

namespace android.content
{
	public class Intent
	{
		public string action;
		public android.net.Uri data;

		public Intent(string action, android.net.Uri uri)
		{
			this.action = action;
			data = uri;
		}
	}
}

namespace android.content.pm
{
	public class PackageManager
	{
		public const int GET_ACTIVITIES = 1;

		// Only the installed package (AndroidSettings) is known.
		public PackageInfo getPackageInfo(string packageName, int flags)
		{
			if (packageName != AndroidSettings.packageName) {
				throw new Exception("android.content.pm.PackageManager$NameNotFoundException: " + packageName);
			}
			PackageInfo info = new PackageInfo();
			info.packageName = packageName;
			info.versionName = AndroidSettings.versionName;
			return info;
		}
	}

	public class PackageInfo
	{
		public string packageName;
		public string versionName;
	}
}

namespace android.net
{
	public class Uri
	{
		string m_uri;

		public static Uri parse(string uriString)
		{
			Uri uri = new Uri();
			uri.m_uri = uriString;
			return uri;
		}

		public override string ToString()
		{
			return m_uri;
		}
	}
}
