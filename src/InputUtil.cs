public static class InputUtil
{
    /// <summary>
    /// True while a screen such as Loading covers the scene.
    /// </summary>
    public static bool isOnUI = false;
}
