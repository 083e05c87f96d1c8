/*
 * Resolves assemblies the runtime fails to find by probing a list of library path prefixes, first
 * on disk and then as entries of a zip package. register stores the zip path and prefixes, opens
 * the zip once and subscribes the handler to AssemblyResolve. The open ZipFile stays in m_zf for
 * every later lookup. One overload copies both settings from another helper, so a new helper can
 * reuse an existing setup.
 */
using Ionic.Zip;
using System;
using System.IO;
using System.Reflection;
using System.Resources;


namespace vs.com.dalbero.quabenex.telrerel.dci.ped.helper
{
    public class AssemblyResolveHelper : MarshalByRefObject, IAssemblyResolveHelper
    {
        /// <summary>
        /// Both overloads attach the handler to the AppDomain this object was created in, since
        /// calls on a MarshalByRefObject run there. Each register call adds one more subscription.
        /// </summary>
        public void register(IAssemblyResolveHelper iarhExisted)
		{
            m_sMFFilepath = iarhExisted.MFFilepath;
            if (m_zf != null)
                m_zf.Dispose();
            // A missing or unreadable zip file throws here, before anything is subscribed.
            m_zf = ZipFile.Read(m_sMFFilepath);

            m_asLibPath = iarhExisted.LibPaths;
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(ResolveEventHandler);
            Console.WriteLine("AssemblyResolveHelper.register(1)\\AssemblyResolve: platform's assemblyResolve handler is registered depending on the previous (IAssemblyResolveHelper)");
		}
        public void register(string sMFFilepath, string[] asLibPath)
        {
            m_sMFFilepath = sMFFilepath;
            if (m_zf != null)
                m_zf.Dispose();
            m_zf = ZipFile.Read(m_sMFFilepath);
            
            m_asLibPath = asLibPath;
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(ResolveEventHandler);
            Console.WriteLine("AssemblyResolveHelper.register(2)\\AssemblyResolve: platform's assemblyResolve handler is registered.");
        }

        private Assembly ResolveEventHandler(object sender, ResolveEventArgs args)
        {
            Console.WriteLine("AssemblyResolveHelper.ResolveEventHandler(): assembly is quested for resolving: value = {0}", args.Name);

            string sValue = args.Name;
            try
            {
                sValue = sValue.Substring(0, sValue.IndexOf(","));
            }
            catch (System.ArgumentOutOfRangeException)
            {
                /* If version is not included in the args.Name, the value of sValue could be:
                 * Microsoft.Practices.EnterpriseLibrary.Data
                 * MySql.Data.MySqlClient
                 * System.Configuration
                 */
            }

            // 先循环文件路径方式：找到即返回
            FileInfo fi = null;
            // Each prefix is joined to the name with no separator added, so disk prefixes need a
            // trailing separator and the same string must match zip entry names exactly. For each
            // prefix the order is disk .dll, disk .exe, zip .dll, zip .exe, and the first hit
            // wins.
            foreach (string sLibPath in m_asLibPath)
            {
                fi = new FileInfo(sLibPath + sValue + ".dll");
                if (!fi.Exists)
                    fi = new FileInfo(sLibPath + sValue + ".exe");

                if (fi.Exists)
                {
                    return Assembly.LoadFrom(fi.FullName);
                }
                else
                {
                    try
                    {
                        if (m_zf.ContainsEntry(sLibPath + sValue + ".dll"))
                        {
                            MemoryStream msDLL = new MemoryStream();
                            m_zf[sLibPath + sValue + ".dll"].Extract(msDLL);
                            msDLL.Seek(0, SeekOrigin.Begin);
                            // Loaded from raw bytes, so this assembly has no file location on
                            // disk.
                            return Assembly.Load(msDLL.ToArray(), null);
                        }
                        else if (m_zf.ContainsEntry(sLibPath + sValue + ".exe"))
                        {
                            MemoryStream msEXE = new MemoryStream();
                            m_zf[sLibPath + sValue + ".exe"].Extract(msEXE);
                            msEXE.Seek(0, SeekOrigin.Begin);
                            return Assembly.Load(msEXE.ToArray(), null);
                        }
                    }
                    catch (Exception e)
                    {
                        // A failing zip read is only logged, and probing moves on to the next
                        // prefix.
                        Console.WriteLine("AssemblyResolveHelper.ResolveEventHandler(): {0}\n{1}", e.Message, e.StackTrace);
                    }
                }
            }

            // 目录不对，返回null
            return null;
        }

        public string[] LibPaths
        {
            get { return m_asLibPath; }
        }
        public string MFFilepath
        {
            get { return m_sMFFilepath; }
        }

        private ZipFile m_zf;
        private string[] m_asLibPath;
        private string m_sMFFilepath;
    }
}
