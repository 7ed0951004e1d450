/*
 * Static, writable Android screen width and height, 320 by 480.
 */
namespace ObtaNo.Devices {
    public static class AndroidConstants {
		public static float SCREEN_WIDTH = 320;
		public static float SCREEN_HEIGHT = 480;
	}

}
