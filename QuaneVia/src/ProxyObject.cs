/*
 * Calls a method or reads a field of a type in a separately loaded assembly, inside a temporary
 * AppDomain that is unloaded afterwards. DllMethod creates the domain, builds a ProxyObject inside
 * it, and calls it through a remoting proxy. ProxyObject loads the assembly, creates an instance
 * of the named type and performs the call, returning null when the assembly, type or member is not
 * found.
 */
using System;
using System.Reflection;
using System.Runtime.Remoting;

namespace QuaneVia
{
    /// <summary>
    /// Deriving from MarshalByRefObject lets the caller's domain use this instance through a proxy
    /// instead of copying it.
    /// </summary>
    class ProxyObject : MarshalByRefObject
    {
        private Assembly assembly;

        public void LoadAssembly(string DllName)
        {
            assembly = Assembly.LoadFrom(DllName);
        }

        public object InvokeMethod(string fullClassName, object[] CParam, string methodName,
            params object[] args)
        {
            if (assembly == null) return null;
            Type t = assembly.GetType(fullClassName);
            if (t == null) return null;
            MethodInfo method = t.GetMethod(methodName);
            if (method == null) return null;
            // CParam selects the constructor, while args go to the method itself.
            object obj = Activator.CreateInstance(t, CParam);
            return method.Invoke(obj, args);
        }

        public object GetField(string fullClassName, string memberName)
        {
            if (assembly == null) return null;
            Type t = assembly.GetType(fullClassName);
            if (t == null) return null;
            FieldInfo field = t.GetField(memberName);
            if (field == null) return null;

            object obj = Activator.CreateInstance(t);
            object value = field.GetValue(obj);

            return value;
        }
    }

    class DllMethod
    {
        public static object InvokeMethod(string DllName, object[] CParam,string fullClassName,
            string MethodName, object[] param)
        {
            AppDomain ad = AppDomain.CreateDomain("DllInvoke");
            try
            {
                // The proxy type is loaded in the new domain from this program's own executable
                // file.
                ProxyObject PObject = (ProxyObject)ad.CreateInstanceFromAndUnwrap(Assembly.GetExecutingAssembly().Location,
                     "QuaneVia.ProxyObject");
                PObject.LoadAssembly(AppDomain.CurrentDomain.BaseDirectory + DllName);
                object returnvalue = PObject.InvokeMethod(fullClassName,CParam, MethodName, param);
                PObject = null;
                return returnvalue;
            }
            finally
            {
                // Unloading in the finally block releases the loaded assembly even when the call
                // throws.
                AppDomain.Unload(ad);
            }
        }

        public static object GetField(string DllName, string fullClassName,
            string memberName)
        {
            AppDomain ad = AppDomain.CreateDomain("DllInvoke");
            try
            {
                ProxyObject PObject =
                    (ProxyObject) ad.CreateInstanceFromAndUnwrap(Assembly.GetExecutingAssembly().Location, "QuaneVia.ProxyObject");
                PObject.LoadAssembly(AppDomain.CurrentDomain.BaseDirectory + DllName);
                object returnvalue = PObject.GetField(fullClassName, memberName);
                PObject = null;
                return returnvalue;
            }
            finally
            {
                AppDomain.Unload(ad);
            }
        }
    }
}
