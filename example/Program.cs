/*
 * Example of the library: reads an XML file, turns a DataTable into JSON and back, calls through a
 * proxy and protects a section of this program's own config. Run from the repository's root.
 */
using System;
using System.Configuration;
using System.Data;
using System.IO;
using vs.com.dalbero.quabenex.telrerel.dci.ped.helper;
using vs.com.dalbero.quabenex.telrerel.dci.ped.reflection.wrapper;
using vs.com.dalbero.quabenex.telrerel.dci.ped.util;

namespace vs.com.dalbero.quabenex.telrerel.dci.ped.example
{
    public interface IGreeter
    {
        string Greet(string sName);
    }

    public class Greeter : IGreeter
    {
        public string Greet(string sName) { return "hello, " + sName; }
    }

    class Program
    {
        static void Main(string[] args)
        {
            // The relative path is resolved against the current working directory, and the null
            // second argument means no IDCILog is passed.
            XMLReaderHelper xrh = new XMLReaderHelper("example/example.xml", null);
            // The last argument of getSingleIntegerValue is the fallback value. It is returned
            // when the tag is missing or its text is not an integer, so a port-less file prints 0.
            Console.WriteLine("XML: name = {0}, port = {1}", xrh.getSingleTagContent("/server/name"), xrh.getSingleIntegerValue("/server/port", null, 0));

            DataTable dtUsers = new DataTable("Users");
            dtUsers.Columns.Add("Id", typeof(int));
            dtUsers.Columns.Add("Name", typeof(string));
            dtUsers.Rows.Add(1, "ann");
            string sJson = JsonHelper.getInstance().Serialize(dtUsers);
            // Cells come back as strings (the JSON tests read "2", not 2), so
            // dtBack.Rows[0]["Name"] is "ann" but a numeric Id would not keep its int type.
            DataTable dtBack = JsonHelper.getInstance().Deserialize<DataTable>(sJson);
            Console.WriteLine("JSON: {0} -> table {1}, Name = {2}", sJson, dtBack.TableName, dtBack.Rows[0]["Name"]);

            // The cast works because the emitted proxy type implements IGreeter. Greet runs on the
            // proxy, which forwards it through its invocation handler to the Greeter instance and
            // prints "hello, world".
            IGreeter ig = (IGreeter)SpringApplicationContextProxy.NewInstance(new Greeter(), typeof(IGreeter));
            Console.WriteLine("Proxy: {0}", ig.Greet("world"));

            Configuration cfg = DCIConfigurationHelper.ProgramConfiguration;
            // Returns false when the named section does not exist. The protection is applied to
            // the in-memory Configuration until it is saved.
            bool IsProtected = DCIConfigurationHelper.encryptConfigValue(cfg, "secretSettings", true);
            string sCopy = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Example.protected.config");
            // The protected configuration is saved to a separate copy beside the executable.
            // ConfigurationSaveMode.Full writes every property, not only the changed ones.
            cfg.SaveAs(sCopy, ConfigurationSaveMode.Full);
            Console.WriteLine("Config: secretSettings protected = {0}, saved to {1}", IsProtected, sCopy);
        }
    }
}
