namespace VirtualDeskManager.Windows.Native;

/// <summary>
/// The WinEvents the window event service hooks, as the <see cref="NativeConstants"/> values.
/// </summary>
public enum NativeEvent : uint
{
    SystemForeground = NativeConstants.EVENT_SYSTEM_FOREGROUND,
    ObjectCreate = NativeConstants.EVENT_OBJECT_CREATE,
    ObjectDestroy = NativeConstants.EVENT_OBJECT_DESTROY,
    ObjectShow = NativeConstants.EVENT_OBJECT_SHOW
}
