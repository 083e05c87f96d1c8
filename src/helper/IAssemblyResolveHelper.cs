/*
 * Lets one assembly resolver be set up from another's zip path and library prefixes.
 */
using Ionic.Zip;


namespace vs.com.dalbero.quabenex.telrerel.dci.ped.helper
{
    public interface IAssemblyResolveHelper
    {
        void register(IAssemblyResolveHelper iarhExisted);
        void register(string sMFFilepath, string[] asLibPath);
        string[] LibPaths { get; }
        string MFFilepath { get; }
    }
}
