/*
 * SpringApplicationContextProxy.NewInstance through ProxyFactory, and the MetaDataFactory
 * look-up rules the emitted methods rest on.
 */
using System;
using System.Collections.Generic;
using vs.com.dalbero.quabenex.telrerel.dci.ped.reflection.wrapper;
using Xunit;

namespace vs.com.dalbero.quabenex.telrerel.dci.ped.tests
{
    public interface IBase
    {
        string Name { get; }
    }

    public interface ICalculator : IBase
    {
        int Add(int a, string b);
        void Record(string s);
        /// <summary>
        /// The constraint mentions T itself, which makes the proxy remap the constraint onto the
        /// emitted method's own parameter.
        /// </summary>
        T Echo<T>(T value) where T : IComparable<T>;
        /// <summary>
        /// The out and ref parameters exercise the copy-back of by-ref values after the handler
        /// returns.
        /// </summary>
        bool TryHalve(int i, out int half, ref string sNote);
    }

    public interface IOther
    {
        /// <summary>
        /// The generic return type List&lt;T&gt; exercises the mapping of constructed generic
        /// types.
        /// </summary>
        List<T> Wrap<T>(T value);
    }

    /// <summary>
    /// Implements two unrelated interfaces, so the class-based proxy must cover ICalculator, IOther
    /// and the inherited IBase.
    /// </summary>
    public class Calculator : ICalculator, IOther
    {
        public List<string> m_lsRecorded = new List<string>();
        public string Name { get { return "calc"; } }
        public int Add(int a, string b) { return a + int.Parse(b); }
        public void Record(string s) { m_lsRecorded.Add(s); }
        public T Echo<T>(T value) where T : IComparable<T> { return value; }
        public bool TryHalve(int i, out int half, ref string sNote) { half = i / 2; sNote += "!"; return i % 2 == 0; }
        public List<T> Wrap<T>(T value) { return new List<T> { value }; }
    }

    public class ProxyTests
    {
        [Fact]
        public void NewInstance_ForwardsEveryCallToTarget()
        {
            Calculator calc = new Calculator();
            ICalculator ic = (ICalculator)SpringApplicationContextProxy.NewInstance(calc, typeof(ICalculator));
            // The returned object is the emitted proxy type, not the target. Calls reach calc, as
            // the recorded list shows.
            Assert.IsNotType<Calculator>(ic);
            Assert.Equal(5, ic.Add(2, "3"));
            ic.Record("r1");
            Assert.Equal(new List<string> { "r1" }, calc.m_lsRecorded);
            // One emitted generic method serves both calls, because the type arguments (int, then
            // string) are passed at run time.
            Assert.Equal(42, ic.Echo(42));
            Assert.Equal("s", ic.Echo("s"));
            Assert.Equal("calc", ic.Name);
            int half;
            string sNote = "n";
            // 8 / 2 gives half = 4, 8 % 2 == 0 gives true, and "n" + "!" comes back through the
            // ref parameter.
            Assert.True(ic.TryHalve(8, out half, ref sNote));
            Assert.Equal(4, half);
            Assert.Equal("n!", sNote);

            // Without an interface type, the proxy is built from calc's class, so it can be cast
            // to each interface the class implements.
            object oProxy = SpringApplicationContextProxy.NewInstance(calc);
            Assert.Equal(new List<long> { 7L }, ((IOther)oProxy).Wrap(7L));
            Assert.Equal(9, ((ICalculator)oProxy).Add(4, "5"));
            Assert.Equal("calc", ((IBase)oProxy).Name);
        }

        [Fact]
        public void MetaDataFactory_GetMethod_FallsBackToFullNameOrThrows()
        {
            MetaDataFactory.Add(typeof(ICalculator));
            string sName = typeof(ICalculator).FullName;
            string sRecord = typeof(ICalculator).GetMethod("Record").ToString();
            // The position hint 0 does not point at Record here. It is found either way, and the
            // same look-up made twice gives the same answer.
            Assert.Equal("Record", MetaDataFactory.GetMethod(sName, 0, sRecord).Name);
            Assert.Equal("Record", MetaDataFactory.GetMethod(sName, 0, sRecord).Name);
            // Index 99 is past the method list, yet the signature string still finds Record.
            Assert.Equal("Record", MetaDataFactory.GetMethod(sName, 99, sRecord).Name);
            // A signature matching no method of the interface throws MissingMethodException.
            Assert.Throws<MissingMethodException>(() => MetaDataFactory.GetMethod(sName, 0, "Void Missing()"));
        }
    }
}
