/*
 * Builds dynamic proxies for SpringApplicationContextProxy. Create emits, once per requested type,
 * a class that derives from MyMarshalByRefObject, holds an IProxyInvocationHandler and implements
 * the requested interface (or every interface of a requested class). Each emitted method looks up
 * its MethodInfo through MetaDataFactory.GetMethod, packs its arguments into object[] and hands
 * them to the handler's Invoke; ref/out values set by the target are copied back afterwards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;

namespace vs.com.dalbero.quabenex.telrerel.dci.ped.reflection.wrapper
{
    /// <summary>
    /// Process-wide singleton that emits each proxy type once and caches it. Every proxy instance
    /// of a type shares that emitted class and differs only in the handler passed to its
    /// constructor.
    /// </summary>
    public class ProxyFactory
    {
        private static ProxyFactory s_instance = new ProxyFactory();
        /// <summary>
        /// Maps the requested Type to its emitted proxy Type. It is only touched inside the lock in
        /// Create, and its Count also numbers the generated type names.
        /// </summary>
        private Hashtable m_htTypeMap = new Hashtable();
        private ModuleBuilder m_mb;

        private ProxyFactory()
        {
            // AssemblyBuilderAccess.Run keeps the assembly in memory only. Emitted proxy types
            // cannot be saved and stay loaded for the life of the AppDomain.
            AssemblyBuilder ab = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("ProxyFactoryAssembly"), AssemblyBuilderAccess.Run);
            m_mb = ab.DefineDynamicModule("ProxyFactoryModule");
        }

        public static ProxyFactory GetInstance()
        {
            return s_instance;
        }

        /// <summary>
        /// Lookup and emission happen under one lock, so concurrent first requests for the same
        /// type emit it only once. Instantiation happens outside the lock.
        /// </summary>
        public object Create(IProxyInvocationHandler handler, Type objType)
        {
            Type typeProxy;
            lock (m_htTypeMap)
            {
                typeProxy = (Type)m_htTypeMap[objType];
                if (typeProxy == null)
                {
                    typeProxy = p_CreateType(objType);
                    // The new type is stored after emission, so the map's Count grows and the next
                    // emitted type gets the next number in its name.
                    m_htTypeMap[objType] = typeProxy;
                }
            }
            // Passes the handler to the single public constructor emitted below, which stores it
            // in m_handler.
            return Activator.CreateInstance(typeProxy, new object[] { handler });
        }

        #region 代理类型生成
        private Type p_CreateType(Type objType)
        {
            if (MetaDataFactory.IsMessageShown)
                Console.WriteLine("ProxyFactory.p_CreateType(): proxy type is emitted: type-name = {0}", objType.FullName);

            // For a class, only its interfaces are proxied and its other public members are not.
            // For an interface, GetInterfaces returns only the inherited ones, so the interface
            // itself is put first. ICalculator, for example, becomes [ICalculator, IBase].
            Type[] atypItf = objType.GetInterfaces();
            if (objType.IsInterface)
            {
                Type[] atypAll = new Type[atypItf.Length + 1];
                atypAll[0] = objType;
                atypItf.CopyTo(atypAll, 1);
                atypItf = atypAll;
            }

            // With an empty map, ICalculator's proxy is named "Proxy0_ICalculator". The type is
            // sealed and derives from MyMarshalByRefObject.
            TypeBuilder tb = m_mb.DefineType("Proxy" + m_htTypeMap.Count + "_" + objType.Name,
                TypeAttributes.Public | TypeAttributes.Class | TypeAttributes.Sealed, typeof(MyMarshalByRefObject), atypItf);
            FieldBuilder fbHandler = tb.DefineField("m_handler", typeof(IProxyInvocationHandler), FieldAttributes.Private);

            ConstructorBuilder cb = tb.DefineConstructor(MethodAttributes.Public, CallingConventions.Standard, new Type[] { typeof(IProxyInvocationHandler) });
            ILGenerator il = cb.GetILGenerator();
            il.Emit(OpCodes.Ldarg_0);
            // Calls the base's public parameterless constructor before the handler is stored.
            // GetConstructor(Type.EmptyTypes) finds only a public one.
            il.Emit(OpCodes.Call, typeof(MyMarshalByRefObject).GetConstructor(Type.EmptyTypes));
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldarg_1);
            il.Emit(OpCodes.Stfld, fbHandler);
            il.Emit(OpCodes.Ret);

            foreach (Type typItf in atypItf)
            {
                // Registers the interface before its methods are emitted, so the runtime GetMethod
                // calls can find them. The loop index i becomes the position hint each method
                // looks itself up with.
                MetaDataFactory.Add(typItf);
                MethodInfo[] mis = typItf.GetMethods();
                // GetMethods includes property accessors, so a getter such as IBase.get_Name is
                // proxied like any other method.
                for (int i = 0; i < mis.Length; i++)
                    p_DefineMethod(tb, fbHandler, typItf, i, mis[i]);
            }
            return tb.CreateType();
        }

        /// <summary>
        /// Emits an explicit interface implementation. It is private, virtual, final and newslot,
        /// is named "InterfaceFullName.Method", and is bound to mi by DefineMethodOverride at the
        /// end.
        /// </summary>
        private void p_DefineMethod(TypeBuilder tb, FieldBuilder fbHandler, Type typItf, int i, MethodInfo mi)
        {
            MethodBuilder mb = tb.DefineMethod(typItf.FullName + "." + mi.Name,
                MethodAttributes.Private | MethodAttributes.HideBySig | MethodAttributes.NewSlot | MethodAttributes.Virtual | MethodAttributes.Final);

            // A generic method definition gets its own type parameters with the same names, flags
            // and constraints. For Echo<T> where T : IComparable<T>, the constraint is remapped to
            // IComparable<T> over the new builder T.
            Type[] atypGeneric = mi.IsGenericMethodDefinition ? mi.GetGenericArguments() : Type.EmptyTypes;
            GenericTypeParameterBuilder[] agtpb = null;
            if (atypGeneric.Length > 0)
            {
                string[] asName = new string[atypGeneric.Length];
                for (int j = 0; j < asName.Length; j++)
                    asName[j] = atypGeneric[j].Name;
                agtpb = mb.DefineGenericParameters(asName);
                for (int j = 0; j < agtpb.Length; j++)
                {
                    agtpb[j].SetGenericParameterAttributes(atypGeneric[j].GenericParameterAttributes);
                    List<Type> ltypItfConstraint = new List<Type>();
                    foreach (Type typConstraint in atypGeneric[j].GetGenericParameterConstraints())
                    {
                        // Interface constraints are gathered and set together after the loop, and
                        // a class constraint becomes the base type constraint. Both are mapped
                        // because they may mention the method's own parameters.
                        if (typConstraint.IsInterface)
                            ltypItfConstraint.Add(p_MapType(typConstraint, agtpb));
                        else
                            agtpb[j].SetBaseTypeConstraint(p_MapType(typConstraint, agtpb));
                    }
                    agtpb[j].SetInterfaceConstraints(ltypItfConstraint.ToArray());
                }
            }

            ParameterInfo[] apiParam = mi.GetParameters();
            Type[] atypParam = new Type[apiParam.Length];
            for (int k = 0; k < apiParam.Length; k++)
                atypParam[k] = p_MapType(apiParam[k].ParameterType, agtpb);
            Type typReturn = p_MapType(mi.ReturnType, agtpb);
            mb.SetReturnType(typReturn);
            mb.SetParameters(atypParam);

            ILGenerator il = mb.GetILGenerator();
            LocalBuilder lbMethod = il.DeclareLocal(typeof(MethodInfo));
            LocalBuilder lbArgs = il.DeclareLocal(typeof(object[]));
            LocalBuilder lbTypeArgs = il.DeclareLocal(typeof(Type[]));
            LocalBuilder lbResult = il.DeclareLocal(typeof(object));

            // MethodInfo method = MetaDataFactory.GetMethod(typItf.FullName, i, mi.ToString());
            il.Emit(OpCodes.Ldstr, typItf.FullName);
            // i is only a position hint. mi.ToString() gives a signature such as "Void
            // Record(System.String)", and the lookup falls back to it: index 99 still finds
            // Record, while an unknown signature throws MissingMethodException.
            il.Emit(OpCodes.Ldc_I4, i);
            il.Emit(OpCodes.Ldstr, mi.ToString());
            il.Emit(OpCodes.Call, typeof(MetaDataFactory).GetMethod("GetMethod"));
            il.Emit(OpCodes.Stloc, lbMethod);

            // object[] args = { arg0, arg1, ... };
            il.Emit(OpCodes.Ldc_I4, atypParam.Length);
            il.Emit(OpCodes.Newarr, typeof(object));
            il.Emit(OpCodes.Stloc, lbArgs);
            for (int k = 0; k < atypParam.Length; k++)
            {
                // For a ref or out parameter, Ldobj reads the value behind the pointer, so the
                // array holds the current value and not the address. TryHalve(8, out half, ref
                // sNote) packs {8, half, "n"}.
                Type typArg = atypParam[k].IsByRef ? atypParam[k].GetElementType() : atypParam[k];
                il.Emit(OpCodes.Ldloc, lbArgs);
                il.Emit(OpCodes.Ldc_I4, k);
                // Argument 0 is this, so parameter k is argument k + 1.
                il.Emit(OpCodes.Ldarg, k + 1);
                if (atypParam[k].IsByRef)
                    il.Emit(OpCodes.Ldobj, typArg);
                // Box on a reference type leaves the reference unchanged, so the same sequence
                // serves value and reference parameters.
                il.Emit(OpCodes.Box, typArg);
                il.Emit(OpCodes.Stelem_Ref);
            }

            // Type[] typeArgs = { typeof(T), ... } for a generic method, else null
            if (agtpb == null)
                il.Emit(OpCodes.Ldnull);
            else
            {
                // Builds the Type[] on the stack with Dup. Ldtoken on a method type parameter
                // resolves per call, so Echo(42) passes typeof(int) and Echo("s") passes
                // typeof(string).
                il.Emit(OpCodes.Ldc_I4, agtpb.Length);
                il.Emit(OpCodes.Newarr, typeof(Type));
                for (int j = 0; j < agtpb.Length; j++)
                {
                    il.Emit(OpCodes.Dup);
                    il.Emit(OpCodes.Ldc_I4, j);
                    il.Emit(OpCodes.Ldtoken, agtpb[j]);
                    il.Emit(OpCodes.Call, typeof(Type).GetMethod("GetTypeFromHandle"));
                    il.Emit(OpCodes.Stelem_Ref);
                }
            }
            il.Emit(OpCodes.Stloc, lbTypeArgs);

            // object result = m_handler.Invoke(this, method, args, typeArgs);
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldfld, fbHandler);
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldloc, lbMethod);
            il.Emit(OpCodes.Ldloc, lbArgs);
            il.Emit(OpCodes.Ldloc, lbTypeArgs);
            // Calls the handler's Invoke with the proxy itself, the looked-up MethodInfo, the
            // boxed arguments and the type arguments, which are null for a non-generic method. The
            // object result is kept in lbResult.
            il.Emit(OpCodes.Callvirt, typeof(IProxyInvocationHandler).GetMethod("Invoke"));
            il.Emit(OpCodes.Stloc, lbResult);

            // ref/out: the value the target set goes back to the caller
            for (int k = 0; k < atypParam.Length; k++)
            {
                // After the call, each by-ref slot of args, which the target may have replaced, is
                // unboxed and stored back through the caller's pointer. TryHalve thus leaves half
                // = 4 and sNote = "n!".
                if (!atypParam[k].IsByRef)
                    continue;
                Type typArg = atypParam[k].GetElementType();
                il.Emit(OpCodes.Ldarg, k + 1);
                il.Emit(OpCodes.Ldloc, lbArgs);
                il.Emit(OpCodes.Ldc_I4, k);
                il.Emit(OpCodes.Ldelem_Ref);
                // Unbox_Any acts as a cast for reference types. For a value type, a null slot
                // throws NullReferenceException.
                il.Emit(OpCodes.Unbox_Any, typArg);
                il.Emit(OpCodes.Stobj, typArg);
            }

            // A void method discards the result. Otherwise the object is unboxed or cast to the
            // mapped return type, so a null result for a value-type return throws.
            if (typReturn != typeof(void))
            {
                il.Emit(OpCodes.Ldloc, lbResult);
                il.Emit(OpCodes.Unbox_Any, typReturn);
            }
            il.Emit(OpCodes.Ret);

            tb.DefineMethodOverride(mb, mi);
        }

        /// <summary>
        /// Replaces the interface method's generic parameters in typ with the emitted method's own.
        /// </summary>
        private static Type p_MapType(Type typ, GenericTypeParameterBuilder[] agtpb)
        {
            // Returns typ unchanged when the method is not generic or typ has no open parameters.
            // Otherwise it rebuilds the type: T becomes the builder at T's position, T& becomes
            // builder&, T[] becomes builder[], and List<T> becomes List<builder>.
            if (agtpb == null || !typ.ContainsGenericParameters)
                return typ;
            if (typ.IsGenericParameter)
                return agtpb[typ.GenericParameterPosition];
            if (typ.IsByRef)
                return p_MapType(typ.GetElementType(), agtpb).MakeByRefType();
            if (typ.IsArray)
            {
                Type typElement = p_MapType(typ.GetElementType(), agtpb);
                // Rank 1 is handled apart because MakeArrayType() makes a vector (T[]), while
                // MakeArrayType(1) would make a multi-dimensional rank-1 array type.
                return typ.GetArrayRank() == 1 ? typElement.MakeArrayType() : typElement.MakeArrayType(typ.GetArrayRank());
            }
            Type[] atypArg = typ.GetGenericArguments();
            for (int j = 0; j < atypArg.Length; j++)
                atypArg[j] = p_MapType(atypArg[j], agtpb);
            return typ.GetGenericTypeDefinition().MakeGenericType(atypArg);
        }
        #endregion
    }
}
