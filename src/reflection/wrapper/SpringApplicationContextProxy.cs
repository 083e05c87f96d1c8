/*
 * Forwards every call made through a proxy to one wrapped target object. NewInstance pairs a
 * handler holding the target with the type to proxy and passes both to ProxyFactory. Invoke then
 * runs the called method on that target.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.IO;

namespace vs.com.dalbero.quabenex.telrerel.dci.ped.reflection.wrapper
{
    public class SpringApplicationContextProxy : IProxyInvocationHandler
    {
        private object m_oTarget = null;
        /// <summary>
        /// Private, so handlers are only built inside NewInstance.
        /// </summary>
        private SpringApplicationContextProxy(object obj)
        {
            m_oTarget = obj;
        }

        public static object NewInstance(object oTgt)
        {
            return ProxyFactory.GetInstance().Create(new SpringApplicationContextProxy(oTgt), oTgt.GetType());
        }

        public static object NewInstance(object oTgt, Type itfType)
        {
            return ProxyFactory.GetInstance().Create(new SpringApplicationContextProxy(oTgt), itfType);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public object Invoke(object oProxy, MethodInfo miTgt, object[] aoTgtParam, Type[] atypTgtMethod)
        {
            Object oRslt = null;

            // An open generic method cannot be invoked, so it is first closed with the call's type
            // arguments. atypTgtMethod must hold one type per generic parameter, or
            // MakeGenericMethod throws.
            if(miTgt.IsGenericMethod && miTgt.IsGenericMethodDefinition)
            {
                if(MetaDataFactory.IsMessageShown)
                    Console.WriteLine("SpringApplicationContextProxy.Invoke(): generic method is bound: method-name = {0}", miTgt.Name);
                miTgt = miTgt.MakeGenericMethod(atypTgtMethod);
            }

            oRslt = miTgt.Invoke(m_oTarget, aoTgtParam);

            return oRslt;
        }
    }
}
