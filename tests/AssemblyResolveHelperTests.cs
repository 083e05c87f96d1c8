/*
 * AssemblyResolveHelper finds assemblies under library prefixes inside a zip and on disk.
 */
using System;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using Ionic.Zip;
using vs.com.dalbero.quabenex.telrerel.dci.ped.helper;
using Xunit;

namespace vs.com.dalbero.quabenex.telrerel.dci.ped.tests
{
    public class AssemblyResolveHelperTests
    {
        /// <summary>
        /// Writes sDir/sName.dll holding one public class sName.Marker.
        /// </summary>
        static string EmitAssembly(string sDir, string sName)
        {
            Directory.CreateDirectory(sDir);
            // With a directory given, ab.Save writes the file name relative to sDir, which is why
            // the path returned below combines the two.
            AssemblyBuilder ab = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName(sName), AssemblyBuilderAccess.Save, sDir);
            ModuleBuilder mb = ab.DefineDynamicModule(sName, sName + ".dll");
            mb.DefineType(sName + ".Marker", TypeAttributes.Public).CreateType();
            ab.Save(sName + ".dll");
            return Path.Combine(sDir, sName + ".dll");
        }

        [Fact]
        public void Register_ResolvesFromZipAndDisk()
        {
            // GUID-based names ensure no assembly of that name is already loaded, so Type.GetType
            // has to go through the registered resolver.
            string sWork = Path.Combine(Path.GetTempPath(), "arh_" + Guid.NewGuid().ToString("N"));
            string sZipped = "ZipOnly" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string sOnDisk = "DiskOnly" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string sZipPath = Path.Combine(sWork, "pkg.zip");
            using (ZipFile zf = new ZipFile())
            {
                // The build copy lives in "build", which is not a registered prefix. Only the zip
                // entry under "libs/" can satisfy this name.
                zf.AddEntry("libs/" + sZipped + ".dll", File.ReadAllBytes(EmitAssembly(Path.Combine(sWork, "build"), sZipped)));
                zf.Save(sZipPath);
            }
            string sDiskPrefix = Path.Combine(sWork, "disk") + Path.DirectorySeparatorChar;
            EmitAssembly(sDiskPrefix, sOnDisk);

            AssemblyResolveHelper arh = new AssemblyResolveHelper();
            // The prefixes are tried for each name. "nothing/" matches nothing, and sDiskPrefix is
            // an absolute directory ending in a separator, so it resolves to a file path.
            arh.register(sZipPath, new[] { "nothing/", sDiskPrefix, "libs/" });
            // An empty Location shows the zipped assembly was loaded from bytes, not from a file.
            Assert.Equal("", Type.GetType(sZipped + ".Marker, " + sZipped).Assembly.Location);
            Assert.Equal(sDiskPrefix + sOnDisk + ".dll", Type.GetType(sOnDisk + ".Marker, " + sOnDisk).Assembly.Location);
            // An unresolvable name makes Type.GetType return null instead of throwing, because
            // throwOnError is not set.
            Assert.Null(Type.GetType("Absent.Marker, Absent" + sZipped));

            AssemblyResolveHelper arhCopy = new AssemblyResolveHelper();
            arhCopy.register(arh);
            Assert.Equal(sZipPath, arhCopy.MFFilepath);
            // Copying with register(arh) takes the zip path and shares the very same LibPaths
            // instance, not a copy.
            Assert.Same(arh.LibPaths, arhCopy.LibPaths);

            // A missing zip fails at registration time, not at the first resolve.
            Assert.ThrowsAny<Exception>(() => new AssemblyResolveHelper().register(Path.Combine(sWork, "missing.zip"), new[] { "libs/" }));
            Directory.Delete(sWork, true);
        }
    }
}
