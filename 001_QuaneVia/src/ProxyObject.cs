using System;
using System.Reflection;
using System.Runtime.Remoting;

namespace QuaneVia
{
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
            ProxyObject PObject = (ProxyObject)ad.CreateInstanceFromAndUnwrap("QuaneVia.exe",
                 "QuaneVia.ProxyObject");
            PObject.LoadAssembly(DllName);
            object returnvalue = PObject.InvokeMethod(fullClassName,CParam, MethodName, param);
            AppDomain.Unload(ad);
            PObject = null;
            return returnvalue;
        }

        public static object GetField(string DllName, string fullClassName,
            string memberName)
        {
            AppDomain ad = AppDomain.CreateDomain("DllInvoke");
            ProxyObject PObject =
                (ProxyObject) ad.CreateInstanceFromAndUnwrap("QuaneVia.exe", "QuaneVia.ProxyObject");
            PObject.LoadAssembly(DllName);
            object returnvalue = PObject.GetField(fullClassName, memberName);
            AppDomain.Unload(ad);
            PObject = null;
            return returnvalue;
        }
    }
}
