#include <android/native_activity.h>
#include <android/log.h>

static void OnResume(ANativeActivity *activity)
{
    __android_log_print(ANDROID_LOG_INFO, "$$PROJECTNAMEBASE$$", "Resumed");
}

void ANativeActivity_onCreate(ANativeActivity *activity, void *savedState, size_t savedStateSize)
{
    __android_log_print(ANDROID_LOG_INFO, "$$PROJECTNAMEBASE$$", "Hello from $$PROJECTNAMEBASE$$!");
    activity->callbacks->onResume = OnResume;
}
