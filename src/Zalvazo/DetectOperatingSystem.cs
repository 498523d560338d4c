/*
 * Maps Environment.OSVersion to an OS value, by minor version and build on the Win32Windows
 * platform and by major and minor version on Win32NT; any other platform or unmatched version
 * gives Unknown.
 */
using System;

namespace Zalvazo
{
	static class DetectOperatingSystem
	{
		public enum OS
		{
			Unknown,
			Windows95,
			Windows98SE,
			Windows98,
			Me,
			NT_3_51,
			NT4_0,
			Windows2000,
			XP,
			Vista,
			Windows7
		}

		public static OS GetOS()
		{
			OperatingSystem osInfo = Environment.OSVersion;
			Version ver = osInfo.Version;

			DetectOperatingSystem.OS os = OS.Unknown;
			if (osInfo.Platform == PlatformID.Win32Windows)
			{
				switch (ver.Minor)
				{
					case 0: os = OS.Windows95;
						break;
					// Minor 10 with build 2222 is Windows98SE; any other build is Windows98.
					case 10:
						if (ver.Build == 2222)
						{
							os = OS.Windows98SE;
						}
						else
						{
							os = OS.Windows98;
						}
						break;
					case 90: os = OS.Me;
						break;
				}
			}
			else if (osInfo.Platform == PlatformID.Win32NT)
			{
				switch (ver.Major)
				{
					// Major 3 gives NT_3_51 whatever the minor version.
					case 3: os = OS.NT_3_51;
						break;
					case 4: os = OS.NT4_0;
						break;
					case 5:	if (ver.Minor == 0)
					        {
						        os = OS.Windows2000;
					        }
					        else
					        {
						        os = OS.XP;
					        }
					        break;
					// Minor 0 is Vista and any other minor is Windows7, while a major above 6
					// matches no case and stays Unknown.
					case 6: if (ver.Minor == 0)
					        {
						        os = OS.Vista;
					        }
					        else
					        {
						        os = OS.Windows7;
					        }
					        break;
				}
			}
			return os;
		}
	}
}
