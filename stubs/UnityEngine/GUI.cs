// Stand-in for the Unity engine: immediate-mode GUI. Nothing is drawn; the labels of the last frame
// are kept (EngineHost.lastFrameLabels) so that a panel can be read.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GUILayoutOption
    {
    }

    public struct Matrix4x4
    {
        public static readonly Matrix4x4 identity;
    }

    public static class GUI
    {
        public static Matrix4x4 matrix { get; set; }
    }

    public static class GUILayout
    {
        internal static readonly List<string> labels = new List<string>();

        public static void Label(string text)
        {
            labels.Add(text);
        }

        public static void BeginHorizontal(params GUILayoutOption[] options)
        {
        }

        public static void EndHorizontal()
        {
        }

        public static void BeginVertical(string style, params GUILayoutOption[] options)
        {
        }

        public static void EndVertical()
        {
        }

        public static GUILayoutOption MinWidth(float minWidth)
        {
            return new GUILayoutOption();
        }
    }
}
