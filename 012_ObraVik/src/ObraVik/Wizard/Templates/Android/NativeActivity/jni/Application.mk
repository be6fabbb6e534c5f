APP_ABI := armeabi-v7a
APP_PLATFORM := android-14
