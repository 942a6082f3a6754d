using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;

namespace TubeScan.Tests
{
    /// <summary>
    /// An object of interface T that keeps what is set on it and hands out copies on Clone (values,
    /// results and zone data of contracts whose implementers are not in the build).
    /// </summary>
    internal class Fake<T> : RealProxy
    {
        private Dictionary<string, object> m_Values = new Dictionary<string, object>();

        private Fake() : base(typeof(T)) { }

        public static T Create(params (string Name, object Value)[] values)
        {
            var fake = new Fake<T>();
            foreach (var value in values)
                fake.m_Values[value.Name] = value.Value;
            return (T)fake.GetTransparentProxy();
        }

        public override IMessage Invoke(IMessage msg)
        {
            var call = (IMethodCallMessage)msg;
            var returnType = ((MethodInfo)call.MethodBase).ReturnType;
            object result = null;
            if (call.MethodName.StartsWith("set_"))
                m_Values[call.MethodName.Substring(4)] = call.Args[0];
            else if (call.MethodName.StartsWith("get_"))
                m_Values.TryGetValue(call.MethodName.Substring(4), out result);
            else if (call.MethodName == "Clone")
                result = new Fake<T> { m_Values = new Dictionary<string, object>(m_Values) }.GetTransparentProxy();
            if (result == null && returnType.IsValueType && returnType != typeof(void))
                result = Activator.CreateInstance(returnType);
            return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
        }
    }
}
