using UnityEngine;
using Leap.Unity;
using System.Reflection;

static public class CopyComponent 
{
    /// <summary>
    /// Copies every writable property and every field declared on the runtime type of comp from
    /// other into comp. Inherited members are not copied because of DeclaredOnly.
    /// </summary>
    static public T GetCopyOf<T>(this Component comp, T other) where T : Component 
    {
        System.Type type = comp.GetType();
        // Both components must have exactly the same runtime type; a subclass or base class gives
        // null.
        if (type != other.GetType()) return null; // type mis-match

        BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly;
        PropertyInfo[] pinfos = type.GetProperties(flags);
        foreach (var pinfo in pinfos) 
        {
            if (pinfo.CanWrite) 
            {
                try 
                {
                    pinfo.SetValue(comp, pinfo.GetValue(other, null), null);
                }
                catch { } // some properties throw when read or written, so any exception is ignored.
            }
        }
        // Fields are copied without a try, so a failing field read or write ends the copy partway
        // through.
        FieldInfo[] finfos = type.GetFields(flags);
        foreach (var finfo in finfos) 
        {
            finfo.SetValue(comp, finfo.GetValue(other));
        }
        // comp as T references the original component, effectively "type-casting" it to type T   
        return comp as T;
    }

    /// <summary>
    /// Adds a component of the same type as toAdd and copies its values.
    /// source: http://answers.unity3d.com/questions/530178/how-to-get-a-component-from-an-object-and-add-it-t.html 
    /// </summary>
    /// <returns>The component.</returns>
    /// <param name="go">The object the component is added to.</param>
    /// <param name="toAdd">The component whose values are copied.</param>
    /// <typeparam name="T">The component type.</typeparam>
    static public T AddComponent<T>(this GameObject go, T toAdd) where T : Component 
    {
        // The new component is added first, then filled from toAdd; if the types differ the caller
        // gets null but the empty component stays on go.
        return go.AddComponent<T>().GetCopyOf<T>(toAdd);
    }
}
