/*
 * Resolves interface methods from a caller-supplied index and signature string, using a registry
 * keyed by interface full name. Add registers a type once. GetMethod looks up that entry and
 * lazily attaches a per-interface cache that maps signature to MethodInfo. It then checks the
 * indexed entry of GetMethods against the expected signature, and only on a miss consults the
 * cache or searches every method, caching a match and throwing MissingMethodException when none
 * matches. Both tables are synchronized Hashtables shared by all callers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using vs.com.dalbero.quabenex.telrerel.dci.ped.itf;

namespace vs.com.dalbero.quabenex.telrerel.dci.ped.reflection.wrapper
{
    public class MetaDataFactory
    {
        /// <summary>
        /// Maps interface full name to a pair of the Type and its signature cache, which stays null
        /// until the first GetMethod for that name.
        /// </summary>
        static Hashtable s_htTypeMap = Hashtable.Synchronized(new Hashtable());
        static public bool IsMessageShown { get; set; }

        private MetaDataFactory()
        {}

        public static void Add(Type interfaceType)
        {
            if (interfaceType != null)
            {
                // A duplicate name is ignored, so the first Type registered under that name is
                // kept.
                if (!s_htTypeMap.ContainsKey(interfaceType.FullName))
                {
                    s_htTypeMap.Add(interfaceType.FullName, new KeyValuePair<Type, Hashtable> (interfaceType, null));
                }
            }
        }

        public static MethodInfo GetMethod(string sInterfaceName, int i, string sMethodFullName)
        {
            // The name must already have been registered through Add, because unboxing a missing
            // entry into the struct throws.
            var kv = (KeyValuePair<Type, Hashtable>)s_htTypeMap[sInterfaceName];
            Type interface_type = kv.Key;

            var ht_method = kv.Value;
            if (ht_method == null)
            {
                ht_method = Hashtable.Synchronized(new Hashtable());
                // The pair is a struct, so the new cache is stored by writing a fresh pair back
                // into the registry.
                s_htTypeMap[sInterfaceName] = new KeyValuePair<Type, Hashtable> (interface_type, ht_method);
            }

            MethodInfo[] mis = interface_type.GetMethods();
            if (IsMessageShown)
                Console.WriteLine("MetaDataFactory.GetMethod(): GetMethod(): interface-name = {0}({3}), required-method-name = {1}, assigned-index = {2}", sInterfaceName, sMethodFullName, i, interface_type.GetHashCode());
            // GetMethods order is not guaranteed, so the indexed method is checked against the
            // signature text from MethodInfo.ToString(), such as "Void Run(Int32)".
            MethodInfo mi = (i < mis.Length) ? mis[i] : null;
            if (mi == null || sMethodFullName != mi.ToString())
            {
                if (IsMessageShown)
                    Console.WriteLine("\tindex is NOT correct: required-method-name = {0}, indexed-method-name = {1}", sMethodFullName, mi);
                if (ht_method.ContainsKey(sMethodFullName))
                {
                    mi = (MethodInfo)ht_method[sMethodFullName];
                    if (IsMessageShown)
                        Console.WriteLine("\t\tmethod-map cache is matched: method-name = {0}", sMethodFullName);
                }
                else
                {
                    mi = null;
                    for (int k = 0; k < mis.Length; k++)
                    {
                        if (sMethodFullName == mis[k].ToString())
                        {
                            ht_method[sMethodFullName] = (mi = mis[k]);
                            if (IsMessageShown)
                                Console.WriteLine("\t\tsearching is OK: method-name = {0} (cached)", sMethodFullName);
                            break;
                        }
                    }
                    if (mi == null)
                    {
                        if (IsMessageShown)
                            Console.WriteLine("\t\tsearching is FAILED: method-name = {0}", sMethodFullName);
                        throw new System.MissingMethodException(string.Format("searching is failed: method-name = {0}", sMethodFullName));
                    }
                }
            }
            return mi;
        }
    }
}
