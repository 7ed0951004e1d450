/*
 * Exchanges protocol versions with the remote side. WriteHandshake sends the local version and the
 * minimum version this side requires. ParseHandshake reads the remote side's pair, and isValid
 * compares the two pairs, so isValid must run after ParseHandshake. Versions are packed into one
 * int: major in bits 24–31, minor in bits 16–23, and build or patch in bits 0–15.
 */
using System;
using ObtaNo.Util.Logging;

namespace ObtaNo.IO
{
	public class Handshake {
		
		public static ILogger log = LoggerFactory.GetLogger("HandShake");		
		
		protected Version remoteVersion;
		protected Version remoteRequired;
		
		public Handshake() {
		}
		
		internal Version ParseVersion(int i) {
			// For example, 0x01020003 parses to 1.2.3.
			return new Version(((i >> 24) & 0xFF), ((i >> 16) & 0xFF), (i & 0xFFFF));
		}
		
		internal void ParseHandshake(BMStream input) {
			remoteVersion = ParseVersion(input.ReadInt());
			remoteRequired = ParseVersion(input.ReadInt());
			
			log.Debug("got the versions: {0}, {1}", remoteVersion, remoteRequired);
		}

		internal BMStream WriteHandshake() {
			BMStream output = new BMStream(10);
			output.WriteInt(8);
			output.WriteInt((SettingsManager.VERSION.Major << 24 | SettingsManager.VERSION.Minor << 16 | SettingsManager.VERSION.Build));
			// The required version is written with a patch field of 0.
			output.WriteInt((SettingsManager.REQUIRED_VERSION.Major << 24 | SettingsManager.REQUIRED_VERSION.Minor << 16));
			return output;
		}
		
		/// <summary>
		/// Same bit layout as ParseVersion, rendered as "major.minor.patch".
		/// </summary>
		internal static string GetStringVersion(int version) {
			int major = (version >> 24) & 0xFF;
			int minor = (version >> 16) & 0xFF;
			int patch = (version) & 0xFFFF;
			return major + "." + minor + "." + patch;
		}
		
		internal bool isValid() {
            // a is -1 when the local version is older than the remote side's requirement, e.g.
            // 1.2.0 against a required 1.3.0. b is 1 when the local requirement is newer than the
            // remote version.
            int a = SettingsManager.VERSION.CompareTo(remoteRequired);
            int b = SettingsManager.REQUIRED_VERSION.CompareTo(remoteVersion);

            // A < B is bad
            // A == B is good
            if (a == -1)
            {
                BMNotification.Show("Old Game Version Detected. Contact Game Developer.", BMNotificationType.ERROR);
                log.Error("Host is not new enough for client version: {0}, {1}", SettingsManager.VERSION, remoteRequired);
                return false;
            }
            else if (b == 1)
            {
                BMNotification.Show("You must update your iPhone App to play this game.", BMNotificationType.ERROR);
                log.Error("Device not updated: {0}, {1}", SettingsManager.REQUIRED_VERSION, remoteVersion);
                return false;
            }

			// Versions that match exactly pass both checks.
			return true;
		}
	}
}
