/*
 * Remotable base object whose lease never expires.
 */
using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Contexts;
using System.Runtime.Remoting.Messaging;

namespace vs.com.dalbero.quabenex.telrerel.dci.ped.reflection.wrapper
{
    public class MyMarshalByRefObject : MarshalByRefObject
    {
        public MyMarshalByRefObject()
        {
        }

        public override object InitializeLifetimeService()
        {
            // A null lifetime service gives an infinite lease.
            return null;
        }
    }
}
