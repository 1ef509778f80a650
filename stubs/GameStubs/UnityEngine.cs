// Stand-in for the parts of Unity that the plug-in and the host use; not Unity itself.
using System.Reflection;

namespace UnityEngine;

public class MonoBehaviour
{
    // Unity calls Awake and Update by name, whatever their access; so does the host.
    public void SendMessage(string methodName)
    {
        GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null,
            System.Type.EmptyTypes, null)?.Invoke(this, null);
    }
}

public enum KeyCode
{
    None,
    F1,
    F2,
    F3,
    F4,
    F5
}
